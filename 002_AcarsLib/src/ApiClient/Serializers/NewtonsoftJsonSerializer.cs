/*
 * Gives the same IJsonSerializer contract as JsonSerializer but forces no writer settings, leaving
 * layout, dates and nulls to the injected serializer. ContentType always reports JSON.
 */
using AcarsLib.Interfaces;
using Newtonsoft.Json;
using RestSharp;
using System.IO;

namespace AcarsLib.ApiClient.Serializers
{
    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        private Newtonsoft.Json.JsonSerializer serializer;

        public NewtonsoftJsonSerializer(Newtonsoft.Json.JsonSerializer serializer)
        {
            this.serializer = serializer;
        }

        public string ContentType
        {
            get => "application/json";
            // Assignments are discarded, so ContentType stays JSON even when RestSharp or a caller
            // sets it.
            set { }
        }

        public string DateFormat { get; set; }

        public string Namespace { get; set; }

        public string RootElement { get; set; }

        /// <summary>
        /// Each read builds a fresh instance whose serializer only drops null values; every other
        /// setting keeps Newtonsoft's default.
        /// </summary>
        public static NewtonsoftJsonSerializer Default => new NewtonsoftJsonSerializer(new Newtonsoft.Json.JsonSerializer
        {
            NullValueHandling = NullValueHandling.Ignore
        });

        public string Serialize(object obj)
        {
            using (var stringWriter = new StringWriter())
            {
                using (var jsonTextWriter = new JsonTextWriter(stringWriter))
                {
                    // No Formatting or QuoteChar is set on the writer, so the output layout
                    // depends only on the wrapped serializer.
                    serializer.Serialize(jsonTextWriter, obj);

                    return stringWriter.ToString();
                }
            }
        }

        public T Deserialize<T>(IRestResponse response)
        {
            using (var stringReader = new StringReader(response.Content))
            {
                using (var jsonTextReader = new JsonTextReader(stringReader))
                {
                    return serializer.Deserialize<T>(jsonTextReader);
                }
            }
        }
    }
}
