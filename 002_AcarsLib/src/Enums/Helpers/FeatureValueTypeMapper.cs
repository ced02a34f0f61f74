/*
 * Maps a type name in text to a FeatureValueType, trimming and upper-casing the input so " bool ",
 * "Boolean" and "BOOL" all give Boolean. Several aliases share a result; for example DOUBLE, FLOAT
 * and NUMBER all give Double. An unrecognised name is logged through NLog and then rejected with
 * an ArgumentException.
 */
using System;
using NLog;

namespace AcarsLib.Enums.Helpers
{
    public static class FeatureValueTypeMapper
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public static FeatureValueType GetFeatureValueType(string typeStr)
        {
            typeStr = typeStr.ToUpper().Trim();

            switch (typeStr)
            {
                case "BOOL":
                case "BOOLEAN":
                    return FeatureValueType.Boolean;
                case "BYTE":
                case "BYTES":
                    return FeatureValueType.Byte;
                case "DOUBLE":
                case "FLOAT":
                case "NUMBER":
                    return FeatureValueType.Double;
                case "INT":
                case "INTEGER":
                    return FeatureValueType.Int;
                case "SHORT":
                    return FeatureValueType.Short;
                case "MASK":
                    return FeatureValueType.Mask;
                case "FLOATARRAY":
                    return FeatureValueType.FloatArray;
                case "INTARRAY":
                    return FeatureValueType.IntArray;
                case "STRING":
                    return FeatureValueType.String;
                case "LVAR":
                    return FeatureValueType.LVar;
            }

            // Reached only when no case returned. The logged and thrown text carry the trimmed,
            // upper-cased name, not the caller's original string.
            Log.Error($"Unknown argument type \"{typeStr}\"");
            throw new ArgumentException($"Unknown type {typeStr}");
        }
    }
}
