using System.Text.Json.Serialization;

using AcarsLib.ApiClient.Converters;
using AcarsLib.Models;

namespace Acars.Models;

/// <summary>
/// The model class used for serialization of update/create responses
/// from the online API
/// </summary>
public class RemoteAcars
{
    /// <summary>
    /// The ID on the remote server
    /// </summary>
    [JsonPropertyName("id")]
    public string RemoteId { get; set; }

    /// <summary>
    /// The remote PIREP ID
    /// </summary>
    [JsonPropertyName("pirep_id")]
    public string PirepId { get; set; }

    /// <summary>
    /// The latitude of the last position equested
    /// </summary>
    [JsonConverter(typeof(NullToDefaultDoubleConverter))]
    [JsonPropertyName("lat")]
    public double Latitude { get; set; }

    /// <summary>
    /// The longitude of the last position equested
    /// </summary>
    [JsonConverter(typeof(NullToDefaultDoubleConverter))]
    [JsonPropertyName("lon")]
    public double Longitude { get; set; }

    /// <summary>
    /// The heading of the last position reported
    /// </summary>
    [JsonConverter(typeof(NullToDefaultIntConverter))]
    [JsonPropertyName("heading")]
    public int Heading { get; set; }

    /// <summary>
    /// The altitude of the last position reported
    /// </summary>
    [JsonConverter(typeof(NullToDefaultDoubleConverter))]
    [JsonPropertyName("altitude")]
    public double Altitude { get; set; }

    /// <summary>
    /// The vertical speed of the last position reported
    /// </summary>
    [JsonConverter(typeof(NullToDefaultDoubleConverter))]
    [JsonPropertyName("vs")]
    public double VerticalSpeed { get; set; }

    /// <summary>
    /// The groundspeed of the last position reported
    /// </summary>
    [JsonConverter(typeof(NullToDefaultDoubleConverter))]
    [JsonPropertyName("gs")]
    public double GroundSpeed { get; set; }

    /// <summary>
    /// The flight phase of the last position reported
    /// </summary>
    [JsonPropertyName("phase")]
    public string Phase { get; set; }
}
