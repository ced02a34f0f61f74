/*
 * Reads an XML flight plan from a stream into the FlightPlan passed by reference. It fills in the
 * flight id, airport codes and coordinates, briefing HTML, route points, labelled fields,
 * passenger count and cargo weight. Run rejects any root other than VMSACARS or OFP, compared
 * upper-cased, by logging and returning with the plan untouched. Otherwise it reads each value
 * through GetNestedValue as a root/parent/key path. ParseFlightRoute turns navlog fixes into route
 * points, and ParseFlightFields adds labelled fields through SetField, whose returned raw value
 * lets the initial altitude become CruiseAlt.
 */
using AcarsLib.Utils.Extensions;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using GeoCoordinatePortable;
using NLog;
using Unity;

namespace Acars.Flightplans.Parsers;

/// <summary>
///     Parse plans coming from Simbrief.com.
///     It takes both the Flightplan and the WB Download files.
/// </summary>
public class SimbriefParser : AbstractFlightPlanParser
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public override void Run(ref Models.FlightPlan plan, StreamReader stream)
    {
        // Malformed XML throws XmlException here, before the try block, so it propagates without
        // the parse error being logged.
        var root = XElement.Load(stream);
        var rootName = root.Name.ToString().ToUpper();
        if (rootName != "VMSACARS" && rootName != "OFP")
        {
            Logger.Error("Not a valid flight plan format");
            return;
        }

        try
        {
            // The params/units element is required: if it is missing, GetNestedValue gives null
            // and ToUpper throws a NullReferenceException, which the XmlException handler does not
            // catch.
            var units = GetNestedValue(ref root, "params", "units").ToUpper();
            plan.FlightId = GetNestedValue(ref root, "general", "flight_number");
            plan.DepartureAirportICAO = GetNestedValue(ref root, "origin", "icao_code");
            plan.DepartureCoords = new GeoCoordinate(Convert.ToDouble(GetNestedValue(ref root, "origin", "pos_lat"), CultureInfo.InvariantCulture),
                Convert.ToDouble(GetNestedValue(ref root, "origin", "pos_long"), CultureInfo.InvariantCulture));
            plan.ArrivalAirportICAO = GetNestedValue(ref root, "destination", "icao_code");
            plan.ArrivalCoords = new GeoCoordinate(Convert.ToDouble(GetNestedValue(ref root, "destination", "pos_lat"), CultureInfo.InvariantCulture),
                Convert.ToDouble(GetNestedValue(ref root, "destination", "pos_long"), CultureInfo.InvariantCulture));
            plan.Briefing = GetNestedValue(ref root, "text", "plan_html");
            ParseFlightRoute(ref plan, ref root);
            ParseFlightFields(ref plan, ref root);
            // int.Parse uses the current culture and throws ArgumentNullException when passengers
            // is missing, or FormatException for non-numeric text.
            plan.PassengersCount = int.Parse(GetNestedValue(ref root, "general", "passengers"));
            plan.CargoWeight = double.Parse(GetNestedValue(ref root, "weights", "cargo"), CultureInfo.InvariantCulture);

            // Only KGS triggers a conversion, and any other unit leaves cargo as read; for
            // example, a cargo of 1000 in KGS becomes 1000 × 2.20462 = 2204.62 pounds.
            switch (units)
            {
                case "KGS":
                    plan.CargoWeight *= 2.20462;
                    break;
            }
        }
        catch (XmlException ex)
        {
            Logger.Error("Error parsing flightplan: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Looks exactly one level below root; the result is null if either element is absent, and an
    /// empty string if the key element has no content.
    /// </summary>
    private static string GetNestedValue(ref XElement root, string parent, string key)
    {
        return root.Element(parent)?.Element(key)?.Value;
    }

    private static void ParseFlightRoute(ref Models.FlightPlan plan, ref XElement root)
    {
        // Descendants finds fix elements at any depth under navlog; without navlog, the plan's
        // route is left unchanged.
        var fixes = root.Element("navlog")?.Descendants("fix");
        if (fixes == null)
        {
            return;
        }

        foreach (var fix in fixes)
        {
            var name = fix.Element("ident")?.Value;
            var latStr = fix.Element("pos_lat")?.Value;
            var longStr = fix.Element("pos_long")?.Value;
            // A fix lacking either coordinate is skipped entirely, while a fix with a position but
            // no ident still becomes a point with a null Name.
            if (string.IsNullOrEmpty(latStr) || string.IsNullOrEmpty(longStr))
            {
                continue;
            }

            var latitude = latStr.ToDouble();
            var longitude = longStr.ToDouble();
            var point = new Models.RoutePoint(latitude, longitude)
            {
                Name = name
            };
            point.SetCoords(latitude, longitude);
            plan.AddPoint(point);
        }
    }

    private void ParseFlightFields(ref Models.FlightPlan plan, ref XElement root)
    {
        // A field is added only when its value is non-empty, and the fields are added in the order
        // of these calls.
        SetField(ref plan, ref root, "AIRAC", "params", "airac");
        SetField(ref plan, ref root, "Dispatch Remarks", "general", "dx_rmk");
        SetField(ref plan, ref root, "System Remarks", "general", "sys_rmk");
        SetField(ref plan, ref root, "ETOPS", "general", "is_etops");
        SetField(ref plan, ref root, "Alternate", "alternate", "icao_code");
        SetField(ref plan, ref root, "Cost Index", "general", "costindex");
        SetField(ref plan, ref root, "Cruise Profile", "general", "cruise_profile");
        SetField(ref plan, ref root, "Climb Profile", "general", "climb_profile");
        SetField(ref plan, ref root, "Descent Profile", "general", "descent_profile");
        SetField(ref plan, ref root, "Extra Fuel", "fuel", "extra");
        var initialAltitude = SetField(ref plan, ref root, "Initial Altitude", "general", "initial_altitude");

        // float.Parse uses the current culture; a missing or non-numeric altitude is logged, and
        // CruiseAlt keeps its previous value rather than failing the whole parse.
        try
        {
            plan.CruiseAlt = float.Parse(initialAltitude);
        }
        catch (Exception ex)
        {
            Logger.Error("Could not parse altitude from flightplan, value=" + initialAltitude + ", ex=" + ex.Message);
        }
    }

    /// <summary>
    /// Returns the raw value even when it is null or empty and no field was added, so the caller
    /// can still inspect it.
    /// </summary>
    private string SetField(ref Models.FlightPlan plan, ref XElement root, string fieldName, string parent, string key)
    {
        var value = GetNestedValue(ref root, parent, key);
        if (!string.IsNullOrEmpty(value))
        {
            plan.FlightPlanFields.Add(new Models.Field(fieldName, value));
        }

        return value;
    }
}
