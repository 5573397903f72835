using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Evritra.Tools.Logging;

namespace Evritra.CertificateValidation
{
    /// <summary>
    /// A file is trusted only when it holds an enveloped XML signature over the whole document
    /// that verifies with the X.509 certificate in its KeyInfo, that certificate chains to a root
    /// this machine trusts, and its subject names Evritra.
    /// </summary>
    public static class XMLFileValidator
    {
        public enum TrustStatus
        {
            FileTrusted,
            FileNotTrusted
        }

        public static TrustStatus GetTrustStatus(string fileName)
        {
            try
            {
                var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                using (var stream = System.IO.File.OpenRead(fileName))
                {
                    document.Load(stream);
                }
                XmlNodeList signatures = document.DocumentElement.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count != 1)
                {
                    return TrustStatus.FileNotTrusted;
                }

                var signedXml = new SignedXml(document);
                signedXml.LoadXml((XmlElement)signatures[0]);
                // One reference, to the whole document.
                if (signedXml.SignedInfo.References.Count != 1 || ((Reference)signedXml.SignedInfo.References[0]).Uri != "")
                {
                    return TrustStatus.FileNotTrusted;
                }

                X509Certificate2 certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>()
                    .SelectMany(data => data.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
                if (certificate == null || !signedXml.CheckSignature(certificate, true))
                {
                    return TrustStatus.FileNotTrusted;
                }

                using (var chain = new X509Chain())
                {
                    // There is no network to ask for revocation lists.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    if (!chain.Build(certificate) || certificate.Subject.IndexOf("Evritra", StringComparison.Ordinal) < 0)
                    {
                        return TrustStatus.FileNotTrusted;
                    }
                }
                return TrustStatus.FileTrusted;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "Unable to check the signature of {0}: {1}", fileName, ex.Message);
                return TrustStatus.FileNotTrusted;
            }
        }
    }
}
