/*
 * Turns a type name read from text into a FeatureValueType, accepting several spellings per type
 * and logging any name it cannot map before rejecting it.
 */
using NLog;
using System;

namespace AcarsLib.Enums
{
    public static class FeatureValueTypeMapper
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public static FeatureValueType GetFeatureValueType(string typeStr)
        {
            // The text is upper-cased and then trimmed, so " float " and "Number" both map to
            // Double. A null argument throws here.
            typeStr = typeStr.ToUpper();
            typeStr = typeStr.Trim();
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
                default:
                    // The logged and thrown text is the normalized form, upper-cased and trimmed,
                    // which is exactly what the switch compared.
                    Log.Error("Unknown argument type \"" + typeStr + "\"");
                    throw new ArgumentException("Unknown type " + typeStr);
            }
        }
    }
}
