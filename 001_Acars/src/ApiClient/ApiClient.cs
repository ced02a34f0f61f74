/*
 * Wraps a RestSharp client for an airline's web API. CreateClient builds the client from a base
 * URL, CreateRequest stamps each request with the API key, a JSON body and a 10-second timeout,
 * and the public methods send or fetch PIREP, flight, fleet and config data. Most calls use
 * ExecuteAsync directly and turn failure into null, an empty list or a RequestError from
 * HandleError. Filing, prefiling, cancelling and ACARS posts go through Execute instead, which
 * retries once after a 504, a 429 or a WebException. Sent items are flagged Exported so later
 * calls carry only newer ones, and two static semaphores keep ACARS posts and PIREP-field posts
 * from overlapping.
 */
using Acars.ApiClient.Containers;
using Acars.ApiClient.Requests;
using Acars.Config;
using Acars.Models;
using AcarsLib.ApiClient.Serializers;
using AcarsLib.Enums;
using AcarsLib.Errors;
using AcarsLib.Lib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Polly;
using Polly.Retry;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serializers;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Diagnostics;
using Acars.ApiClient.Models;
using System.Linq;
namespace Acars.ApiClient
{
    public class ApiClient : IApiClient
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This lock ensures only 1 HTTP request is processed at a time. Helps
        /// with several concurrency problems
        /// </summary>
        private static readonly SemaphoreSlim AcarsDataLock = new SemaphoreSlim(1, 2);
        /// <summary>
        /// Static, so PirepFields calls from every ApiClient instance wait for each other; a call
        /// that finds it taken waits for it instead of returning.
        /// </summary>
        private static SemaphoreSlim PirepFieldsLock = new SemaphoreSlim(1, 1);
        private Stopwatch _requestLimitTimer = new Stopwatch();
        /// <summary>
        /// Remembers the last value reported for each tracked PIREP field, so PirepUpdate posts
        /// only what changed since the previous call on this instance.
        /// </summary>
        private readonly PirepUpdate pirepUpdate = new PirepUpdate();
        /// <summary>
        /// Receives the user-visible log lines written by HandleError.
        /// </summary>
        private readonly AppStateManager _appStateManager;
        /// <summary>
        /// Supplies the fallback AirlineUrl in CreateClient and the API key, which each
        /// CreateRequest reads anew.
        /// </summary>
        private readonly AppConfig _appConfig;
        /// <summary>
        /// Null until CreateClient succeeds; every request method uses it directly, so CreateClient
        /// must run first, and IsLoaded reports whether it has.
        /// </summary>
        protected RestClient RestClient;

        /// <summary>
        /// Stores dependencies only; no HTTP client exists until CreateClient is called.
        /// </summary>
        public ApiClient(AppConfig appConfig, AppStateManager appStateManager)
        {
            _appStateManager = appStateManager;
            _appConfig = appConfig;
        }

        #region IApiClient

        /// <summary>
        /// Send position data. Should be called from a background thread.
        /// </summary>
        /// <param name="pirep"></param>
        public void AcarsData(Pirep pirep)
        {
            // Offline PIREPs have nothing to post to, so the call ends without touching the lock.
            if (pirep.IsOffline)
            {
                Log.Debug("No PIREP remote ID, appears to be offline");
                return;
            }
            // SendAcarsData is async void, so this returns no task and the caller cannot await the
            // post or learn whether it went through.
            SendAcarsData(pirep, AcarsUpdateType.Position);
        }

        /// <summary>
        /// Returns all available flights
        /// </summary>
        /// <returns></returns>
        public async Task<List<RemotePirep>> LiveFlights()
        {
            var req = CreateRequest(Method.GET, "/acars");
            var response = await RestClient.ExecuteAsync<DataContainer<List<RemotePirep>>>(req);

            // A failed or unparseable response leaves Data null; the caller then gets an empty
            // list rather than null.
            if (response.Data == null)
                return new List<RemotePirep>();

            return response.Data.Data;
        }
        /// <summary>
        /// Send the log data. Should be called from a background thread since this
        /// can be fairly expensive
        /// </summary>
        /// <param name="pirep"></param>
        public void AcarsLogs(Pirep pirep)
        {
            if (pirep.IsOffline)
            {
                Log.Debug("No PIREP remote ID, appears to be offline");
                return;
            }
            // Logs share the lock with positions, so a log post and a position post never run
            // together; whichever finds the lock taken is skipped.
            SendAcarsData(pirep, AcarsUpdateType.Log);
        }

        public async Task<SubfleetCollection> Aircraft()
        {
            // GetAllPages returns null if any page fails, so a partial fleet is never returned.
            var result = await GetAllPages<Subfleet>("/user/fleet");
            if (result == null) return null;

            var list = new SubfleetCollection();
            list.AddRange(result);
            return list;
        }

        /// <summary>
        /// Return a list of airlines the user can fly under
        /// </summary>
        /// <returns></returns>
        public async Task<AirlineCollection> Airlines()
        {
            // As with the fleet, one failed page makes the whole result null.
            var result = await GetAllPages<Airline>("/airlines");
            if (result == null) return null;

            var list = new AirlineCollection();
            list.AddRange(result);
            return list;
        }

        /// <summary>
        /// Whether the client has been created
        /// </summary>
        /// <returns></returns>
        public bool IsLoaded()
        {
            return RestClient != null;
        }

        /// <summary>
        /// Creates the RestSharp client with all the handlers
        /// </summary>
        public void CreateClient(string baseUrl, ApiVersion apiVersion)
        {
            // use the config URL
            if (baseUrl == "")
            {
                // An empty baseUrl means use the configured AirlineUrl; if that is empty too,
                // RestClient is left as it was.
                if (string.IsNullOrEmpty(_appConfig.AirlineUrl))
                {
                    return;
                }

                baseUrl = _appConfig.AirlineUrl;
            }

            // Catches a null baseUrl, which passes the empty-string test above.
            if (string.IsNullOrEmpty(baseUrl))
            {
                return;
            }

            // add trailing slash
            if (!baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl + "/";
            }

            // The final base is the URL with a trailing slash, plus action.php/ under V1, plus
            // api; e.g. a base x becomes x/api, or x/action.php/api under V1.
            if (apiVersion == ApiVersion.V1)
            {
                baseUrl = baseUrl + "action.php/";
            }

            try
            {
                // A malformed URL throws here and is only logged; RestClient keeps its previous
                // value.
                var uri = new Uri(baseUrl + "api");
                // ServicePointManager settings are process-wide, so they affect every connection
                // the process makes; the OR adds TLS 1.2 and 1.3 while keeping protocols already
                // enabled.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                RestClient = new RestClient(uri) { FollowRedirects = true };
            }
            catch (Exception e)
            {
                Log.Error(e);
                return;
            }

            // Responses with any of these JSON content types are parsed by
            // NewtonsoftJsonSerializer.Default when a typed ExecuteAsync<T> is used.
            IDeserializer Serial() => NewtonsoftJsonSerializer.Default;
            RestClient.AddHandler("application/json", Serial);
            RestClient.AddHandler("text/json", Serial);
            RestClient.AddHandler("text/x-json", Serial);
            RestClient.AddHandler("text/javascript", Serial);
            RestClient.AddHandler("*+json", Serial);
        }

        /// <summary>
        /// General error handler which includes publishing to the log.
        /// Consumers don't have to worry about specific errors
        /// </summary>
        /// <param name="message"></param>
        /// <param name="request"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        public RequestError HandleError(string message, RestRequest request, IRestResponse response)
        {
            // Returns the error instead of throwing it; Config throws it, PirepPrefile wraps its
            // message, and the other callers use only the log line written here.
            var ex = new RequestError(request, response);

            // Timeouts log a fixed retry message instead of the caller's message and the error
            // text.
            if (response.ResponseStatus == ResponseStatus.TimedOut)
            {
                _appStateManager.AddLog("Connection to garmeVex timed out, trying again", false);
                return ex;
            }

            _appStateManager.AddLog(message + ", " + ex.Message, false);
            return ex;
        }

        /// <summary>
        /// Create a RestSharp request and configure it to be able to communicate with the API
        /// </summary>
        /// <param name="method"></param>
        /// <param name="uri"></param>
        /// <param name="body"></param>
        /// <param name="requestFormat"></param>
        /// <returns></returns>
        public RestRequest CreateRequest(Method method, string uri, object body = null,
            DataFormat requestFormat = DataFormat.Json)
        {
            // Every request times out after 10000 ms, i.e. 10 seconds, and serializes its body
            // with the AcarsLib JsonSerializer.
            var request = new RestRequest(method)
            {
                JsonSerializer = AcarsLib.ApiClient.Serializers.JsonSerializer.Default,
                RequestFormat = requestFormat,
                Resource = uri,
                Timeout = 10000
            };

            // add the API header
            request.AddParameter("x-api-key", _appConfig.ApiKey, ParameterType.HttpHeader);

            // A null body sends no JSON payload, as for the GETs and the DELETE in PirepCancel.
            if (body != null)
                request.AddJsonBody(body);

            return request;
        }

        /// <summary>
        /// Follows the server's Links.Next chain from uri, appending each page's Data in order;
        /// three pages cost three requests. Any unsuccessful page discards what was gathered and
        /// returns null.
        /// </summary>
        public async Task<List<T>> GetAllPages<T>(string uri)
        {
            var items = new List<T>();
            var nextUri = uri;
            while (true)
            {
                var request = CreateRequest(Method.GET, nextUri);
                var response = await RestClient.ExecuteAsync<DataContainer<List<T>>>(request);
                if (!response.IsSuccessful)
                    return null;

                items.AddRange(response.Data.Data);
                // The last page has a null Next link, which ends the loop.
                if (response.Data.Links.Next == null)
                    break;

                // The next link is used as the request resource exactly as the server gave it.
                nextUri = response.Data.Links.Next;
            }

            return items;
        }

        /// <summary>
        /// Sends a request to the proper acars feed
        /// </summary>
        /// <param name="pirep"></param>
        /// <param name="updateType"></param>
        private async void SendAcarsData(Pirep pirep, AcarsUpdateType updateType)
        {
            // If another position or log post holds the lock, this update is skipped rather than
            // queued; its items stay unexported and go out with the next call.
            if (AcarsDataLock.CurrentCount == 0)
            {
                return;
            }

            await AcarsDataLock.WaitAsync();
            try
            {
                IClientUpdate postUpdate;
                // RemoteId comes from PirepPrefile; the switch below appends positions or logs to
                // this route.
                var submitRoute = $"/pireps/{pirep.RemoteId}/acars/";

                switch (updateType)
                {
                    case AcarsUpdateType.Log:
                        {
                            submitRoute += "logs";
                            // Only items not yet exported are sent, so each call carries what
                            // accumulated since the last pass that reached the server.
                            postUpdate = new AcarsLog
                            {
                                Acars = pirep.Logs.FindAll(a => !a.Exported)
                            };
                            break;
                        }
                    case AcarsUpdateType.Position:
                        {
                            submitRoute += "positions";
                            var positions = pirep.Acars.FindAll(a => !a.Exported);
                            postUpdate = new AcarsPositions
                            {
                                Acars = positions
                            };
                            break;
                        }
                    default:
                        {
                            // Other update types send nothing; the finally block still releases
                            // the lock.
                            return;
                        }
                }

                // Nothing new to send means no request at all.
                if (postUpdate.Acars == null || postUpdate.Acars.Count == 0)
                {
                    return;
                }

                var request = CreateRequest(Method.POST, submitRoute, postUpdate);
                try
                {
                    // Execute runs synchronously and may sleep for the Retry-After delay before
                    // its retry, holding the lock so other ACARS posts are skipped meanwhile.
                    Execute(request);
                }
                catch (WebException ex)
                {
                    Log.Error("Error with posting data: " + ex.Response);
                    throw;
                }

                // The sent items are flagged Exported once Execute returns, so the next pass will
                // not repeat them.
                foreach (var log in postUpdate.Acars)
                {
                    log.Exported = true;
                }
            }
            finally
            {
                // Released on every path that acquired it, including the early returns and the
                // rethrown WebException.
                AcarsDataLock.Release();
            }
        }

        /// <summary>
        /// Gets the Retry-After header from a response, but defaults to 60 seconds (garmeVex default)
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private int getRetryTime(IRestResponse response)
        {
            // Looks for an exact-case Retry-After header and converts its value with
            // Convert.ToInt32, so a value of 30 gives 30 seconds.
            var headers = response.Headers.ToList().Find(x => x.Name == "Retry-After");
            if (headers != null)
            {
                return Convert.ToInt32(headers.Value);
            }

            // No header means a 60-second wait.
            return 60;
        }

        /// <summary>
        /// Execute a request with a specific retry policy
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IRestResponse Execute(IRestRequest request)
        {
            //saving the last response so that we can pull out the headers if we need too.
            IRestResponse lastResponse = null;

            // Retries once when the response is a 504 or a 429 or a WebException is thrown; the
            // wait is the last response's Retry-After, or 60 seconds with no response or a
            // negative header. E.g. a 429 with Retry-After 5 waits 5 seconds and sends once more;
            // a second 429 is returned as is.
            RetryPolicy<IRestResponse> policy = Policy
                .HandleResult<IRestResponse>(response =>
                {
                    // Kept so the sleep provider below can read the Retry-After header of the
                    // failed attempt.
                    lastResponse = response;
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.GatewayTimeout:
                            return true;
                        default:
                            return (int)response.StatusCode == 429;
                    }
                })
                .Or<WebException>()
                .WaitAndRetry(1,
                    retryAttempt =>
                    {
                        //if we don't have a last response that might mean that we 
                        //faulted from a weberror and we should just default to 60 seconds.
                        //there will be a retry-after on the 429 http code.
                        var seconds = 60;
                        // No response seen means the failure was an exception, so the default 60
                        // seconds applies.
                        if (lastResponse == null) return TimeSpan.FromSeconds(seconds);

                        seconds = getRetryTime(lastResponse);

                        //something very wrong happened with our header and we have a 
                        //429 with no retry after hopefully this is never hit.
                        if (seconds < 0) { seconds = 60; };

                        return TimeSpan.FromSeconds(seconds);
                    });

            return ExecuteWithPolicy(request, policy);
        }

        /// <summary>
        ///  Execute a request with a specific retry polcy
        /// </summary>
        /// <param name="request"></param>
        /// <param name="policy"></param>
        /// <returns></returns>
        public IRestResponse ExecuteWithPolicy(IRestRequest request, Policy<IRestResponse> policy)
        {
            // ExecuteAndCapture turns an exception into a PolicyResult instead of throwing, so
            // this method returns a response object on every path.
            PolicyResult<IRestResponse> response = policy.ExecuteAndCapture(() => RestClient.Execute(request));

            if (response.Result != null)
                return response.Result;

            // A captured exception leaves no real response; the synthetic one carries the request
            // and the final exception in ErrorException.
            return new RestResponse()
            {
                Request = request,
                ErrorException = response.FinalException
            };
        }

        public async Task<RemoteConfig> Config()
        {
            var request = CreateRequest(Method.GET, "/vmsacars/config");
            var response = await RestClient.ExecuteAsync<RemoteConfig>(request);

            if (response.IsSuccessful)
            {
                return response.Data;
            }

            // Unlike the other getters, a failed config lookup throws the RequestError.
            throw HandleError("Error finding config", request, response);
        }

        public async Task<List<Flight>> Flights(FlightQuery query)
        {
            // Bids take priority: with GetBids set, the airport filters are ignored and only the
            // user's bids are returned.
            if (query.GetBids)
            {
                var bidsReq = CreateRequest(Method.GET, "/user/bids");
                var bidResponse = await RestClient.ExecuteAsync<UserBids>(bidsReq);
                if (bidResponse.IsSuccessful)
                {
                    return bidResponse.Data.Flights;
                }

                // The failure is logged and becomes an empty list.
                HandleError("Error finding bids", bidsReq, bidResponse);
                return new List<Flight>();

            }

            const string searchRoute = "/flights/search";
            var req = CreateRequest(Method.GET, searchRoute);

            // Only non-empty filters become the query parameters dep_icao and arr_icao;
            // FlightQuery's JsonProperty names play no part here.
            if (!string.IsNullOrEmpty(query.DepartureIcao))
            {
                req.AddParameter("dep_icao", query.DepartureIcao, ParameterType.QueryString);
            }

            if (!string.IsNullOrEmpty(query.ArrivalIcao))
            {
                req.AddParameter("arr_icao", query.ArrivalIcao, ParameterType.QueryString);
            }

            var response = await RestClient.ExecuteAsync<DataContainer<List<Flight>>>(req);
            if (response.IsSuccessful)
            {
                // A successful response with no parseable data still yields an empty list.
                return response.Data?.Data ?? new List<Flight>(0);
            }

            HandleError("Error finding flights", req, response);
            return new List<Flight>(0);
        }

        public async Task<List<News>> News()
        {
            // The limit=1 query asks the server for a single news item.
            var req = CreateRequest(Method.GET, "/news?limit=1");
            var response = await RestClient.ExecuteAsync<DataContainer<List<News>>>(req);
            if (response.IsSuccessful)
            {
                return response.Data.Data;
            }

            HandleError("Error finding news", req, response);
            return null;
        }

        public void PirepCancel(Pirep pirep)
        {
            if(pirep == null)
            {
                Log.Info("PirepCancel: PIREP is null");
                return;
            }

            if (pirep.IsOffline)
            {
                Log.Info("No remote ID for PIREP, no need to cancel");
                return;
            }

            const string submitRoute = "/pireps/{0}/cancel";
            var route = string.Format(submitRoute, pirep.RemoteId);
            // The DELETE goes through Execute, so a 504 or a 429 is retried once.
            var request = CreateRequest(Method.DELETE, route);
            try
            {
                var response = Execute(request);
            }
            catch (WebException ex)
            {
                Log.Error($"Error cancelling PIREP: {ex.Message}");
            }
            Log.Info($"PIREP {pirep.RemoteId} cancelled");
        }

        public async void PirepFields(Pirep pirep)
        {
            if (pirep.IsOffline)
            {
                Log.Debug("No PIREP remote ID, appears to be offline");
                return;
            }
            // Waits for any earlier PirepFields call to finish, so two calls cannot send the same
            // unexported fields twice.
            await PirepFieldsLock.WaitAsync();
            try
            {
                // Unexported items from both field lists go into one container and one request.
                var fields = pirep.Fields.FindAll(f => !f.Exported);
                var pirepFields = pirep.PirepFields.FindAll(f => !f.Exported);

                var container = new PirepFieldList();
                if (fields.Count > 0) 
                    container.AddFields(fields);

                if (pirepFields.Count > 0) 
                    container.AddFields(pirepFields);

                // nothing to send already
                if (container.Count == 0) return;

                var route = "/pireps/{0}/fields";
                var submitRoute = string.Format(route, pirep.RemoteId);

                var request = CreateRequest(Method.POST, submitRoute, container);
                var response = await RestClient.ExecuteAsync<RestResponse>(request);

                // On failure the fields stay unexported, so the next call sends them again.
                if (!response.IsSuccessful)
                {
                    HandleError("Error sending PIREP fields, retrying", request, response);
                    return;
                }

                // Only after a successful response are the sent fields flagged Exported.
                foreach (var field in fields)
                {
                    field.Exported = true;
                }

                foreach (var field in pirepFields)
                {
                    field.Exported = true;
                }
            }
            finally
            {
                PirepFieldsLock.Release();
            }
        }

        public bool PirepFile(Pirep pirep)
        {
            if (pirep.IsOffline)
            {
                Log.Info("No PIREP remote ID, working offline");
                return false;
            }

            const string submitRoute = "/pireps/{0}/file";

            var route = string.Format(submitRoute, pirep.RemoteId);

            // have to pass the PIREP or it won't serialize properly because
            // of the default value attributes
            var request = CreateRequest(Method.POST, route, pirep);
            // Sends the whole PIREP through Execute, with its single retry on a 504 or a 429.
            var response = Execute(request);

            if (!response.IsSuccessful)
            {
                var error = HandleError("Error filing PIREP", request, response);
                Log.Error(error);
                return false;
            }

            Log.Info("PIREP File for " + pirep.RemoteId + " was successful");
            return true;
        }

        public bool PirepPrefile(Pirep pirep)
        {
            // A non-empty RemoteId means the PIREP is already on the server, which counts as
            // success.
            if (pirep.RemoteId != "")
            {
                Log.Debug("Can't prefile, already have a remote ID: " + pirep.RemoteId);
                return true;
            }

            const string submitRoute = "/pireps/prefile";
            var request = CreateRequest(Method.POST, submitRoute, pirep);
            var response = Execute(request);

            // An HTTP failure becomes a PrefileError carrying HandleError's message.
            if (!response.IsSuccessful)
                throw new PrefileError(HandleError("Error prefiling, retrying", request, response).Message);
            try
            {
                // The new server ID is read from data.id in the raw body; malformed JSON becomes a
                // PrefileError.
                var obj = JObject.Parse(response.Content);
                pirep.RemoteId = (string)obj["data"]["id"];
            }
            catch (JsonReaderException e)
            {
                Log.Error($"PirepPrefile: Error parsing JSON response: {e.Message}");
                throw new PrefileError("Error prefiling PIREP, JSON parser error, try again");
            }

            return true;
        }

        public async void PirepRoute(Pirep pirep)
        {
            if (pirep.IsOffline)
            {
                Log.Info("No PIREP remote ID, working offline");
                return;
            }

            const string submitRoute = "/pireps/{0}/route";
            var route = string.Format(submitRoute, pirep.RemoteId);
            // Only the flight plan is posted; a failure is logged and not retried here.
            var request = CreateRequest(Method.POST, route, pirep.FlightPlan);
            var response = await RestClient.ExecuteAsync(request);
            if (!response.IsSuccessful)
            {
                HandleError("Error sending PIREP route, retrying", request, response);
            }
        }

        public async void PirepUpdate(Pirep pirep)
        {
            if (pirep.IsOffline)
            {
                Log.Info("No PIREP remote ID, working offline");
                return;
            }
            
            // GetChanged records the values it returns straight away, before the POST, so the next
            // call compares against them whether or not this request succeeds.
            var jObject = pirepUpdate.GetChanged(pirep);
            // No field changed since the last call, so nothing is sent.
            if (!jObject.HasValues) return;

            const string submitRoute = "/pireps/{0}/update";
            var route = string.Format(submitRoute, pirep.RemoteId);
            var request = CreateRequest(Method.POST, route, jObject);
            var response = await RestClient.ExecuteAsync(request);
            if (!response.IsSuccessful)
            {
                HandleError("Error sending PIREP route, retrying", request, response);
            }
        }

        public async Task<RuleCollection> Rules()
        {
            var req = CreateRequest(Method.GET, "/vmsacars/rules");
            var response = await RestClient.ExecuteAsync<DataContainer<RuleCollection>>(req);
            if (response.IsSuccessful)
            {
                return response.Data.Data;
            }

            // Rules, News and User return null on failure after logging it.
            HandleError("Error finding rules", req, response);
            return null;
        }

        public async Task<string> SimBriefFlightPlan(string fpUrl)
        {
            // fpUrl is passed as the resource of a request on this API client, so it still carries
            // the API key header; the raw body is returned whatever the status code.
            var req = CreateRequest(Method.GET, fpUrl, null, DataFormat.Xml);
            var response = await RestClient.ExecuteAsync(req);
            return response.Content;
        }

        public async Task<User> User()
        {
            var req = CreateRequest(Method.GET, "/user");
            var response = await RestClient.ExecuteAsync<DataContainer<User>>(req);
            if (response.IsSuccessful)
            {
                return response.Data.Data;
            }

            HandleError("Error getting user", req, response);
            return null;
        }

        #endregion
    }
}
