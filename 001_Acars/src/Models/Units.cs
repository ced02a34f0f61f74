/*
 * Holds unit labels under one-letter JSON keys and turns the weight and fuel labels into UnitsNet
 * mass units.
 */
using System.Text.Json.Serialization;
using UnitsNet.Units;

namespace Acars.Models;

public class Units
{
    [JsonPropertyName("d")] public string Distance { get; set; }
    [JsonPropertyName("f")] public string Fuel { get; set; }
    [JsonPropertyName("s")] public string Speed { get; set; }
    [JsonPropertyName("t")] public string Temperature { get; set; }
    [JsonPropertyName("v")] public string Volume { get; set; }
    [JsonPropertyName("w")] public string Weight { get; set; }

    public MassUnit GetMassUnit()
    {
        // The match is case-sensitive: only "kg" or "kgs" give kilograms, and anything else,
        // including null or "KG", gives pounds.
        return Weight == "kg" || Weight == "kgs" ? MassUnit.Kilogram : MassUnit.Pound;
    }

    public MassUnit GetFuelUnit()
    {
        // Same mapping as GetMassUnit, applied to Fuel.
        return Fuel switch
        {
            "kg" => MassUnit.Kilogram,
            "kgs" => MassUnit.Kilogram,
            _ => MassUnit.Pound
        };
    }
}
