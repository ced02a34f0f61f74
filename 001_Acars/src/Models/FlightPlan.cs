using AcarsLib.Enums;
using AcarsLib.SimObjects;
using GeoCoordinatePortable;

namespace Acars.Models;

/// <summary>
/// A flight plan read from a file or SimBrief, or made from the departure and arrival airports.
/// </summary>
public class FlightPlan
{
    public FlightPlan()
    {
    }

    /// <summary>
    /// A direct plan between the two airports.
    /// </summary>
    public FlightPlan(FsAirport departure, FsAirport arrival)
    {
        DepartureAirportICAO = departure.ICAO;
        ArrivalAirportICAO = arrival.ICAO;
        DepartureCoords = new GeoCoordinate(departure.Location.Latitude.DecimalDegrees,
            departure.Location.Longitude.DecimalDegrees);
        ArrivalCoords = new GeoCoordinate(arrival.Location.Latitude.DecimalDegrees,
            arrival.Location.Longitude.DecimalDegrees);
        Distance = Math.Round(departure.Location.DistanceFromInNauticalMiles(arrival.Location), 2);
    }

    public string FlightId { get; set; }
    public string SimbriefId { get; set; }
    public FlightPlanType FlightPlanType { get; set; }
    public bool LoadedFromFile { get; set; }
    public string DepartureAirportICAO { get; set; }
    public string ArrivalAirportICAO { get; set; }
    public string AltICAO { get; set; }
    public GeoCoordinate DepartureCoords { get; set; }
    public GeoCoordinate ArrivalCoords { get; set; }
    public string Route { get; set; }
    public double Distance { get; set; }
    public double CruiseAlt { get; set; }
    public int PassengersCount { get; set; }
    public double CargoWeight { get; set; }
    public string Briefing { get; set; }
    public List<Field> FlightPlanFields { get; set; } = new();
    public List<RoutePoint> Points { get; set; } = new();

    /// <summary>
    /// Appends the point, numbering it after the ones before.
    /// </summary>
    public void AddPoint(RoutePoint point)
    {
        point.Order = Points.Count + 1;
        Points.Add(point);
    }
}
