/*
 * Bundles an event's key/value data with a format flag so both can travel as one object. The
 * constructor sets both fields once, and only getters expose them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evritra.QualityStats
{
    internal sealed class BackgroundWorkerParameters
    {
        private Dictionary<string,string> _eventData;
        private bool _formatData;

        /// <summary>
        /// Returns the same dictionary the constructor received, so changes through either
        /// reference are seen by both.
        /// </summary>
        public Dictionary<string,string> EventData { get { return _eventData; } }
        public bool FormatData { get { return _formatData; } }

        public BackgroundWorkerParameters(Dictionary<string, string> eventData, bool formatData)
        {
            _eventData = eventData;
            _formatData = formatData;
        }
    }
}
