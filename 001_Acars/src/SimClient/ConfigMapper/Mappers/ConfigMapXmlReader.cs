/*
 * Reads feature rules from XML files in a config folder into the shared feature dictionary. The
 * constructor loads ConfigMap.xml at once. ReadConfigMapFile reads the Features of each Simulator
 * element whose Name matches the current sim. ReadConfigMapForAircraft scans the folder's other
 * .xml files for the first Rule whose Simulator matches and whose TitleContains words all appear
 * in the aircraft name, then reads that rule's features. Both paths go through ReadFeatures. It
 * maps each element name to a feature and builds one value holder per Key through AddRule; a bad
 * key is logged and skipped instead of ending the read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Acars.SimClient.Features;
using AcarsLib.Enums;
using AcarsLib.Enums.Helpers;
using AcarsLib.Enums.Extensions;
using NLog;

namespace Acars.ConfigMap.Mappers
{
    public class ConfigMapXmlReader : AbstractConfigMapReader
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly XDocument _xmlDocumentRoot;

        public ConfigMapXmlReader(string filePath, SimType simType, ref Dictionary<AircraftFeature, FeatureValue> featureSets) : 
            base(filePath, simType, ref featureSets)
        {
            // Loading in the constructor means a missing or malformed ConfigMap.xml throws out of
            // construction. The aircraft files, by contrast, are only logged and skipped.
            _xmlDocumentRoot = XDocument.Load(FilePath + "/ConfigMap.xml");
        }

        public override void ReadConfigMapFile()
        {
            if (_xmlDocumentRoot == null) return;

            // Elements without a Name attribute cast to null and drop out. This match is
            // case-sensitive, while the aircraft files compare the sim name without case.
            var simConfigNodes = _xmlDocumentRoot.Descendants("Simulator").Where(el =>
                (string) el.Attribute("Name") == SimType.Description());

            var xElements = simConfigNodes as XElement[] ?? simConfigNodes.ToArray();
            if (!xElements.Any()) return;

            foreach (var simConfig in xElements)
            {
                // A Simulator node without a Features child yields null here, and ReadFeatures
                // ignores it.
                var features = simConfig
                    .Element("Features")
                    ?.Elements();

                ReadFeatures(features);
            }
        }

        public override void ReadConfigMapForAircraft(string aircraftName)
        {
            if (string.IsNullOrEmpty(aircraftName))
            {
                Log.Debug("No aircraft name, skipping detection for aircraft name");
                return;
            }

            // Only the folder's top level is searched. File order comes from the file system, and
            // the first matching rule wins.
            var dirInfo = new DirectoryInfo(FilePath);

            foreach (FileInfo configMapFile in dirInfo.GetFiles("*.xml"))
            {
                // ConfigMap.xml holds the general rules that ReadConfigMapFile reads, so it is
                // skipped here.
                if (configMapFile.Name == "ConfigMap.xml") continue;

                Log.Debug("Reading configmap file " + configMapFile.Name);
                XDocument document;
                IEnumerable<XElement> ruleElements;
                XElement[] rules;

                // A file that fails to load is logged and skipped, so the remaining files are
                // still tried.
                try
                {
                    document = XDocument.Load(configMapFile.FullName);
                }
                catch (XmlException xmlEx)
                {
                    Log.Error("ConfigMap: Invalid XML file " + configMapFile.Name + ", error=" + xmlEx.Message);
                    continue;
                }
                catch (Exception e)
                {
                    Log.Error("ConfigMap: Error parsing " + configMapFile.Name + ", error=" + e.Message);
                    continue;
                }

                // Descendants finds Rule elements at any depth in the file.
                ruleElements = document.Descendants("Rule");
                rules = ruleElements as XElement[] ?? ruleElements.ToArray();
                if (!rules.Any())
                {
                    Log.Info("No rules found in file, skipping");
                    continue;
                }
                
                Log.Debug($"Found {rules.Length} in file {configMapFile.Name}");
                foreach (XElement rule in rules)
                {
                    var simAttribute = rule.Attribute("Simulator");
                    if (simAttribute == null)
                    {
                        Log.Error($"{configMapFile.Name}: Missing the Simulator field");
                        continue;
                    }

                    Log.Debug("Rule for sim " + simAttribute.Value);
                    // Both sides are lowered, so the case of the attribute does not matter.
                    if (simAttribute.Value.ToLower() != SimType.Description().ToLower()) continue;

                    // Rules without a usable TitleContains are skipped here, so the matcher's
                    // ArgumentException is never reached from this loop.
                    var titleAttribute = rule.Attribute("TitleContains");
                    if (titleAttribute == null || string.IsNullOrEmpty(titleAttribute.Value) ||
                        string.IsNullOrWhiteSpace(titleAttribute.Value))
                    {
                        Log.Debug($"{configMapFile.Name}: Rule missing TitleContains, skipping");
                        continue;
                    }

                    if (!AircraftNameMatchesTitleContains(aircraftName, titleAttribute.Value))
                    {
                        Log.Debug($"{configMapFile.Name}: Aircraft title did not match, skipping");
                        continue;
                    }

                    // Every child element of the rule is read as a feature, just as the children
                    // of Features are in the general map.
                    IEnumerable<XElement> features = rule.Elements();

                    ReadFeatures(features);
                    // Returns after the first matching rule across all files, so later rules for
                    // the same aircraft are never read.
                    return;
                }
            }
        }

        /// <summary>
        /// The title is split on non-word characters, so "Boeing 737-800" requires "boeing", "737"
        /// and "800" each to appear somewhere in the aircraft name. This checks substrings, not
        /// words: "737" also matches "7379". An empty TitleContains throws ArgumentException.
        /// </summary>
        public static bool AircraftNameMatchesTitleContains(string aircraftName, string titleContains)
        {
            if (string.IsNullOrWhiteSpace(titleContains))
            {
                throw new ArgumentException("TitleContains is empty or missing");
            }

            var titles = Regex.Split(titleContains.ToLower(), @"\W+");
            // The aircraft name is lowered once, and every title part must be a substring of it. A
            // title of only "-" splits into two empty strings, which any name contains.
            return titles.All(aircraftName.ToLower().Contains);
        }

        private void ReadFeatures(IEnumerable<XElement> features)
        {
            if (features == null) return;

            foreach (var feature in features)
            {
                // The feature id is the element's local name in upper case, so <gear> and <GEAR>
                // map to the same feature.
                var featureId = feature.Name.LocalName.ToUpper();

                AircraftFeature aircraftFeature;
                // The mapper throws ArgumentException for an unknown name; that element is logged
                // and skipped.
                try
                {
                    aircraftFeature = AircraftFeatureMapper.GetAircraftFeatureEnum(featureId);
                }
                catch (ArgumentException)
                {
                    Log.Error("Unknown feature " + featureId + ", skipping");
                    continue;
                }

                // A feature seen for the first time is marked present even if none of its keys
                // parse.
                if (!FeatureSets.ContainsKey(aircraftFeature))
                {
                    FeatureSets[aircraftFeature] = new FeatureValue { FeatureType = aircraftFeature, Present = true };
                }

                var rules = feature.Elements("Key");
                var xElements = rules as XElement[] ?? rules.ToArray();
                // The aircraft rules replace the general ones only when they bring at least one
                // Key that reads; a feature element without such keys keeps the current set.
                var previous = FeatureSets[aircraftFeature].GetFeatureValueWrappers().ToList();
                if (xElements.Any())
                {
                    // Clearing first keeps stale keys from an earlier read from sitting beside the
                    // new ones.
                    FeatureSets[aircraftFeature].Clear();
                }

                // Each Key is parsed on its own, so one failure is logged and the next key is
                // still tried.
                foreach (XElement rule in xElements)
                {
                    try
                    {
                        AddRule(aircraftFeature, rule);
                    }
                    catch (FormatException nex)
                    {
                        Log.Error($"Invalid key or value for rule {aircraftFeature}: {nex.Message}");
                    }
                    catch (ArgumentException aex)
                    {
                        Log.Error($"Error parsing rule in {aircraftFeature}: ${aex.Message}");
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Error parsing rule, err=" + e.Message);
                    }
                }

                if (!FeatureSets[aircraftFeature].GetFeatureValueWrappers().Any())
                {
                    // The old wrappers are added back in their original order into the now empty
                    // set.
                    previous.ForEach(FeatureSets[aircraftFeature].AddValueWrapper);
                }
            }
        }

        /// <summary>
        /// Builds one typed value holder from a Key element. The Type attribute picks the holder,
        /// and Key gives either a hex offset or a named key, depending on the sim. Values come from
        /// the Value attribute and any Value child elements. Errors are thrown to ReadFeatures,
        /// which logs them.
        /// </summary>
        private void AddRule(AircraftFeature featureId, XElement rule)
        {
            var typeAttribute = rule.Attribute("Type");
            if (typeAttribute == null)
            {
                throw new ArgumentException("Type attribute not found for rule");
            }

            var keyAttribute = rule.Attribute("Key");
            if (keyAttribute == null)
            {
                throw new ArgumentException("Key attribute not found for rule");
            }

            var key = keyAttribute.Value;
            var valueType = FeatureValueTypeMapper.GetFeatureValueType(typeAttribute.Value);
            
            FeatureValueData featureValueWrapper = GetFeatureValueData(valueType);
            featureValueWrapper.Type = valueType;
            featureValueWrapper.SimType = SimType;

            switch (SimType)
            {
                case SimType.FS9:
                case SimType.FSX:
                case SimType.P3D:
                {
                    // Key is read as hex, so "1A0" becomes address 416. A key that is not hex
                    // throws FormatException, which ReadFeatures logs as an invalid key.
                    featureValueWrapper.LookupAddress = Convert.ToInt32(key, 16);
                    break;
                }
                case SimType.XPlane:
                // X-Plane and Msfs keep the key as text for named lookup.
                case SimType.Msfs:
                {
                    featureValueWrapper.LookupKey = key;
                    break;
                }
            }

            // A set, so a value listed twice, for example once in the attribute and once in a
            // child element, is kept only once.
            var hashSet = new HashSet<string>();

            XAttribute valueAttribute = rule.Attribute("Value");
            if (valueAttribute != null)
            {
                // The Value attribute is split on non-word characters other than the decimal point
                // and the minus sign, so "0.5" and "-1" stay whole values.
                string[] values = Regex.Split(valueAttribute.Value, @"[^\w.-]+");
                if (values.Any())
                {
                    hashSet.UnionWith(values);
                }
            }

            // Child Value elements are taken whole, without splitting, so each element holds one
            // value.
            IEnumerable<XElement> ruleElements = rule.Elements("Value");
            var ruleList = ruleElements.ToList();
            if (ruleList.Any())
            {
                var rules = ruleElements as XElement[] ?? ruleList.ToArray();
                foreach (var el in rules)
                {
                    hashSet.Add(el.Value);
                }
            }

            try
            {
                // Validation runs on the raw strings before any parsing. A failure is rethrown
                // with the key name added to the message.
                ValidateFeatureValue(valueType, hashSet);
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException("Error in " + key + ": " + e.Message);
            }

            foreach (var val in hashSet)
            {
                switch (valueType)
                {
                    // byte.Parse("300") throws OverflowException, which ReadFeatures logs under
                    // its general catch.
                    case FeatureValueType.Byte:
                        featureValueWrapper.AddByteValue(byte.Parse(val));
                        break;
                    
                    case FeatureValueType.Double:
                    case FeatureValueType.FloatArray:
                    case FeatureValueType.LVar:
                        // Invariant culture means "0.5" parses the same whatever the machine's
                        // locale. FloatArray values are stored as doubles.
                        featureValueWrapper.AddDoubleValue(double.Parse(val, CultureInfo.InvariantCulture));
                        break;
                    
                    case FeatureValueType.Long:
                    case FeatureValueType.IntArray:
                        featureValueWrapper.AddIntValue(int.Parse(val));
                        break;

                    case FeatureValueType.String:
                        featureValueWrapper.AddStringValue(val);
                        break;
                    
                    case FeatureValueType.Mask:
                        // A mask must fit in a byte: "255" parses, and "256" throws.
                        featureValueWrapper.AddMaskValue(byte.Parse(val));
                        break;
                    
                    case FeatureValueType.Short:
                        // Short values are range-checked as short and then stored in the int list.
                        featureValueWrapper.AddIntValue(short.Parse(val));
                        break;
                    
                    // Flag values in the config are ignored.
                    case FeatureValueType.Flag:
                        break;
                }
            }

            Log.Info($"Adding rule for ${featureId} - {key}");
            // Reached only when every value has parsed, so a half-filled holder is never added.
            FeatureSets[featureId].AddValueWrapper(featureValueWrapper);
        }
        
    }
}
