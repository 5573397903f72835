using System;
using System.Collections.Generic;

namespace Evritra.TELREVEX.CustomerFeedback.Manager
{
    /// <summary>
    /// Represents a consumer of customer feedback events and data.
    /// </summary>
    public interface ICustomerFeedbackConsumer
    {
        /// <summary>
        /// The time the last event post to the server. This value is an Coordinated Universal Time (UTC.) 
        /// </summary>
        DateTime LastPostDate
        {
            get;
            // Implementations should store this value in UTC.
            set; 
        }

        /// <summary>
        /// Send a set of event data to upload to a Web server.
        /// It is assumed that the adapter may not customize the payload. 
        /// It may only append more key/value pairs to the existing collection.
        /// </summary>
        /// <param name="eventData">A serializable Dictionary of event data.</param>
        void Upload(Dictionary<string, string> eventData);
    }
}
