/*
 * Builds the JSON body for a flight report from a local Pirep. Each property carries its wire name
 * and is left out of the output while it holds its type's default value. Create copies values from
 * the Pirep and its nested Airline, Aircraft and RouteTracker objects into this shape. Along the
 * way it rounds the double values to two decimal places and converts each fare with
 * FareDto.Create.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Acars.Models.Dto;

/// <summary>
/// With WhenWritingDefault on every property, a null string or list, a numeric zero or
/// DateTime.MinValue is not written at all, so a real value of 0 (for example a Score of 0) is also
/// left out rather than sent as 0.
/// </summary>
public record PirepDto
{
	/// <summary>
	/// Id holds the Pirep's RemoteId, so while that is still null the field is absent from the
	/// body.
	/// </summary>
	[JsonPropertyName("id")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string Id { get; set; }

	[JsonPropertyName("airline_id")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int AirlineId { get; set; }

	[JsonPropertyName("aircraft_id")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int AircraftId { get; set; }

	[JsonPropertyName("flight_id")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string FlightId { get; set; }

	[JsonPropertyName("simbrief_id")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string SimBriefId { get; set; }

	[JsonPropertyName("flight_number")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string FlightNumber { get; set; }

	[JsonPropertyName("route_leg")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string RouteLeg { get; set; }

	[JsonPropertyName("route_code")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string RouteCode { get; set; }

	[JsonPropertyName("flight_type")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string FlightType { get; set; }

	[JsonPropertyName("planned_distance")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double PlannedDistance { get; set; }

	/// <summary>
	/// Distance is the distance measured by the route tracker, unlike PlannedDistance, which is
	/// copied from the planned value.
	/// </summary>
	[JsonPropertyName("distance")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double Distance { get; set; }

	/// <summary>
	/// Status is filled from the Pirep's Phase, so the wire name "status" carries the phase string.
	/// </summary>
	[JsonPropertyName("status")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string Status { get; set; }

	[JsonPropertyName("dpt_airport_id")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string DepartureAirport { get; set; }

	[JsonPropertyName("arr_airport_id")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string ArrivalAirport { get; set; }

	[JsonPropertyName("alt_airport_id")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string AltAirport { get; set; }

	[JsonPropertyName("level")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int FlightLevel { get; set; }

	[JsonPropertyName("route")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string Route { get; set; }

	[JsonPropertyName("planned_flight_time")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int PlannedFlightTime { get; set; }

	/// <summary>
	/// Both block times come from the Pirep's "Reported" properties; a time that has not been set
	/// stays DateTime.MinValue and is omitted.
	/// </summary>
	[JsonPropertyName("block_off_time")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public DateTime BlocksOffTime { get; set; }

	[JsonPropertyName("block_on_time")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public DateTime BlocksOnTime { get; set; }

	[JsonPropertyName("flight_time")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int FlightTime { get; set; }

	[JsonPropertyName("block_fuel")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double FuelBlocksOff { get; set; }

	[JsonPropertyName("fuel_used")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double FuelUsed { get; set; }

	[JsonPropertyName("landing_rate")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public double LandingRate { get; set; }

	[JsonPropertyName("score")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int Score { get; set; }

	[JsonPropertyName("source_name")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string SourceName { get; set; }

	[JsonPropertyName("notes")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string Notes { get; set; }

	/// <summary>
	/// A null Fares list is omitted; an empty list is not null, so it is written as [].
	/// </summary>
	[JsonPropertyName("fares")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public List<FareDto> Fares { get; set; }

	/// <summary>
	/// Pirep.Airline, Pirep.Aircraft and Pirep.RouteTracker are dereferenced without null checks,
	/// so all three must be set before calling. Fares is the only member read with ?., so a null
	/// fare list simply yields a null Fares value.
	/// </summary>
	public static PirepDto Create(Pirep pirep)
	{
		// Math.Round(x, 2) trims the five double values before sending, for example a fuel reading
		// of 1234.5678 becomes 1234.57 and a landing rate of -152.3349 becomes -152.33.
		return new PirepDto
		       {
			       Id = pirep.RemoteId,
			       AirlineId = pirep.Airline.RemoteId,
			       AircraftId = pirep.Aircraft.RemoteId,
			       FlightId = pirep.FlightId,
			       Status = pirep.Phase,
			       SimBriefId = pirep.SimbriefId,
			       FlightNumber = pirep.FlightNumber,
			       RouteLeg = pirep.RouteLeg,
			       RouteCode = pirep.RouteCode,
			       FlightType = pirep.FlightType,
			       Route = pirep.Route,
			       DepartureAirport = pirep.DepartureIcao,
			       ArrivalAirport = pirep.ArrivalIcao,
			       AltAirport = pirep.AltIcao,
			       PlannedDistance = Math.Round(pirep.PlannedDistance, 2),
			       Distance = Math.Round(pirep.RouteTracker.DistanceNm, 2),
			       FlightLevel = pirep.FlightLevel,
			       PlannedFlightTime = pirep.PlannedFlightTime,
			       BlocksOffTime = pirep.BlocksOffTimeReported,
			       BlocksOnTime = pirep.BlocksOnTimeReported,
			       FlightTime = pirep.FlightTime,
			       FuelBlocksOff = Math.Round(pirep.FuelBlocksOff, 2),
			       FuelUsed = Math.Round(pirep.FuelUsed, 2),
			       LandingRate = Math.Round(pirep.LandingRate, 2),
			       Score = pirep.Score,
			       SourceName = pirep.SourceName,
			       Notes = pirep.Notes,
			       Fares = pirep.Fares?.ConvertAll(FareDto.Create)
		       };
	}
}
