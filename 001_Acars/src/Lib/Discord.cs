using Acars.Models;
using AcarsLib.Enums.Extensions;
using DiscordRPC;
using NLog;

namespace Acars.Lib;

/// <summary>
/// The pilot's Discord status. Nothing is shown until an application id is set, which only a
/// premium licence does.
/// </summary>
public class Discord
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private DiscordRpcClient _client;

    public void SetApplicationId(string applicationId)
    {
        Stop();
        if (string.IsNullOrEmpty(applicationId))
        {
            return;
        }

        _client = new DiscordRpcClient(applicationId);
        _client.Initialize();
    }

    /// <summary>
    /// Shows the flight and its phase.
    /// </summary>
    public void SetStatus(Pirep pirep)
    {
        if (_client == null || pirep == null)
        {
            return;
        }

        try
        {
            _client.SetPresence(new RichPresence
            {
                Details = $"{pirep.FlightNumber} {pirep.DepartureIcao}-{pirep.ArrivalIcao}",
                State = pirep.State.Description(),
                Timestamps = Timestamps.Now
            });
        }
        catch (Exception e)
        {
            Log.Error("Discord status error: " + e.Message);
        }
    }

    public void Stop()
    {
        _client?.Dispose();
        _client = null;
    }
}
