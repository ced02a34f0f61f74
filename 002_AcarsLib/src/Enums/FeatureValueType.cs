namespace AcarsLib.Enums
{
    /// <summary>
    /// How a feature's value is stored in the simulator. The config-map names (Int, String...)
    /// and the names the value readers use (IntegerValue, StringValue...) are aliases.
    /// </summary>
    public enum FeatureValueType
    {
        Boolean,
        Flag = Boolean,
        Byte,
        Short,
        Int,
        IntegerValue = Int,
        Long = Int,
        Double,
        DoubleValue = Double,
        Mask,
        String,
        StringValue = String,
        FloatArray,
        DoubleArray,
        IntArray,
        IntegerArray = IntArray,
        PositiveIntegerArray,
        BinaryDecimalInteger,
        DecimalInteger,
        LVar
    }
}
