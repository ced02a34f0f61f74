/*
 * Builds a JSON-serializable record from an Acars model with snake_case keys, copying the remote
 * ids and rounding each floating-point value before serialization.
 */
using System;
using System.Text.Json.Serialization;

namespace Acars.Models.Dto;

public record AcarsDto
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("pirep_id")] public string PirepId { get; set; }
    [JsonPropertyName("log")] public string Log { get; set; }
    [JsonPropertyName("lat")] public double Latitude { get; set; }
    [JsonPropertyName("lon")] public double Longitude { get; set; }
    [JsonPropertyName("heading")] public int Heading { get; set; }
    [JsonPropertyName("distance")] public double Distance { get; set; }
    [JsonPropertyName("altitude")] public double Altitude { get; set; }
    [JsonPropertyName("vs")] public double VerticalSpeed { get; set; }
    [JsonPropertyName("gs")] public double GroundSpeed { get; set; }
    [JsonPropertyName("fuel")] public double FuelQuantity { get; set; }
    [JsonPropertyName("phase")] public string Phase { get; set; }
    [JsonPropertyName("sim_time")] public string SimTime { get; set; }
    [JsonPropertyName("created_at")] public string CreatedAt { get; set; }

    /// <summary>
    /// Factory that copies the model field by field, taking Id and PirepId from the model's remote
    /// ids and vs from VerticalSpeedDbl, while Heading, Phase and the time strings pass through
    /// unchanged.
    /// </summary>
    public static AcarsDto Create(Acars acars) => new()
    {
        Id = acars.RemoteId,
        PirepId = acars.PirepRemoteId,
        Log = acars.Log,
        Latitude = Math.Round(acars.Latitude, 5),
        Longitude = Math.Round(acars.Longitude, 5),
        Heading = acars.Heading,
        Distance = Math.Round(acars.Distance, 2),
        Altitude = Math.Round(acars.Altitude, 2),
        VerticalSpeed = Math.Round(acars.VerticalSpeedDbl, 2),
        GroundSpeed = Math.Round(acars.GroundSpeed, 2),
        FuelQuantity = Math.Round(acars.FuelQuantity, 2),
        Phase = acars.Phase,
        SimTime = acars.SimTime,
        CreatedAt = acars.CreatedAt
    };
}
