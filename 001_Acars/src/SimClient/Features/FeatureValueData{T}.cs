/*
 * Binds one feature value to a simulator data source and checks that value against configured
 * valid values. RegisterSource chooses the backing for the current SimType: a DRef for Xp11, an
 * FSUIPC Offset for the P3D types, and nothing for Msfs or None, where the value is kept in
 * MsFsLVar. The Value property reads and writes through whichever backing matches SimType. The Add
 * methods fill the valid-value lists and mask beforehand, and IsValueValid then tests the current
 * Value against them according to Type and ValueMatchType, while ValueEquals compares an incoming
 * value with the current Value. Cast failures are logged and reported through SentryMetrics, and
 * both checks then return false.
 */
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using AcarsLib.Enums.Helpers;
using AcarsLib.Utils;
using FSUIPC;
using Microsoft.FlightSimulator.SimConnect;
using NLog;
using System;
using System.Collections.Generic;
using Acars.SimClient.Clients.XPlane;

namespace Acars.SimClient.Features
{
    public class FeatureValueData<T> : FeatureValueData
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Assigned only by RegisterSource for the P3D types; it stays null for every other
        /// SimType.
        /// </summary>
        public Offset<T> Offset;
        /// <summary>
        /// Assigned only by RegisterSource for Xp11. The Value getter also falls back to it for any
        /// non-Msfs type whose Offset is missing.
        /// </summary>
        public DRef<T> DRef;

        /// <summary>
        /// Backing store for Msfs, written by the Value setter. Reads return it only when T is
        /// double.
        /// </summary>
        public double MsFsLVar;
        /// <summary>
        /// Cached typeof(T), set by every constructor, which the Value getter uses to decide
        /// whether MsFsLVar can be returned.
        /// </summary>
        private readonly Type _typeParameterType;
        /// <summary>
        /// A single mask, replaced by each AddMaskValue call. While it is still 0, (x &amp; 0) == 0
        /// holds, so every integer passes the PositiveIntegerArray check.
        /// </summary>
        private byte _validMaskValue;

        /// <summary>
        /// Only caches the type, so SimType, Type and the lookup fields need assigning before
        /// RegisterSource is called.
        /// </summary>
        public FeatureValueData()
        {
            _typeParameterType = typeof(T);
        }

        /// <summary>
        /// The key form suits the Xp11 branch of RegisterSource, which reads LookupKey.
        /// </summary>
        public FeatureValueData(SimType simType, string lookupKey, FeatureValueType type)
        {
            SimType = simType;
            Type = type;
            LookupKey = lookupKey;
            _typeParameterType = typeof(T);
        }

        /// <summary>
        /// The address form suits the P3D branches of RegisterSource, which read LookupAddress.
        /// </summary>
        public FeatureValueData(SimType simType, int lookupAddress, FeatureValueType type)
        {
            SimType = simType;
            Type = type;
            LookupAddress = lookupAddress;
            _typeParameterType = typeof(T);
        }

        /// <summary>
        /// The Type decides which list IsValueValid reads. Ints serve the integer types and
        /// IntegerArray, doubles serve the double types, LVar and FloatArray, bytes serve
        /// IntegerValue, and strings serve StringValue. Exact accepts any entry, the comparison
        /// matches read only index 0, and Range reads [0] inclusive and [1] exclusive, so non-Exact
        /// matches need at least one entry and Range needs two.
        /// </summary>
        private readonly List<int> _validIntValues = new();
        private readonly List<byte> _validByteValues = new();
        private readonly List<double> _validDoubleValues = new();
        private readonly List<string> _validStringValues = new();

        /// <summary>
        /// The simConnect argument is not used here. For Xp11 and P3D this call must run before
        /// Value returns anything other than default, because until then neither DRef nor Offset
        /// exists. Both kinds of source are created in the "Data" group.
        /// </summary>
        public override void RegisterSource(SimConnect simConnect = null)
        {
            switch (SimType)
            {
                case SimType.Xp11:
                    DRef = DRef<T>.AddToGroup("Data", LookupKey);
                    DRef.ValueType = Type;
                    break;
                case SimType.P3DSP2PRO:
                case SimType.P3DV4:
                case SimType.P3DV5:
                    Offset = new Offset<T>("Data", LookupAddress);
                    break;
                case SimType.None:
                case SimType.Msfs:
                    break;
                default:
                    // Any SimType not listed above is rejected instead of leaving the value
                    // without a source.
                    throw new ArgumentOutOfRangeException();
            }
        }

        public T Value
        {
            get
            {
                // For a P3D type, a missing Offset breaks out of the switch and falls through to
                // the DRef line below.
                switch (SimType)
                {
                    case SimType.P3DV5:
                    case SimType.P3DV4:
                    case SimType.P3DSP2PRO:
                        if (Offset != null)
                        {
                            return Offset.Value;
                        }

                        break;
                }

                // Covers Xp11, None, and P3D without an Offset. Without a DRef, the getter yields
                // default.
                if (SimType != SimType.Msfs)
                {
                    return DRef != null ? DRef.Value : default;
                }

                // Msfs values come back only for T of double; every other T reads as default. The
                // dynamic cast is resolved at runtime, and any failure also yields default.
                if (_typeParameterType == typeof(double))
                {
                    try
                    {
                        return (T) (dynamic) MsFsLVar;
                    }
                    catch (Exception)
                    {
                        return default;
                    }
                }
                else
                {
                    return default;
                }
            }
            set
            {
                // Null is ignored, so for reference types, assigning null leaves the source
                // unchanged.
                if (value == null)
                {
                    return;
                }

                if (SimType.IsP3dFamily())
                {
                    Offset?.SetValue(value);
                }
                else if (SimType == SimType.Msfs)
                {
                    MsFsLVar = Convert.ToDouble(value);
                }
                else
                {
                    // Reached for Xp11 and None. None never gets a DRef, so the null-conditional
                    // call makes the write a no-op.
                    DRef?.SetValue(value);
                }
            }
        }

        /// <summary>
        /// Entries accumulate and duplicates are kept.
        /// </summary>
        public override void AddByteValue(byte value)
        {
            _validByteValues.Add(value);
        }

        /// <summary>
        /// Returns the live list, so changes made by the caller affect later validity checks.
        /// </summary>
        public override List<byte> GetByteValues()
        {
            return _validByteValues;
        }

        public override List<int> GetIntValues()
        {
            return _validIntValues;
        }


        public override void AddIntValue(int value)
        {
            _validIntValues.Add(value);
        }

        public override void AddDoubleValue(double value)
        {
            _validDoubleValues.Add(value);
        }

        /// <summary>
        /// Overwrites any earlier mask rather than adding to it.
        /// </summary>
        public override void AddMaskValue(byte mask)
        {
            _validMaskValue = mask;
        }

        public override void AddStringValue(string str)
        {
            _validStringValues.Add(str);
        }

        public override bool IsValueValid()
        {
            // Value is read once, so every branch below checks the same snapshot from the source.
            dynamic value = Value;
            try
            {
                switch (Type)
                {
                    // Both integer types go through Convert.ToInt32. For example, with valid ints
                    // [10, 20] and Range, 10 and 19 pass while 20 fails.
                    case FeatureValueType.BinaryDecimalInteger:
                    case FeatureValueType.DecimalInteger:
                        bool returnValue;
                        switch (ValueMatchType)
                        {
                            case FeatureValueMatchType.Exact:
                                returnValue = _validIntValues.Contains(Convert.ToInt32(value));
                                break;
                            case FeatureValueMatchType.GreaterThen:
                                returnValue = Convert.ToInt32(value) > _validIntValues[0];
                                break;
                            case FeatureValueMatchType.GreaterThenOrEqual:
                                returnValue = Convert.ToInt32(value) >= _validIntValues[0];
                                break;
                            case FeatureValueMatchType.LessThen:
                                returnValue = Convert.ToInt32(value) < _validIntValues[0];
                                break;
                            case FeatureValueMatchType.LessThenOrEqual:
                                returnValue = Convert.ToInt32(value) <= _validIntValues[0];
                                break;
                            case FeatureValueMatchType.Range:
                                returnValue = (_validIntValues[0] <= Convert.ToInt32(value)) &&
                                              (Convert.ToInt32(value) < _validIntValues[1]);
                                break;
                            case FeatureValueMatchType.None:
                            default:
                                // With no match type configured, the value is never valid.
                                returnValue = false;
                                break;
                        }

                        return returnValue;
                    case FeatureValueType.DoubleValue:
                    case FeatureValueType.DoubleArray:
                    case FeatureValueType.LVar:
                        switch (ValueMatchType)
                        {
                            case FeatureValueMatchType.Exact:
                                // Exact compares doubles by exact equality, so a computed
                                // 0.30000000000000004 does not match an entry of 0.3.
                                returnValue = _validDoubleValues.Contains(Convert.ToDouble(value));
                                break;
                            case FeatureValueMatchType.GreaterThen:
                                returnValue = Convert.ToDouble(value) > _validDoubleValues[0];
                                break;
                            case FeatureValueMatchType.GreaterThenOrEqual:
                                returnValue = Convert.ToDouble(value) >= _validDoubleValues[0];
                                break;
                            case FeatureValueMatchType.LessThen:
                                returnValue = Convert.ToDouble(value) < _validDoubleValues[0];
                                break;
                            case FeatureValueMatchType.LessThenOrEqual:
                                returnValue = Convert.ToDouble(value) <= _validDoubleValues[0];
                                break;
                            case FeatureValueMatchType.Range:
                                returnValue = (_validDoubleValues[0] <= Convert.ToDouble(value)) &&
                                              (Convert.ToDouble(value) < _validDoubleValues[1]);
                                break;
                            case FeatureValueMatchType.None:
                            default:
                                returnValue = false;
                                break;
                        }

                        return returnValue;
                    case FeatureValueType.FloatArray:
                        var floatArray = (float[]) value;
                        if (floatArray == null)
                        {
                            return false;
                        }

                        // An ArrayIndex past the end counts as invalid instead of throwing.
                        if (ArrayIndex >= floatArray.Length)
                        {
                            return false;
                        }

                        // The float is widened to double before comparing. 0.1f becomes about
                        // 0.10000000149, so Exact against an entry of 0.1 fails.
                        var checkValue = Convert.ToDouble(floatArray[ArrayIndex]);
                        switch (ValueMatchType)
                        {
                            case FeatureValueMatchType.Exact:
                                returnValue = _validDoubleValues.Contains(checkValue);
                                break;
                            case FeatureValueMatchType.GreaterThen:
                                returnValue = checkValue > _validDoubleValues[0];
                                break;
                            case FeatureValueMatchType.GreaterThenOrEqual:
                                returnValue = checkValue >= _validDoubleValues[0];
                                break;
                            case FeatureValueMatchType.LessThen:
                                returnValue = checkValue < _validDoubleValues[0];
                                break;
                            case FeatureValueMatchType.LessThenOrEqual:
                                returnValue = checkValue <= _validDoubleValues[0];
                                break;
                            case FeatureValueMatchType.Range:
                                returnValue = (_validDoubleValues[0] <= checkValue) &&
                                              (checkValue < _validDoubleValues[1]);
                                break;
                            case FeatureValueMatchType.None:
                            default:
                                returnValue = false;
                                break;
                        }

                        return returnValue;
                    case FeatureValueType.IntegerArray:
                        var intArray = (int[]) value;
                        // A null array or an out-of-range ArrayIndex counts as invalid, the same
                        // as for FloatArray.
                        if (intArray == null || ArrayIndex >= intArray.Length)
                        {
                            return false;
                        }

                        var checkIntValue = intArray[ArrayIndex];
                        switch (ValueMatchType)
                        {
                            case FeatureValueMatchType.Exact:
                                returnValue = _validIntValues.Contains(checkIntValue);
                                break;
                            case FeatureValueMatchType.GreaterThen:
                                returnValue = checkIntValue > _validIntValues[0];
                                break;
                            case FeatureValueMatchType.GreaterThenOrEqual:
                                returnValue = checkIntValue >= _validIntValues[0];
                                break;
                            case FeatureValueMatchType.LessThen:
                                returnValue = checkIntValue < _validIntValues[0];
                                break;
                            case FeatureValueMatchType.LessThenOrEqual:
                                returnValue = checkIntValue <= _validIntValues[0];
                                break;
                            case FeatureValueMatchType.Range:
                                returnValue = (_validIntValues[0] <= checkIntValue) &&
                                              (checkIntValue < _validIntValues[1]);
                                break;
                            case FeatureValueMatchType.None:
                            default:
                                returnValue = false;
                                break;
                        }

                        return returnValue;
                    case FeatureValueType.PositiveIntegerArray:
                        // Valid when the value sets every bit of the mask. With mask 0x01, 1 and 3
                        // pass and 0 and 2 fail, so other bits set beside it do not matter.
                        var intValue = Convert.ToInt32(value);
                        return (intValue & _validMaskValue) == _validMaskValue;
                    // No list is consulted here: a true value is valid and a false value is not.
                    case FeatureValueType.Boolean:
                        return Convert.ToBoolean(value);
                    case FeatureValueType.IntegerValue:
                        // Values outside 0..255 make Convert.ToByte throw OverflowException, which
                        // this method does not catch.
                        return _validByteValues.Contains(Convert.ToByte(value));
                    case FeatureValueType.StringValue:
                        return _validStringValues.Contains(Convert.ToString(value));
                    default:
                        // This ArgumentException is thrown inside the try but is not an
                        // InvalidCastException, so it reaches the caller.
                        throw new ArgumentException("Unknown FeatureValueType");
                }
            }
            catch (InvalidCastException ex)
            {
                // Collects context for the report. DRef and Offset are added only when present,
                // then execution falls through to return false.
                var error = new Dictionary<string, object>
                {
                    {"Incoming Value", $"{value}"},
                    {"Type", Type.Description()}
                };
                if (DRef != null)
                {
                    error.Add("DRef", DRef);
                }

                if (Offset != null)
                {
                    error.Add("Offset", Offset);
                }


                SentryMetrics.CaptureException(ex, error: error);
                Log.Error(ex, $"Error casting, type={Type.Description()}, value={value}, dref={DRef}, offset={Offset}");
            }


            return false;
        }

        public override bool ValueEquals(dynamic value)
        {
            // Both being null counts as equal. A reference-typed Value reads null when no source
            // is registered.
            if (value == null && Value == null)
            {
                return true;
            }

            // A null current value never equals a non-null incoming one.
            if (Value == null)
            {
                return false;
            }
            try
            {
                switch (Type)
                {
                    case FeatureValueType.IntegerValue:
                        var byteValue = Convert.ToByte(Value);
                        // A zero reading counts as having no value. Current 0 with incoming 0
                        // returns false, and the same pattern applies to the zero, empty and false
                        // checks in the branches below.
                        if (byteValue == 0)
                        {
                            return false;
                        }

                        return Convert.ToByte(value) == byteValue;
                    case FeatureValueType.DoubleValue:
                        var doubleValue = Convert.ToDouble(Value);
                        if (doubleValue == 0)
                        {
                            return false;
                        }

                        return Convert.ToDouble(value) == doubleValue;
                    case FeatureValueType.StringValue:
                        var stringValue = Convert.ToString(Value);
                        if (string.IsNullOrEmpty(stringValue))
                        {
                            return false;
                        }

                        return Convert.ToString(value) == stringValue;
                    case FeatureValueType.FloatArray:
                        var floatArray = (float[]) (dynamic) Value;
                        if (floatArray == null || ArrayIndex >= floatArray.Length)
                        {
                            return false;
                        }

                        // The float element is widened to double before comparing, so 2.5f equals
                        // 2.5 but 0.1f does not equal 0.1.
                        return Convert.ToDouble(value) == floatArray[ArrayIndex];
                    case FeatureValueType.IntegerArray:
                        var intArray = (int[]) (dynamic) Value;
                        if (intArray == null || ArrayIndex >= intArray.Length)
                        {
                            return false;
                        }

                        return Convert.ToInt32(value) == intArray[ArrayIndex];
                    case FeatureValueType.Boolean:
                        var boolValue = Convert.ToBoolean(Value);
                        if (!boolValue)
                        {
                            return false;
                        }

                        return Convert.ToBoolean(value) == boolValue;
                    case FeatureValueType.BinaryDecimalInteger:
                        var intValue = Convert.ToInt32(Value);
                        if (intValue == 0)
                        {
                            return false;
                        }

                        return Convert.ToInt32(value) == intValue;
                    case FeatureValueType.DecimalInteger:
                        // The comparison is done as Int16, so values outside -32768..32767 make
                        // Convert.ToInt16 throw OverflowException, which is not caught here.
                        var shortValue = Convert.ToInt16(Value);
                        if (shortValue == 0)
                        {
                            return false;
                        }

                        return Convert.ToInt16(value) == shortValue;
                    case FeatureValueType.PositiveIntegerArray:
                        // Mask-based values are only checked by IsValueValid; equality never holds
                        // for them.
                        return false;
                    default:
                        return false;
                }
            }
            catch (InvalidCastException ex)
            {
                // The context mirrors IsValueValid's report, except that the incoming value is
                // stored as given rather than as text.
                var error = new Dictionary<string, object>();
                error.Add("Incoming Value", value);
                if (DRef != null)
                {
                    error.Add("DRef", DRef);
                }

                if (Offset != null)
                {
                    error.Add("Offset", Offset);
                }

                error.Add("Type", Type.Description());
                SentryMetrics.CaptureException(ex, error: error);
                Log.Error(ex, $"Error casting, type={Type.Description()}, value={value}, dref={DRef}, offset={Offset}");
            }
            catch (NullReferenceException ex)
            {
                // Only logged, not reported; the method then returns false.
                Log.Error(ex);
            }


            return false;
        }
    }
}
