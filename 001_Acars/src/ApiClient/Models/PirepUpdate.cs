/*
 * Tracks which PIREP values changed between calls so that only those are posted. GetChanged walks
 * a fixed list of API field names, builds a JValue from the matching Pirep property, and adds it
 * to the result only when IsValueChanged finds it differs from the value stored for that key.
 * IsValueChanged stores each new value as it reports it, so the record follows what was last
 * handed out, not what the server accepted. The first call on an instance reports every field.
 */
using Acars.Models;
using AcarsLib.Lib;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;

namespace Acars.ApiClient.Models
{
    public class PirepUpdate
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// API field names in the order they are added to the result; each needs a case in
        /// GetChanged, or the default case leaves it out.
        /// </summary>
        private readonly List<string> _fieldMappings = new List<string>
        {
            "planned_distance",
            "distance",
            "status",
            "level",
            "route",
            "flight_time",
            "planned_flight_time",
            "block_off_time",
            "block_on_time",
            "block_fuel",
            "landing_rate",
            "score",
            "notes"
        };

        /// <summary>
        /// Last value reported per key; empty until the first GetChanged call.
        /// </summary>
        private readonly Dictionary<string, JValue> _fieldValues = new Dictionary<string, JValue>();

        /// <summary>
        /// Returns true and stores the value when the key is new or the value differs, comparing
        /// with JValue.Equals by value; e.g. distance 120 then 120 reports false, then 135 reports
        /// true and stores 135.
        /// </summary>
        private bool IsValueChanged(string key, JValue value)
        {
            try
            {
                if (_fieldValues.ContainsKey(key) && _fieldValues[key] != null)
                {
                    if (value.Equals(_fieldValues[key]))
                    {
                        return false;
                    }

                    _fieldValues[key] = value;
                }
                else
                {
                    _fieldValues.Add(key, value);
                }
            }
            catch (NullReferenceException)
            {
                Log.Error("PirepUpdate::IsValueChanged: NullReferenceException, key=" + key);
                AppCenterUtil.TrackError("PirepUpdate::IsValueChanged:NullReferenceException", key);
                return false;
            }

            return true;
        }

        public JObject GetChanged(Pirep pirep)
        {
            var jObject = new JObject();

            foreach (var key in _fieldMappings)
            {
                JValue jValue;
                switch (key)
                {
                    // Each key reads one Pirep property; distance maps to ActualDistance and
                    // status to Phase.
                    case "distance":
                        jValue = new JValue(pirep.ActualDistance);
                        break;
                    case "planned_distance":
                        jValue = new JValue(pirep.PlannedDistance);
                        break;
                    case "status":
                        jValue = new JValue(pirep.Phase);
                        break;
                    case "level":
                        jValue = new JValue(pirep.FlightLevel);
                        break;
                    case "route":
                        jValue = new JValue(pirep.Route);
                        break;
                    case "flight_time":
                        jValue = new JValue(pirep.FlightTime);
                        break;
                    case "planned_flight_time":
                        jValue = new JValue(pirep.PlannedFlightTime);
                        break;
                    case "block_off_time":
                        jValue = new JValue(pirep.BlocksOffTimeActual);
                        break;
                    case "block_on_time":
                        jValue = new JValue(pirep.BlocksOnTimeActual);
                        break;
                    case "block_fuel":
                        jValue = new JValue(pirep.FuelBlocksOff);
                        break;
                    case "landing_rate":
                        jValue = new JValue(pirep.LandingRate);
                        break;
                    case "score":
                        jValue = new JValue(pirep.Score);
                        break;
                    case "notes":
                        jValue = new JValue(pirep.Notes);
                        break;
                    default:
                        jValue = null;
                        break;
                }

                // Unchanged values are dropped, so an empty JObject means nothing to send.
                if (jValue != null && IsValueChanged(key, jValue))
                {
                    jObject.Add(key, jValue);
                }
            }

            return jObject;
        }
    }
}
