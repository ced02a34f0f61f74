namespace AcarsLib.Enums
{
    /// <summary>
    /// How a feature's value is stored in the simulator. The config-map names (Byte, Short, Int,
    /// Mask...) and the names the value checks use are aliases: a Byte is checked against the byte
    /// values (IntegerValue), a Short as a 16-bit (DecimalInteger) and an Int as a 32-bit integer
    /// (BinaryDecimalInteger), a Mask against its bit mask (PositiveIntegerArray).
    /// </summary>
    public enum FeatureValueType
    {
        Boolean,
        Flag = Boolean,
        Byte,
        IntegerValue = Byte,
        Short,
        DecimalInteger = Short,
        Int,
        Long = Int,
        BinaryDecimalInteger = Int,
        Double,
        DoubleValue = Double,
        Mask,
        PositiveIntegerArray = Mask,
        String,
        StringValue = String,
        FloatArray,
        DoubleArray,
        IntArray,
        IntegerArray = IntArray,
        LVar
    }
}
