/*
 * The shared base for readers that turn simulator config files into rules for each aircraft
 * feature. A subclass gets the config folder, the sim type and the caller's feature dictionary. It
 * fills that dictionary through ReadConfigMapFile for the general rules and through
 * ReadConfigMapForAircraft for one aircraft. The two static helpers give a subclass an empty typed
 * value holder for a value type. They also check that a rule's raw values fit that type before any
 * are parsed and added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acars.SimClient.Features;
using AcarsLib.Enums;
using AcarsLib.Enums.Helpers;

namespace Acars.ConfigMap.Mappers
{
    public abstract class AbstractConfigMapReader
    {
        /// <summary>
        /// featureSets comes by ref, but only the dictionary reference is stored. The reader
        /// therefore writes into the same dictionary the caller holds, and assigning a new
        /// dictionary to the caller's variable later does not reach this reader.
        /// </summary>
        protected AbstractConfigMapReader(string filePath, SimType simType, 
            ref Dictionary<AircraftFeature, FeatureValue> featureSets)
        {
            FilePath = filePath;
            FeatureSets = featureSets;
            SimType = simType;
        }

        public abstract void ReadConfigMapFile();

        /// <summary>
        /// In the XML reader, the keys found here for a feature replace those that
        /// ReadConfigMapFile added for it.
        /// </summary>
        public abstract void ReadConfigMapForAircraft(string aircraftName);

        /// <summary>
        /// Picks the generic type that fits the raw size of the value; Mask reads a short, Long
        /// reads an int and an LVar is a double.
        /// </summary>
        protected static FeatureValueData GetFeatureValueData(FeatureValueType valueType)
        {
            FeatureValueData featureValueWrapper;
            switch (valueType)
            {
                case FeatureValueType.Flag:
                    featureValueWrapper = new FeatureValueData<int>();
                    break;

                case FeatureValueType.Byte:
                    featureValueWrapper = new FeatureValueData<byte>();
                    break;
                
                case FeatureValueType.Double:
                    featureValueWrapper = new FeatureValueData<double>();
                    break;
                
                case FeatureValueType.Long:
                    featureValueWrapper = new FeatureValueData<int>();
                    break;
                
                case FeatureValueType.Short:
                    featureValueWrapper = new FeatureValueData<short>();
                    break;

                case FeatureValueType.Mask:
                    featureValueWrapper = new FeatureValueData<short>();
                    break;

                case FeatureValueType.String:
                    featureValueWrapper = new FeatureValueData<string>();
                    break;

                case FeatureValueType.FloatArray:
                    featureValueWrapper = new FeatureValueData<float[]>();
                    break;

                case FeatureValueType.IntArray:
                    featureValueWrapper = new FeatureValueData<int[]>();
                    break;

                case FeatureValueType.LVar:
                    featureValueWrapper = new FeatureValueData<double>();
                    break;

                // Any type without its own case falls back to an int holder, as Flag and Long do.
                default:
                    featureValueWrapper = new FeatureValueData<int>();
                    break; 
            }

            return featureValueWrapper;
        }

        /// <summary>
        /// Byte, Double, Long and Short need at least one value. Mask allows at most one, so a mask
        /// rule with no values passes. Flag, String, the array types and LVar are not checked, so
        /// they may carry no values at all.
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

        /// <summary>
        /// These are set once in the constructor. FeatureSets is the caller's dictionary itself,
        /// not a copy.
        /// </summary>
        protected string FilePath;
        protected Dictionary<AircraftFeature, FeatureValue> FeatureSets;
        protected SimType SimType;
    }
}
