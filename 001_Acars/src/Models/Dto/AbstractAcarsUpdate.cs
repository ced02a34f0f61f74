/*
 * Base class for outgoing ACARS update payloads. A subclass fills Acars with entries not yet
 * exported, and Acars itself is kept out of the JSON. MarkAllExported flags those entries, and
 * Debug logs them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using NLog;

namespace Acars.Models.Dto;

public abstract class AbstractAcarsUpdate
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    [JsonIgnore] public List<Acars> Acars { get; set; }

    public void MarkAllExported()
    {
        foreach (var position in Acars)
        {
            position.Exported = true;
        }
    }

    /**
     * Logs the number of queued entries and the sim time of each one
     */
    public void Debug()
    {
        // Returns before any string building when debug logging is off.
        if (!Log.IsDebugEnabled) return;
        var entry = 1;
        Log.Debug("ACARS Data messages queued=" + Acars.Count);
        foreach (var local in Acars)
        {
            Log.Debug("Entry " + entry + " sim time=" + local.SimTime);
            entry++;
        }
    }
}
