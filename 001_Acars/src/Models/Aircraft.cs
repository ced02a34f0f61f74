using System.Text.Json.Serialization;
using Acars.SimClient;
using AcarsLib.Models;
using LiteDB;

namespace Acars.Models;

/// <summary>
/// One aircraft of a subfleet; its subfleet and fares are set from the subfleet it is listed in.
/// </summary>
public class Aircraft : Model
{
    [JsonPropertyName("id")] public int RemoteId { get; set; }
    [JsonPropertyName("ident")] public string Ident { get; set; } = "";
    [JsonPropertyName("registration")] public string Registration { get; set; }
    [JsonPropertyName("icao")] public string Icao { get; set; }

    [JsonIgnore] [BsonIgnore] public Subfleet Subfleet { get; private set; }

    [JsonIgnore] [BsonIgnore] public string SubfleetName => Subfleet?.Name;

    [JsonIgnore] public FareCollection Fares { get; set; }

    /// <summary>
    /// The latest simulator sample of this aircraft.
    /// </summary>
    [JsonIgnore] [BsonIgnore] public AcarsDataRequest State { get; private set; }

    public void SetSubfleet(Subfleet subfleet)
    {
        Subfleet = subfleet;
    }

    public void UpdateState(AcarsDataRequest data)
    {
        State = data;
    }
}
