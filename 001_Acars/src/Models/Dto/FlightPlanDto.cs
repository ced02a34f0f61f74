/*
 * Holds the flight route read from the JSON "route" key.
 */
using System.Text.Json.Serialization;

namespace Acars.Models.Dto;

public record FlightPlanDto {
    private List<RoutePoint>? _points;

    [JsonPropertyName("route")]
    public List<RoutePoint> Points {
        get => _points ?? new List<RoutePoint>();
        set {
            // Points with zero latitude or longitude are dropped. After a null set, each get
            // returns a new empty list.
            _points = value?.FindAll(p => p.Latitude != 0.0 && p.Longitude != 0.0);
        }
    }
}
