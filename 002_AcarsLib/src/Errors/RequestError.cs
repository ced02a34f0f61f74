/*
 * Wraps a failed Flurl HTTP call in one exception holding the request, response, URL, status code,
 * raw body and, when the body parses, a Models.Error. The async Create factories read the body
 * first, because that read is asynchronous, and then call the private constructor, which picks the
 * Message. A timeout gets a fixed text with no logging. Otherwise the details are logged, and the
 * message comes from the parsed error when there is a body, or from the inner exception when there
 * is not.
 */
using AcarsLib.Models;
using Flurl.Http;
using Newtonsoft.Json;
using NLog;
using System;
using System.Threading.Tasks;

namespace AcarsLib.Errors
{
    public class RequestError : Exception
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public readonly IFlurlRequest Request;
        public readonly IFlurlResponse Response;
        public readonly string Uri;
        public readonly string Body;
        public readonly Models.Error Error;
        public readonly int StatusCode;

        /// <summary>
        /// Overrides Exception.Message so callers see the chosen text instead of the inner message
        /// passed to the base constructor.
        /// </summary>
        public override string Message { get; }

        /// <summary>
        /// The server's error text: the response body, or the failure's message when no response
        /// arrived.
        /// </summary>
        public string Content => string.IsNullOrEmpty(Body) ? Message : Body;

        private RequestError(IFlurlRequest request, IFlurlResponse response, string uri, int statusCode,
            string body, Exception inner) : base(inner?.Message, inner)
        {
            Request = request;
            Response = response;
            Uri = uri;
            StatusCode = statusCode;
            Body = body;

            // Returns before logging and before parsing, so on a timeout Error stays null even if
            // a body was read.
            if (inner is FlurlHttpTimeoutException)
            {
                Message = "Connection timed out";
                return;
            }
            
            LogDetails(inner);

            // IsNullOrWhiteSpace already covers the empty case, so a body of only spaces also
            // takes this branch.
            if (string.IsNullOrEmpty(body) ||
                string.IsNullOrWhiteSpace(body))
            {
                Log.Error("Unexpected empty response body");
                Message = inner?.Message;
                return;
            }

            try
            {
                Error = JsonConvert.DeserializeObject<Models.Error>(body);
                // The fields are tried in order: Details, then the inner error's Message, then
                // Title, then the exception's own message. A body of JSON null gives a null Error
                // and falls through to the exception's message.
                Message = Error?.Details ?? Error?.InnerError?.Message ?? Error?.Title ?? inner?.Message;
            }
            catch (Exception e)
            {
                Message = inner?.Message;
                Log.Error("Error parsing error message: " + e.Message);
            }
        }

        public static async Task<RequestError> Create(FlurlHttpException e)
        {
            // Reads the body only when a response exists. With no Call, Request, Response and Uri
            // stay null and StatusCode is 0.
            var body = e.Call?.Response == null ? null : await e.GetResponseStringAsync();
            return new RequestError(e.Call?.Request, e.Call?.Response, e.Call?.Request?.Url?.ToString(),
                e.StatusCode ?? 0, body, e);
        }

        public static Task<RequestError> Create(string url, int status, Exception e)
        {
            // Used for failures that have no Flurl objects; the null body sends them to the
            // empty-body branch unless the exception is a timeout.
            return Task.FromResult(new RequestError(null, null, url, status, null, e));
        }

        public static async Task<RequestError> Create(IFlurlRequest request, IFlurlResponse response, Exception e)
        {
            var body = response == null ? null : await response.GetStringAsync();
            return new RequestError(request, response, request?.Url?.ToString(), response?.StatusCode ?? 0, body, e);
        }

        /// <summary>
        /// Called from the constructor after the fields are set, so Uri, StatusCode and Body
        /// already hold this error's values; the body is logged only when non-empty.
        /// </summary>
        public void LogDetails(Exception inner)
        {
            Log.Error("uri=" + Uri);
            Log.Error("error=" + inner?.Message);
            Log.Error($"code={StatusCode}");

            if (!string.IsNullOrEmpty(Body))
            {
                Log.Error("response body=" + Body);
            }
        }
    }
}
