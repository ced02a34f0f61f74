/*
 * Wraps a Flurl HTTP client around the airline site's "api" path and exposes the calls the ACARS
 * client makes: remote config, airlines, user, bids, news, flight search and the PIREP lifecycle.
 * CreateClient must run first, because every request goes through _client, which stays null until
 * a base URL is known. Requests go through GetJson, GetText, Post or Delete, which retry timeouts
 * and turn failures into RequestError. The typed wrappers above them either let that error
 * propagate or swallow it and return null or an empty list. A flight is prefiled to get a remote
 * ID, which the update, route, fields, ACARS log and position, file and cancel calls then put in
 * their URLs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Acars.ApiClient.Models;
using Acars.Events;
using Acars.Models;
using Acars.Models.Dto;
using AcarsLib.ApiClient;
using AcarsLib.ApiClient.Dto;
using AcarsLib.ApiClient.Serializers;
using AcarsLib.Enums;
using AcarsLib.Errors;
using Flurl;
using Flurl.Http;
using NLog;
using Polly;
using Polly.Retry;
using Prism.Events;

namespace Acars.ApiClient.Flurl
{
    public class ApiClient : IApiClient
    {
        /// <summary>
        /// Used only to publish AddLog entries, so redirect and certificate problems show in the
        /// in-app log.
        /// </summary>
        private readonly IEventAggregator _events;
        /// <summary>
        /// Supplies the fallback airline URL and the API key header when the client is built.
        /// </summary>
        private readonly AppConfig _appConfig;

        // Repeated PIREP field export data lock
        private static readonly SemaphoreSlim PirepFieldsLock = new(1, 1);

        // Separate locks so messages and updates don't get out of order
        // You have 2 parallel data paths: 1 for positions and 1 for messages
        private static readonly SemaphoreSlim AcarsDataLock = new(1, 2);

        /// <summary>
        /// Static, so it is shared by all instances, and each constructor overwrites it; it is sent
        /// as a header only when non-empty.
        /// </summary>
        private static string ClientVersion;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private IFlurlClient _client;
        /// <summary>
        /// Stays true once set, so the certificate error is published to the app log at most once
        /// per instance.
        /// </summary>
        private bool _notifiedAboutSslError;
        /// <summary>
        /// Same once-per-instance rule as the SSL flag, applied to the redirect warning.
        /// </summary>
        private bool _notifiedAboutRedirect;

        /// <summary>
        /// Per-instance cache behind PirepUpdate; its stored state decides what GetChanged returns,
        /// so a new ApiClient starts from an empty cache.
        /// </summary>
        private readonly PirepUpdate _pirepUpdate = new();

        /// <summary>
        /// Only timeouts are retried; HTTP error statuses fail on the first attempt and reach the
        /// callers' catch blocks.
        /// </summary>
        private readonly AsyncRetryPolicy _retryTransientError = Policy
            .Handle<FlurlHttpTimeoutException>()
            .Or<FlurlHttpTimeoutException>()
            .WaitAndRetryAsync(3, attemptNumber =>
            {
                // Backoff doubles per attempt: attempts 1, 2 and 3 wait 2 s, 4 s and 8 s, so a
                // request that keeps timing out is tried four times over about 14 s of waiting.
                var timeOffset = TimeSpan.FromSeconds(Math.Pow(2, attemptNumber));
                Log.Error($"Retry attempt {attemptNumber}, next try in {timeOffset.TotalSeconds}s");
                return timeOffset;
            });


        public ApiClient(IEventAggregator events, AppConfig appConfig)
        {
            _events = events;
            _appConfig = appConfig;
            
            ClientVersion = Utils.Version.GetVersion();
        }

        public void CreateClient(string baseUrl, ApiVersion apiVersion)
        {
            // URL needs set in the app config file
            if (string.IsNullOrEmpty(baseUrl))
            {
                // Falls back to the configured airline URL; if both are empty the method returns
                // without touching _client, so IsLoaded stays false when no client was built
                // before.
                if (string.IsNullOrEmpty(_appConfig.AirlineUrl))
                {
                    return;
                }

                baseUrl = _appConfig.AirlineUrl;
            }

            // Just in case, set not set
            if (string.IsNullOrEmpty(baseUrl))
            {
                return;
            }
            // Every relative path below is resolved under "<baseUrl>/api", so "/user" ends up as
            // "<baseUrl>/api/user".
            _client = new FlurlClient(Url.Combine(baseUrl, "api"))
                .Configure(settings =>
                {
                    settings.JsonSerializer = new SystemJsonSerializer();
                    settings.Redirects.Enabled = true;
                    // Redirects are followed up to five hops, a redirect from HTTPS to HTTP is
                    // refused, and the x-api-key header is carried along to the redirect target.
                    settings.Redirects.AllowSecureToInsecure = false;
                    settings.Redirects.ForwardAuthorizationHeader = true;
                    settings.Redirects.MaxAutoRedirects = 5;
                });

            _client.WithHeader("x-api-key", _appConfig.ApiKey);
            if (!string.IsNullOrEmpty(ClientVersion))
            {
                _client.WithHeader("x-client-version", ClientVersion);
            }
            _client.WithHeader("user-agent", "vmsacars " + Utils.Version.GetVersion());
            // Logged only on the first redirect this instance sees; later redirects are still
            // followed, silently.
            _client.OnRedirect(call =>
            {
                if (!_notifiedAboutRedirect)
                {
                    _notifiedAboutRedirect = true;
                    Log.Error($"Redirect detected from {call.Request.Url} to {call.Redirect.Url}");
                    _events.GetEvent<AddLog>()
                        .Publish(new LogItem
                        {
                            DateTime = DateTime.UtcNow,
                            Log = "API URL redirect detected, this can cause data issues",
                            AddToPirep = false
                        });
                }
            });

            // Registered on the static ServicePointManager, so the handler is process-wide rather
            // than tied to _client, and each CreateClient call adds one more.
            ServicePointManager.ServerCertificateValidationCallback +=
                (sender, certificate, chain, sslPolicyErrors) =>
                {
                    // Record when there is a cert issue, and reject the certificate
                    if (sslPolicyErrors == SslPolicyErrors.None || _notifiedAboutSslError)
                    {
                        // After the first report, a certificate with errors is still rejected,
                        // just without logging again.
                        return sslPolicyErrors == SslPolicyErrors.None;
                    }

                    var errorMessage = $"SSL Certificate Error: {sslPolicyErrors}";
                    Log.Error(errorMessage);
                    _events.GetEvent<AddLog>()
                        .Publish(new LogItem
                        {
                            DateTime = DateTime.UtcNow,
                            Log = errorMessage,
                            AddToPirep = false
                        });
                    _notifiedAboutSslError = true;

                    // Rejecting here makes the request fail, and GetJson or Post then surface that
                    // failure as a RequestError.
                    return false;
                };
        }

        public bool IsLoaded()
        {
            return _client != null;
        }


        /// <summary>
        /// Query parameters are added one by one to the request; a null dictionary sends the path
        /// unchanged.
        /// </summary>
        public async Task<T> GetJson<T>(string url, Dictionary<string, string> queryParams = null)
        {
            IFlurlResponse response;
            var request = _client.Request(url);
            if (queryParams != null)
            {
                foreach (var (key, value) in queryParams)
                {
                    request.SetQueryParam(key, value);
                }
            }

            try
            {
                // The same request object is reused on each retry, and the catch blocks below see
                // only the last failure.
                response = await _retryTransientError.ExecuteAsync(async () => await request.GetAsync());
            }
            catch (FlurlHttpException e)
            {
                // HTTP failures keep the details Flurl recorded; any other failure is reported as
                // status 503 against the URL.
                throw await RequestError.Create(e);
            }
            catch (Exception e)
            {
                throw await RequestError.Create(url, 503, e);
            }

            try
            {
                return await response.GetJsonAsync<T>();
            }
            catch (JsonException e)
            {
                // A body that is not valid JSON for T becomes a RequestError that carries both the
                // request and the response.
                throw await RequestError.Create(request, response, e);
            }
            catch (Exception e)
            {
                throw await RequestError.Create(url, 503, e);
            }
        }

        /// <summary>
        /// Returns the raw body, which SimBriefFlightPlan uses for flight plan text.
        /// </summary>
        public async Task<string> GetText(string url, Dictionary<string, string> queryParams = null)
        {
            var request = _client.Request(url);
            if (queryParams != null)
            {
                foreach (var (key, value) in queryParams)
                {
                    request.SetQueryParam(key, value);
                }
            }

            IFlurlResponse response;
            try
            {
                response = await _retryTransientError.ExecuteAsync(async () => await request.GetAsync());
            }
            catch (FlurlHttpException e)
            {
                // Only FlurlHttpException is wrapped here; other exceptions from the request or
                // from reading the body reach the caller as they are.
                throw await RequestError.Create(e);
            }
            return await response.GetStringAsync();
        }

        /// <summary>
        /// Follows the NextPage links until a page is empty or has no next link. For example, 10
        /// items with a next link followed by 5 items with none returns 15; any page error
        /// propagates.
        /// </summary>
        public async Task<List<T>> GetAllPages<T>(string uri)
        {
            var items = new List<T>();
            var nextUpdateUrl = uri;

            while (true)
            {
                var updates = await GetJson<DataContainer<List<T>>>(nextUpdateUrl);
                // A null or empty page ends the walk at once, even if it carries a NextPage link.
                if (updates.Data == null || updates.Data.Count == 0)
                {
                    return items;
                }

                items.AddRange(updates.Data);

                if (string.IsNullOrEmpty(updates.NextPage))
                {
                    break;
                }

                nextUpdateUrl = updates.NextPage;
            }

            return items;
        }



        public async Task<T> Post<T>(string url, object data)
        {
            IFlurlResponse response;
            var request = _client.Request(url);
            try
            {
                response = await _retryTransientError.ExecuteAsync(async () => await request.PostJsonAsync(data));
            }
            catch (FlurlHttpException e)
            {
                throw await RequestError.Create(e);
            }
            catch (Exception e)
            {
                throw await RequestError.Create(url, 503, e);
            }


            try
            {
                return await response.GetJsonAsync<T>();
            }
            catch (JsonException e)
            {
                throw await RequestError.Create(request, response, e);
            }
            catch (Exception e)
            {
                throw await RequestError.Create(url, 503, e);
            }
        }

        public async Task<T> Delete<T>(string url)
        {
            IFlurlResponse response;
            var request = _client.Request(url);
            try
            {
                response = await _retryTransientError.ExecuteAsync(async () => await request.DeleteAsync());
            }
            catch (FlurlHttpException e)
            {
                throw await RequestError.Create(e);
            }
            catch (Exception e)
            {
                throw await RequestError.Create(url, 503, e);
            }


            try
            {
                return await response.GetJsonAsync<T>();
            }
            catch (JsonException e)
            {
                throw await RequestError.Create(request, response, e);
            }
            catch (Exception e)
            {
                throw await RequestError.Create(url, 503, e);
            }
        }

        public async Task<RemoteConfig> Config()
        {
            return await GetJson<RemoteConfig>("/vmsacars/config");
        }

        public async Task<AirlineCollection> Airlines()
        {
            // A failed page gives null, so the caller can fall back to its cached airlines.
            List<Airline> airlines;
            try
            {
                airlines = await GetAllPages<Airline>("/airlines");
            }
            catch (RequestError)
            {
                return null;
            }
            var result = new AirlineCollection();
            result.AddRange(airlines);
            return result;
        }

        /// <summary>
        /// Any failure, including no client or an invalid key, returns null rather than throwing.
        /// </summary>
        public async Task<User> User()
        {
            try
            {
                var data = await GetJson<DataContainer<User>>("/user");
                return data.Data;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        public async Task<UserBid> GetBid(string bidId)
        {
            try
            {
                var data = await GetJson<DataContainer<UserBid>>("/bids/" + bidId);
                return data.Data;
            }
            catch (Exception e)
            {
                return null;
            }
        }


        /// <summary>
        /// The limit=1 query asks the server for only the most recent item.
        /// </summary>
        public async Task<List<News>> News()
        {
            try
            {
                var data = await GetJson<DataContainer<List<News>>>("/news?limit=1");
                return data.Data;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the neighbouring lookups, a failure here gives an empty list, so callers can
        /// enumerate the result without a null check.
        /// </summary>
        public async Task<List<RemotePirep>> GetRemoteFlights()
        {
            try
            {
                var data = await GetJson<DataContainer<List<RemotePirep>>>("/acars");
                return data.Data;
            }
            catch (Exception e)
            {
                return new List<RemotePirep>(0);
            }
        }

        public async Task<string> SimBriefFlightPlan(string fpUrl)
        {
            return await GetText(fpUrl);
        }

        public async Task<Flight> GetFlight(string flightId)
        {
            try
            {
                var data = await GetJson<DataContainer<Flight>>("/flights/" + flightId);
                return data.Data;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Bid lookups and airport searches share the page parameter; only the search branch uses
        /// the ICAO filters.
        /// </summary>
        public async Task<DataContainer<List<Flight>>> Flights(FlightQueryDto query)
        {
            var queryParams = new Dictionary<string, string>
            {
                {"page", $"{query.Page}"}
            };
            if (query.GetBids)
            {
                var result = new DataContainer<List<Flight>>();
                try
                {
                    var userBids = await GetJson<UserBidsDto>("/user/bids", queryParams);
                    result.Data = userBids.Flights;
                    // The bids endpoint is treated as a single page, so the metadata is fixed at
                    // page 1 of 1 whatever page was asked for.
                    result.MetaDto = new MetaDto()
                    {
                        CurrentPage = 1,
                        Total = 1
                    };
                    return result;
                }
                catch (Exception e)
                {
                    // A failed bid lookup returns an empty list with no MetaDto, so callers must
                    // not assume metadata is present.
                    result.Data = new List<Flight>(0);
                    return result;
                }
            }

            // An empty ICAO leaves the filter off, so a query with neither airport searches all
            // flights.
            if (!string.IsNullOrEmpty(query.DepartureIcao))
            {
                queryParams.Add("dep_icao", query.DepartureIcao);
            }

            if (!string.IsNullOrEmpty(query.ArrivalIcao))
            {
                queryParams.Add("arr_icao", query.ArrivalIcao);
            }

            try
            {
                return await GetJson<DataContainer<List<Flight>>>("/flights/search", queryParams);
            }
            catch (Exception e)
            {
                // Search failures also return an empty list with no metadata instead of throwing.
                return new DataContainer<List<Flight>>
                {
                    Data = new List<Flight>(0)
                };
            }
        }

        /// <summary>
        /// An empty ID returns null without a request; request errors are not caught here and reach
        /// the caller.
        /// </summary>
        public async Task<RemotePirep> GetPirep(string pirepId)
        {
            if (string.IsNullOrEmpty(pirepId))
            {
                return null;
            }

            var data = await GetJson<DataContainer<RemotePirep>>("/pireps/" + pirepId);
            return data.Data;
        }

        public async Task<bool> PirepPrefile(Pirep pirep)
        {
            // A PIREP that already has a remote ID is not prefiled again, so repeated calls do not
            // create duplicate remote PIREPs.
            if (pirep.RemoteId != "")
            {
                Log.Info($"Skipping prefile, already have a remote ID: {pirep.RemoteId}");
                return true;
            }

            DataContainer<RemotePirep> data;
            try
            {
                data = await Post<DataContainer<RemotePirep>>("/pireps/prefile", PirepDto.Create(pirep));
            }
            catch (RequestError e)
            {
                // Request failures are rethrown as PrefileError with the same message, so callers
                // handle a single prefile error type.
                throw new PrefileError(e.Message);
            }

            // A successful response without data is treated as a failure too, leaving RemoteId
            // unchanged.
            if (data?.Data == null)
            {
                Log.Error("PirepPrefile: Error parsing JSON response");
                throw new PrefileError("Error prefiling PIREP, JSON parser error, try again");
            }

            // Storing the server's ID here is what lets the later update, route, fields, ACARS,
            // file and cancel calls build their URLs.
            pirep.RemoteId = data.Data.RemoteId;
            return true;
        }

        public async Task PirepUpdate(Pirep pirep)
        {
            // Offline PIREPs have no server record, so nothing is sent.
            if (pirep.IsOffline)
            {
                Log.Info("No PIREP remote ID, working offline");
                return;
            }

            // getChanged is storing using the cached version, we only send over the latest data
            var data = _pirepUpdate.GetChanged(pirep);
            // Null means there is nothing new to send, so no request is made.
            if (data == null)
            {
                return;
            }

            // Errors here propagate to the caller.
            // GetChanged builds a Newtonsoft object; its JSON text is what goes out.
            await Post<DataContainer<RemotePirep>>("/pireps/" + pirep.RemoteId + "/update",
                JsonDocument.Parse(data.ToString()).RootElement);
        }

        /// <summary>
        /// Sends the flight plan points to the route endpoint; errors propagate to the caller.
        /// </summary>
        public async Task PirepFlightPlan(Pirep pirep)
        {
            var data = new FlightPlanDto
            {
                Points = pirep.FlightPlan.Points
            };

            await Post<MessageDto>($"/pireps/{pirep.RemoteId}/route", data);
        }

        /// <summary>
        /// Only send PIREP fields that were not exported yet.
        /// <para>MarkAsExported() can only be called on fields that are not going to change later</para>
        /// </summary>
        /// <param name="pirep"></param>
        /// <returns></returns>
        public async Task PirepFields(Pirep pirep)
        {
            var pirepFieldList = new PirepFieldListDto(pirep);
            // With nothing left to export, no request is made.
            if (pirepFieldList.Count == 0)
            {
                return;
            }

            await Post<PirepFieldResponseDto>($"/pireps/{pirep.RemoteId}/fields", pirepFieldList);
            // Fields are marked only after a successful post; a failure throws before this line,
            // so the same fields are sent again on the next call.
            pirepFieldList.MarkAsExported();
        }

        public async Task SendAcarsLogs(Pirep pirep)
        {
            // When the semaphore is already taken, this send is skipped rather than queued; unsent
            // entries stay unexported and go out on a later call.
            if (AcarsDataLock.CurrentCount == 0)
            {
                return;
            }
            await AcarsDataLock.WaitAsync();
            try
            {
                var clientUpdate = new AcarsLogDto(pirep);
                // Returning here still runs the finally block, so the semaphore is released on
                // every path.
                if (clientUpdate.Acars == null || clientUpdate.Acars.Count == 0)
                {
                    return;
                }

                await Post<MessageDto>($"/pireps/{pirep.RemoteId}/acars/logs", clientUpdate);
                // Entries are marked exported only after the post succeeds, so a failed post
                // leaves them for the next send.
                clientUpdate.MarkAllExported();

            }
            finally
            {
                AcarsDataLock.Release();
            }
        }

        public async Task SendAcarsPositions(Pirep pirep)
        {
            // Same skip-when-busy rule as SendAcarsLogs, using the same semaphore.
            if (AcarsDataLock.CurrentCount == 0)
            {
                return;
            }
            await AcarsDataLock.WaitAsync();
            try
            {
                var clientUpdate = new AcarsPositionsDto(pirep);
                if (clientUpdate.Acars == null || clientUpdate.Acars.Count == 0)
                {
                    return;
                }

                await Post<MessageDto>($"/pireps/{pirep.RemoteId}/acars/positions", clientUpdate);
                // As with the logs, marking happens only after a successful post.
                clientUpdate.MarkAllExported();

            }
            finally
            {
                AcarsDataLock.Release();
            }
        }

        /// <summary>
        /// Files the full PIREP and logs how long the request took; any error propagates, so true
        /// is returned only after a successful post.
        /// </summary>
        public async Task<bool> PirepFile(Pirep pirep)
        {
            var timer = Stopwatch.StartNew();
            await Post<DataContainer<RemotePirep>>("/pireps/" + pirep.RemoteId + "/file", PirepDto.Create(pirep));
            timer.Stop();
            Log.Info($"PIREP File for {pirep.RemoteId} was successful, request time={timer.ElapsedMilliseconds}ms");
            return true;
        }

        public async Task PirepCancel(Pirep pirep)
        {
            if (pirep == null)
            {
                Log.Info("PirepCancel: PIREP is null");
                return;
            }

            // Offline PIREPs were never created on the server, so there is nothing to cancel.
            if (pirep.IsOffline)
            {
                Log.Info($"No remote ID for PIREP, no need to cancel");
                return;
            }

            // Delete reports its failures as RequestError, and this catch drops them, so a cancel
            // that fails on the server never reaches the caller.
            try
            {
                await Delete<MessageDto>($"/pireps/{pirep.RemoteId}/cancel");
            }
            catch (RequestError e)
            {
                // just ignore the error, nothing to do
            }
        }

        /// <summary>
        /// Without a status code, as when no response arrived at all, the error counts as not
        /// transient.
        /// </summary>
        private static bool IsTransientError(FlurlHttpException exception)
        {
            if (exception.StatusCode.HasValue)
            {
                return IsTransientError(exception.StatusCode.Value);
            }

            return false;
        }

        private static bool IsTransientError(int statusCode)
        {
            // Request timeout, bad gateway, service unavailable and gateway timeout count as
            // transient; for example, 503 gives true and 404 gives false.
            var transientErrors = new[] { 408, 502, 503, 504 };

            return transientErrors.Contains(statusCode);
        }
    }
}
