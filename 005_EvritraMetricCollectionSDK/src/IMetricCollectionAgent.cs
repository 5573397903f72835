using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.MetricCollectionSDK
{
    /* Defines the Metric Collection API Interface used by consumers of the API
     * GetSettings - Gets the HKEY_LOCAL_MACHINE Registry settings associated with the sdk and controlling metrics collection
     * LogEvent - Logs a metric event, with an event number (retrieved from SC) and an array of eVariable values
     * eVariable values will be matched by eVariable number in the event's associated SC testcase
    */
    public interface IMetricCollectionAgent
    {
        /// <summary>
        /// Returns an empty dictionary rather than null when no settings exist.
        /// </summary>
        Dictionary<String, String> GetSettings();
        /// <summary>
        /// Throws ArgumentNullException for a null array; otherwise returns false instead of
        /// throwing when logging fails.
        /// </summary>
        bool LogEvent(int eventId, eVarElement[] eVars);
    }

}
