/*
 * Reads one aircraft feature value from the simulator and tests whether it is in an allowed state.
 * While the config is read, the Add methods fill in the allowed bytes, ints, doubles or mask.
 * RegisterSource must run next: it binds the value to an FSUIPC offset for FS9, FSX or P3D, or to
 * an X-Plane dataref. After that, Value reads the live value, and CheckIfValueMatches compares it
 * with the allowed values in the way Type selects.
 */
using System.Collections.Generic;
using AcarsLib.Enums;
using Sim = Acars.SimClient.XPlane;

namespace Acars.SimClient.ConfigMapper
{
    public class FeatureValueWrapper<T> : FeatureValueWrapper
    {
        public FSUIPC.Offset<T> Offset;
        public Sim.DRef<T> DRef;
        /// <summary>
        /// These are the allowed values filled in during config reading. Each Type uses only one of
        /// these lists or the mask.
        /// </summary>
        private readonly List<int> _validIntValues = new List<int>();
        private readonly List<byte> _validByteValues = new List<byte>();
        private readonly List<double> _validDoubleValues = new List<double>();
        private byte _validMaskValue;

        public FeatureValueWrapper()
        {
            // Used for initialization only
        }

        public FeatureValueWrapper(SimType simType, string lookupKey, FeatureValueType type)
        {
            SimType = simType;
            Type = type;
            LookupKey = lookupKey;
        }

        public FeatureValueWrapper(SimType simType, int lookupAddress, FeatureValueType type)
        {
            SimType = simType;
            Type = type;
            LookupAddress = lookupAddress;
        }

        public override void RegisterSource(Microsoft.FlightSimulator.SimConnect.SimConnect simConnect = null)
        {
            if (SimType == SimType.FS9 || SimType == SimType.FSX || SimType == SimType.P3D)
            {
                // Offsets are put in the "Data" group at the numeric address read from the config.
                Offset = new FSUIPC.Offset<T>("Data", LookupAddress); 
                return;
            }
            if (SimType == SimType.XPlane)
            {
                DRef = Sim.DRef<T>.AddToGroup("Data", LookupKey);
            }
        }

        public T Value
        {
            get
            {
                if (SimType == SimType.FS9 || SimType == SimType.FSX || SimType == SimType.P3D)
                {
                    return Offset.Value;
                }

                return DRef.Value;
            }
        }
        
        public override void AddByteValue(byte value)
        {
            _validByteValues.Add(value);
        }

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

        public override void AddMaskValue(byte mask)
        {
            // Only one mask is kept, so a later call replaces the earlier one.
            _validMaskValue = mask;
        }

        public override bool CheckIfValueMatches()
        {
            // dynamic defers the casts and Contains calls below to run time, so each case works
            // with whatever T this wrapper was built with.
            dynamic value = Value;
            switch (Type)
            {
                case FeatureValueType.Mask:
                {
                    int intValue = (int) value;
                    // True when the value has no bits outside the mask. With mask 6, the values 0,
                    // 2, 4 and 6 match; 1 and 3 do not.
                    return (intValue & _validMaskValue) == intValue;
                }

                case FeatureValueType.Flag:
                    // Flag needs no configured values. Only a raw 1 counts as on, so 2 or -1 do
                    // not match.
                    return (int) value == 1;

                case FeatureValueType.Byte:
                    return _validByteValues.Contains(value);

                case FeatureValueType.Double:
                    return _validDoubleValues.Contains(value);
                
                default:
                    // Long and Short, whose values are stored through AddIntValue, are checked
                    // against the int list here.
                    return _validIntValues.Contains(value);
            }
        }

        
    }
}
