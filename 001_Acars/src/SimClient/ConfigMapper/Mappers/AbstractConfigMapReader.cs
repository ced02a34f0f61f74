using System;
using System.Collections.Generic;
using System.Linq;
using AcarsLib.Enums;

namespace Acars.SimClient.ConfigMapper.Mappers
{
    /// <summary>
    /// Base for readers that fill a shared feature map, passed in by reference, per simulator.
    /// </summary>
    public abstract class AbstractConfigMapReader
    {
        protected AbstractConfigMapReader(string filePath, SimType simType, 
            ref Dictionary<AircraftFeature, FeatureSet> featureSets)
        {
            FilePath = filePath;
            FeatureSets = featureSets;
            SimType = simType;
        }

        public abstract void ReadConfigMapFile();

        public abstract void ReadConfigMapForAircraft(string aircraftName);

        /// <summary>
        /// Picks the generic type that fits the raw size of the value; Mask reads a short and Long
        /// reads an int.
        /// </summary>
        protected static FeatureValueWrapper GetFeatureValueWrapper(FeatureValueType valueType)
        {
            FeatureValueWrapper featureValueWrapper;
            switch (valueType)
            {
                case FeatureValueType.Flag:
                    featureValueWrapper = new FeatureValueWrapper<int>();
                    break;

                case FeatureValueType.Byte:
                    featureValueWrapper = new FeatureValueWrapper<byte>();
                    break;
                
                case FeatureValueType.Double:
                    featureValueWrapper = new FeatureValueWrapper<double>();
                    break;
                
                case FeatureValueType.Long:
                    featureValueWrapper = new FeatureValueWrapper<int>();
                    break;
                
                case FeatureValueType.Short:
                    featureValueWrapper = new FeatureValueWrapper<short>();
                    break;

                case FeatureValueType.Mask:
                    featureValueWrapper = new FeatureValueWrapper<short>();
                    break;

                default:
                    featureValueWrapper = new FeatureValueWrapper<int>();
                    break; 
            }

            return featureValueWrapper;
        }

        /// <summary>
        /// Byte, Double, Long and Short need at least one value, Mask allows at most one, and Flag
        /// is not checked.
        /// </summary>
        protected static void ValidateFeatureValue(FeatureValueType valueType, HashSet<string> values)
        {
            switch (valueType)
            {
                case FeatureValueType.Byte:
                case FeatureValueType.Double:
                case FeatureValueType.Long:
                case FeatureValueType.Short:
                {
                    if (!values.Any()) throw new ArgumentException("No values found for key");
                    break;
                }

                case FeatureValueType.Mask:
                {
                    if (values.Count > 1)
                        throw new ArgumentException("Type of 'Mask' can have only one value");
                    break;
                }
            }
        }

        protected string FilePath;
        protected Dictionary<AircraftFeature, FeatureSet> FeatureSets;
        protected SimType SimType;
    }
}
