using AcarsLib.Models;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System;
using RestSharp.Deserializers;

namespace AcarsLib.Errors
{
    public class RequestError : Exception
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static readonly RestClient DummyClient = new RestClient("http://acars-host.example");

        public readonly IRestRequest Request;
        public readonly IRestResponse Response;
        public readonly string Uri;
        public readonly string Body;
        public readonly Models.Error Error;

        public override string Message { get; }

        public RequestError(IRestRequest request, IRestResponse response)
        {
            Request = request;
            Response = response;
            Uri = DummyClient.BuildUri(request).ToString();
            Body = response.Content;

            if (response.ResponseStatus == ResponseStatus.TimedOut)
            {
                Message = "Connection timed out";
                return;
            }
            
            LogDetails();

            if (string.IsNullOrEmpty(response.Content) ||
                string.IsNullOrWhiteSpace(response.Content))
            {
                Log.Error("Unexpected empty response body");
                Message = response.ErrorMessage;
                return;
            }

            try
            {
                Error = JsonConvert.DeserializeObject<Models.Error>(response.Content);
                Message = Error.Details;
            }
            catch (Exception e)
            {
                Message = response.ErrorMessage;
                Log.Error("Error parsing error message: " + e.Message);
            }
        }

        public void LogDetails()
        {
            Log.Error("uri=" + Uri);
            Log.Error("error=" + Response.ErrorMessage);
            Log.Error($"req={Response.ResponseUri}");
            Log.Error($"code={(int)Response.StatusCode}-{Response.StatusCode}");

            if (!string.IsNullOrEmpty(Response.Content))
            {
                Log.Error("response body=" + Response.Content);
            }
        }
    }
}
