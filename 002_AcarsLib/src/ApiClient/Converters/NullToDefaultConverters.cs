/*
 * Two System.Text.Json converters for int and double properties that read a JSON null as 0 instead
 * of failing, and write the number back unchanged.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AcarsLib.ApiClient.Converters
{
    /// <summary>
    /// Reads a JSON null as 0.
    /// </summary>
    public class NullToDefaultIntConverter : JsonConverter<int>
    {
        public override bool HandleNull => true;

        /// <summary>
        /// A non-null token goes to GetInt32, which throws for a string token or for a number that
        /// does not fit an int, such as 3.5 or 3000000000.
        /// </summary>
        public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.Null ? 0 : reader.GetInt32();

        public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) =>
            writer.WriteNumberValue(value);
    }

    /// <summary>
    /// Reads a JSON null as 0.
    /// </summary>
    public class NullToDefaultDoubleConverter : JsonConverter<double>
    {
        public override bool HandleNull => true;

        /// <summary>
        /// Null gives 0.0; any number token, whole or fractional, is read as a double.
        /// </summary>
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.Null ? 0 : reader.GetDouble();

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options) =>
            writer.WriteNumberValue(value);
    }
}
