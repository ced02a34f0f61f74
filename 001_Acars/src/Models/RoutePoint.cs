/*
 * Holds one route waypoint with name, order, type and coordinates, and only the named fields go to
 * JSON. LatLonPoint converts to and from the FSUIPC point type and is kept out of both JSON and
 * the database.
 */
using System.Text.Json.Serialization;
using AcarsLib.Models;
using FSUIPC;
using LiteDB;

namespace Acars.Models;

public class RoutePoint : Model
{
    public RoutePoint()
    {
    }

    public RoutePoint(double lat, double lon)
    {
        SetCoords(lat, lon);
    }

    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("order")] public int Order { get; set; }
    [JsonPropertyName("type")] public int Type { get; set; }

    [JsonPropertyName("lat")] public double Latitude { get; set; }
    [JsonPropertyName("lon")] public double Longitude { get; set; }

    /// <summary>
    /// Treats a zero latitude or longitude as unset, so a point on the equator or the prime
    /// meridian reads as not filled.
    /// </summary>
    [JsonIgnore] public bool Filled => Latitude != 0 && Longitude != 0;

    [JsonIgnore] public bool Active { get; set; }
    [JsonIgnore] public double DistanceTo { get; set; }

    [JsonIgnore] public double DistanceToNext { get; set; }

    [JsonIgnore] private FsLatLonPoint _latLonPoint { get; set; }

    [JsonIgnore] private bool Cached { get; set; }

    [BsonIgnore]
    [JsonIgnore]
    public FsLatLonPoint LatLonPoint
    {
        // Built fresh from Latitude and Longitude on each read.
        get => new FsLatLonPoint(Latitude, Longitude);
        set
        {
            Latitude = value.Latitude.DecimalDegrees;
            Longitude = value.Longitude.DecimalDegrees;
        }
    }

    public void SetCoords(double lat, double lon)
    {
        Latitude = lat;
        Longitude = lon;
        _latLonPoint = new FsLatLonPoint(lat, lon);
        Cached = true;
    }
}
