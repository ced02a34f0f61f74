/*
 * Adapts a Newtonsoft.Json serializer to the IJsonSerializer contract: objects become compact JSON
 * text, and a RestSharp response body becomes a typed object. Both constructors set ContentType to
 * JSON. The parameterless one builds a serializer that drops null values, writes ISO dates in UTC
 * and ignores JSON members with no matching property. The other constructor uses the serializer it
 * is given as is. DateFormat, RootElement and Namespace are only stored; neither method here reads
 * them.
 */
using AcarsLib.Interfaces;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serializers;
using System.IO;

namespace AcarsLib.ApiClient.Serializers
{
    public class JsonSerializer : IJsonSerializer
    {
        private readonly Newtonsoft.Json.JsonSerializer _serializer;

        /// <summary>
        /// Every read of Default builds a new instance, so property changes made on one copy are
        /// not seen through the next read.
        /// </summary>
        public static JsonSerializer Default => new JsonSerializer();

        public JsonSerializer()
        {
            ContentType = "application/json";
            _serializer = new Newtonsoft.Json.JsonSerializer
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Include
            };
        }

        public JsonSerializer(Newtonsoft.Json.JsonSerializer serializer)
        {
            ContentType = "application/json";
            _serializer = serializer;
        }

        public string Serialize(object obj)
        {
            using (var stringWriter = new StringWriter())
            {
                using (var jsonTextWriter = new JsonTextWriter(stringWriter))
                {
                    // The writer is forced to single-line output with double-quoted names and
                    // strings, whatever the caller's object looks like.
                    jsonTextWriter.Formatting = Formatting.None;
                    jsonTextWriter.QuoteChar = '"';

                    _serializer.Serialize(jsonTextWriter, obj);

                    return stringWriter.ToString();
                }
            }
        }

        public T Deserialize<T>(IRestResponse response)
        {
            // The whole response body is parsed through a reader, so the result type is set by T,
            // not by the response's content type.
            using (var stringReader = new StringReader(response.Content))
            {
                using (var jsonTextReader = new JsonTextReader(stringReader))
                {
                    return _serializer.Deserialize<T>(jsonTextReader);
                }
            }
        }

        public string DateFormat { get; set; }

        public string RootElement { get; set; }

        public string Namespace { get; set; }

        public string ContentType { get; set; }
    }
}
