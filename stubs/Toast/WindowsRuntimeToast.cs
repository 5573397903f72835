// Stand-in for the Windows notification platform (Windows Runtime: Windows.UI.Notifications and
// Windows.Data.Xml.Dom), which is not here. Compiled into 009 when the build is not on Windows, with
// only the members LEPToastLnc's Program uses. Show opens a small Windows Forms window with the
// toast's two texts: clicking it raises Activated, closing it raises Dismissed.
using System;
using System.Drawing;
using System.Windows.Forms;
using Windows.Data.Xml.Dom;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        IXmlNode AppendChild(IXmlNode newChild);
        string InnerText { get; }
    }

    public class XmlNode : IXmlNode
    {
        internal readonly System.Xml.XmlNode Node;

        internal XmlNode(System.Xml.XmlNode node)
        {
            Node = node;
        }

        internal static XmlNode Wrap(System.Xml.XmlNode node)
        {
            if (node == null)
            {
                return null;
            }
            return node is System.Xml.XmlElement ? new XmlElement((System.Xml.XmlElement)node) : new XmlNode(node);
        }

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            Node.AppendChild(((XmlNode)newChild).Node);
            return newChild;
        }

        public string InnerText
        {
            get { return Node.InnerText; }
        }
    }

    public class XmlElement : XmlNode
    {
        internal XmlElement(System.Xml.XmlElement element) : base(element)
        {
        }

        public void SetAttribute(string attributeName, string attributeValue)
        {
            ((System.Xml.XmlElement)Node).SetAttribute(attributeName, attributeValue);
        }
    }

    public class XmlNodeList
    {
        private readonly System.Xml.XmlNodeList m_list;

        internal XmlNodeList(System.Xml.XmlNodeList list)
        {
            m_list = list;
        }

        public IXmlNode this[int index]
        {
            get { return XmlNode.Wrap(m_list[index]); }
        }
    }

    public class XmlDocument : XmlNode
    {
        public XmlDocument() : base(new System.Xml.XmlDocument())
        {
        }

        private System.Xml.XmlDocument Document
        {
            get { return (System.Xml.XmlDocument)Node; }
        }

        public void LoadXml(string xml)
        {
            Document.LoadXml(xml);
        }

        public XmlNodeList GetElementsByTagName(string tagName)
        {
            return new XmlNodeList(Document.GetElementsByTagName(tagName));
        }

        public IXmlNode CreateTextNode(string data)
        {
            return new XmlNode(Document.CreateTextNode(data));
        }

        public IXmlNode SelectSingleNode(string xpath)
        {
            return Wrap(Document.SelectSingleNode(xpath));
        }
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Foundation;

    public enum ToastTemplateType
    {
        ToastText02 = 5
    }

    public enum ToastDismissalReason
    {
        UserCanceled = 0,
        ApplicationHidden = 1,
        TimedOut = 2
    }

    public sealed class ToastDismissedEventArgs
    {
        internal ToastDismissedEventArgs(ToastDismissalReason reason)
        {
            Reason = reason;
        }

        public ToastDismissalReason Reason { get; private set; }
    }

    public sealed class ToastFailedEventArgs
    {
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; private set; }

        public event TypedEventHandler<ToastNotification, object> Activated;
        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;
        /// <summary>
        /// Never raised in this stub, unlike Windows, which raises Failed when a toast cannot be
        /// shown.
        /// </summary>
        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

        internal void RaiseActivated()
        {
            // Handlers get null args here; Windows passes an activation arguments object.
            Activated?.Invoke(this, null);
        }

        internal void RaiseDismissed(ToastDismissalReason reason)
        {
            Dismissed?.Invoke(this, new ToastDismissedEventArgs(reason));
        }
    }

    public static class ToastNotificationManager
    {
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            var document = new XmlDocument();
            document.LoadXml("<toast><visual><binding template=\"" + type + "\"><text id=\"1\"></text><text id=\"2\"></text></binding></visual></toast>");
            return document;
        }

        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier(applicationId);
        }
    }

    public sealed class ToastNotifier
    {
        private readonly string m_applicationId;

        internal ToastNotifier(string applicationId)
        {
            m_applicationId = applicationId;
        }

        /// <summary>
        /// Nothing times out here: the window stays until clicked or closed, so Dismissed only
        /// carries UserCanceled or ApplicationHidden, never TimedOut as on Windows.
        /// </summary>
        public void Show(ToastNotification notification)
        {
            XmlNodeList texts = notification.Content.GetElementsByTagName("text");
            var form = new Form
            {
                Text = m_applicationId,
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                StartPosition = FormStartPosition.Manual,
                ClientSize = new Size(360, 90),
                TopMost = true,
                BackColor = Color.FromArgb(31, 31, 31),
                ForeColor = Color.White
            };
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            form.Location = new Point(screen.Right - form.Width - 16, screen.Bottom - form.Height - 16);
            var title = new Label { Text = texts[0].InnerText, Font = new Font(form.Font, FontStyle.Bold), Bounds = new Rectangle(12, 10, 336, 22) };
            var body = new Label { Text = texts[1].InnerText, Bounds = new Rectangle(12, 34, 336, 50) };
            form.Controls.Add(title);
            form.Controls.Add(body);

            bool activated = false;
            EventHandler click = (sender, e) =>
            {
                activated = true;
                notification.RaiseActivated();
                form.Close();
            };
            form.Click += click;
            title.Click += click;
            body.Click += click;
            form.FormClosed += (sender, e) =>
            {
                if (!activated)
                {
                    notification.RaiseDismissed(e.CloseReason == CloseReason.UserClosing ? ToastDismissalReason.UserCanceled : ToastDismissalReason.ApplicationHidden);
                }
            };
            form.Show();
        }
    }
}
