/*
 * Declares event logging by consumer name with raw key-value data, or by event id with eVar and
 * optional eList arrays, priority defaulting to Normal.
 */
using System;
using System.Collections.Generic;
using Evritra.QualityStats.CoreTypes;

namespace Evritra.QualityStats
{
    public interface IEvritraQualityStats
    {
        void LogEvent(String consumerName, Dictionary<string, string> eventData);

        void LogEvent(int eventId, eVarElement[] eVars, EventPriority priority = EventPriority.Normal);

        void LogEvent(int eventId, eVarElement[] eVars, eListElement[] eLists, EventPriority priority = EventPriority.Normal);
    }
}
