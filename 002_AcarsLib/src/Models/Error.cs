/*
 * Maps a JSON error response: status, type, title and details at the top level, plus a nested
 * "error" object whose own status and message bind to InnerError.
 */
using Newtonsoft.Json;
using System;

namespace AcarsLib.Models
{
    public class Error
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("details")]
        public string Details { get; set; }

        [JsonProperty("error")]
        public InnerError InnerError { get; set; }
    }

    public class InnerError
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
