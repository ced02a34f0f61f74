using Acars.SimClient;
using LiteDB;

namespace Acars.Models;

/// <summary>
/// One position report or log line of a PIREP, with the sample it was taken from; the position
/// values are read through AcarsData.
/// </summary>
public class Acars
{
    public int PirepId { get; set; }
    public string PirepRemoteId { get; set; }
    public string RemoteId { get; set; }
    public int Order { get; set; }
    public double Distance { get; set; }
    public bool Exported { get; set; }
    public string CreatedAt { get; set; }
    public string Phase { get; set; }
    public string Log { get; set; }
    public AcarsDataRequest AcarsData { get; set; }

    [BsonIgnore] public string SimTime => AcarsData?.DateTime.ToString("o");
    [BsonIgnore] public double Latitude => AcarsData?.Latitude ?? 0;
    [BsonIgnore] public double Longitude => AcarsData?.Longitude ?? 0;
    [BsonIgnore] public int Heading => AcarsData?.Heading ?? 0;
    [BsonIgnore] public double Altitude => AcarsData?.PlaneAltitude ?? 0;
    [BsonIgnore] public double VerticalSpeedDbl => AcarsData?.VerticalSpeedDbl ?? 0;
    [BsonIgnore] public double GroundSpeed => AcarsData?.GroundSpeed ?? 0;
    [BsonIgnore] public double FuelQuantity => AcarsData?.FuelQuantity ?? 0;
}
