/*
 * Declares the asynchronous calls to the remote server: reading configuration, the user, bids,
 * flights, airlines and news, and sending PIREP updates, flight plans, fields, logs and positions.
 * Only CreateClient takes a base URL and ApiVersion; no other member says where requests go.
 */
using AcarsLib.ApiClient.Dto;
using AcarsLib.Enums;
using Acars.Models;
using Acars.Models.Dto;

namespace Acars.ApiClient;

public interface IApiClient
{
    bool IsLoaded();
    Task<RemoteConfig> Config();
    Task<User> User();
    Task<RemotePirep> GetPirep(string pirepId);
    Task PirepUpdate(Pirep pirep);
    Task PirepFlightPlan(Pirep pirep);
    /// <summary>
    /// Prefile and file return a bool result, unlike the other PIREP calls, which return a bare
    /// Task.
    /// </summary>
    Task<bool> PirepPrefile(Pirep pirep);
    Task<bool> PirepFile(Pirep pirep);
    Task PirepFields(Pirep pirep);
    Task PirepCancel(Pirep pirep);
    Task<UserBid> GetBid(string bidId);
    Task<DataContainer<List<Flight>>> Flights(FlightQueryDto query);

    /// <summary>
    /// Create the API client once the configuration has been loaded
    /// </summary>
    void CreateClient(string baseUrl, ApiVersion apiVersion);
    Task<AirlineCollection> Airlines();
    Task<List<News>> News();
    Task<List<RemotePirep>> GetRemoteFlights();
    Task SendAcarsLogs(Pirep pirep);
    Task SendAcarsPositions(Pirep pirep);
    Task<string> SimBriefFlightPlan(string fpUrl);
    Task<Flight> GetFlight(string flightId);
}
