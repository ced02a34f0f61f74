using System.IO;
using System.Text.Json;
using Flurl.Http.Configuration;

namespace AcarsLib.ApiClient.Serializers
{
    /// <summary>
    /// Flurl's JSON serializer over System.Text.Json; a body that does not parse throws
    /// System.Text.Json.JsonException. Names come from the models' JsonPropertyName attributes.
    /// </summary>
    public class SystemJsonSerializer : ISerializer
    {
        private static readonly JsonSerializerOptions Options = new();

        public string Serialize(object obj) => JsonSerializer.Serialize(obj, Options);

        public T Deserialize<T>(string s) => JsonSerializer.Deserialize<T>(s, Options);

        public T Deserialize<T>(Stream stream) => JsonSerializer.Deserialize<T>(stream, Options);
    }
}
