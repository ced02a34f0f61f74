/*
 * Tracks one aircraft's feature rules, the simulator local-variable readings that feed them, and
 * its flap position labels. Features and LVarFeatureValuesList hold the same FeatureValueData
 * objects, so a reading stored by SetLVarValue is seen by IsFeatureOn and IsFeatureIgnored through
 * FeatureValue. Flap labels come from XML: LoadFlapsConfigurations tries the aircraft's named rule
 * files first and falls back to ICAO entries in Flaps.xml, and both paths fill FlapsMappings
 * through ReadFlapsXmlData, which GetFlapsString then reads.
 */
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using AcarsLib.Utils;
using Acars.ConfigMap.Mappers;
using Acars.Utils;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Acars.SimClient.Features
{
    public class AircraftFeatures
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        public string Title { get; set; }

        /// <summary>
        /// Holds one FeatureValue per feature; adding a second FeatureValue for the same feature
        /// replaces the first.
        /// </summary>
        private Dictionary<AircraftFeature, FeatureValue> Features { get; } =
            new Dictionary<AircraftFeature, FeatureValue>();

        /// <summary>
        /// Keyed by LookupKey; wrappers that share a key overwrite each other, so only the last one
        /// added gets values from SetLVarValue.
        /// </summary>
        public Dictionary<string, FeatureValueData> LVarFeatureValuesList { get; set; }
            = new Dictionary<string, FeatureValueData>();

        /// <summary>
        /// Never cleared here, so each load merges into earlier mappings and replaces entries only
        /// where an index repeats.
        /// </summary>
        private Dictionary<int, FlapMapping> FlapsMappings { get; } =
            new Dictionary<int, FlapMapping>();

        public void AddFeature(FeatureValue feature)
        {
            if (Features.ContainsKey(feature.FeatureType))
            {
                Features[feature.FeatureType] = feature;
            }
            else
            {
                Features.Add(feature.FeatureType, feature);
            }

            // Only LVar-typed wrappers are indexed, because only they receive values through
            // SetLVarValue.
            foreach (var vw in feature.GetFeatureValueWrappers())
            {
                if (vw.Type == FeatureValueType.LVar)
                {
                    LVarFeatureValuesList[vw.LookupKey] = vw;
                }
            }
        }

        public void AddFeature(AircraftFeature feature, FeatureValueData vw)
        {
            // A feature created here has Present left false, so HasFeature reports false for it
            // until something sets Present.
            if (!Features.ContainsKey(feature))
            {
                this.AddFeature(new FeatureValue
                {
                    FeatureType = feature,
                    Ignored = false
                });
            }

            Features[feature].AddValueWrapper(vw);
            if (vw.Type == FeatureValueType.LVar)
            {
                LVarFeatureValuesList[vw.LookupKey] = vw;
                Log.Trace($"Found LVar lookup for {feature.Description()}, val={vw.LookupKey}");
            }
        }

        /// <summary>
        /// Unknown keys are ignored; a known key must hold a FeatureValueData&lt;double&gt;, or the
        /// cast below throws.
        /// </summary>
        public void SetLVarValue(string featureValueKey, double value)
        {
            if (!LVarFeatureValuesList.ContainsKey(featureValueKey))
            {
                return;
            }

            ((FeatureValueData<double>)LVarFeatureValuesList[featureValueKey]).Value = value;
        }

        public IEnumerable<FeatureValueData<double>> FeatureLVarIterator()
        {
            foreach (var vw in LVarFeatureValuesList.Values)
            {
                // Null entries are skipped; every other entry must be a FeatureValueData<double>
                // for the cast to succeed.
                if (vw != null)
                {
                    yield return (FeatureValueData<double>)vw;
                }
            }
        }

        /// <summary>
        /// Empties the feature's value list but keeps its entry and its Present, Ignored and
        /// IgnoreIf settings.
        /// </summary>
        public void ClearToggleFeatureRules(AircraftFeature feature)
        {
            if (Features.ContainsKey(feature))
            {
                Features[feature].Clear();
            }
        }

        /// <summary>
        /// True only when the feature is known, marked present and not flagged Ignored. IgnoreIf is
        /// not consulted here, unlike in IsFeatureIgnored.
        /// </summary>
        public bool HasFeature(AircraftFeature feature)
        {
            if (!Features.ContainsKey(feature))
            {
                return false;
            }

            if (!Features[feature].Present || Features[feature].Ignored)
            {
                return false;
            }

            return true;
        }

        public bool IsFeatureIgnored(AircraftFeature feature)
        {
            if (!Features.ContainsKey(feature))
            {
                return false;
            }

            return Features[feature].IsIgnored();
        }

        /// <summary>
        /// A feature with no rules counts as on, while an ignored feature counts as off even if its
        /// values match.
        /// </summary>
        public bool IsFeatureOn(AircraftFeature feature)
        {
            if (!Features.ContainsKey(feature))
            {
                return true;
            }

            if (IsFeatureIgnored(feature))
            {
                return false;
            }

            return Features[feature].IsOn();
        }

        /// <summary>
        /// Throws KeyNotFoundException when the feature has not been added.
        /// </summary>
        public FeatureValue GetFeature(AircraftFeature feature)
        {
            return Features[feature];
        }

        /// <summary>
        /// Returns the live dictionary, so changes made by the caller change this object.
        /// </summary>
        public Dictionary<AircraftFeature, FeatureValue> GetFeatures()
        {
            return Features;
        }

        /// <summary>
        /// With a mapping, returns its Name, or an empty string when Ignore is set; without one,
        /// index 0 gives "Up" and index 2 gives "2".
        /// </summary>
        public string GetFlapsString(int index)
        {
            if (FlapsMappings.ContainsKey(index))
            {
                return (!FlapsMappings[index].Ignore) ? FlapsMappings[index].Name : "";
            }
            return (index == 0) ? "Up" : $"{index}";
        }

        public void LoadFlapsConfigurations(string aircraftIcao, string aircraftName, string filePath = "")
        {
            if (string.IsNullOrEmpty(filePath))
            {
                filePath = Files.AircraftConfigs;
            }

            // Without an ICAO code nothing loads, not even the aircraft-specific rules.
            if (string.IsNullOrEmpty(aircraftIcao))
            {
                return;
            }

            if (string.IsNullOrEmpty(aircraftName))
            {
                LoadGenericFlapData(aircraftIcao, filePath);
                return;
            }

            // Falls back to the generic ICAO data only when no rule with Flaps elements matched
            // the aircraft name.
            if (!LoadFlapsForAircraft(aircraftName, filePath))
            {
                LoadGenericFlapData(aircraftIcao, filePath);
            }
        }

        private void LoadGenericFlapData(string aircraftIcao, string filePath = "")
        {
            XDocument? xDoc;
            try
            {
                // A missing or unreadable Flaps.xml is logged and leaves the current mappings
                // unchanged.
                xDoc = XDocument.Load($"{filePath}/Flaps.xml");
            }
            catch (Exception ex)
            {
                Log.Error($"Error reading ConfigMap file, ex={ex.Message}");
                return;
            }

            // Matching uses EqualsWildcard against each Aircraft element's ICAO attribute, so
            // several entries may match.
            var matches = xDoc.Descendants("Aircraft").Where(
                el => aircraftIcao.EqualsWildcard((string?)el.AttributeIgnoreCase("ICAO"), true));

            var xElements = matches as XElement[] ?? matches.ToArray();
            if (!xElements.Any())
            {
                return;
            }

            // All matches are read in document order, so a later entry overrides an earlier one
            // for the same index.
            ReadFlapsXmlData(xElements);
        }

        private bool LoadFlapsForAircraft(string aircraftName, string filePath = "")
        {
            var directory = new DirectoryInfo(filePath);
            foreach (var file in directory.GetFiles("*.xml"))
            {
                // The comparison is case-sensitive; every other .xml file in the folder is scanned
                // for Rule elements.
                if (file.Name == "ConfigMap.xml")
                {
                    continue;
                }

                XDocument xDocLoad;
                try
                {
                    xDocLoad = XDocument.Load(file.FullName);
                }
                catch (XmlException xEx)
                {
                    Log.Error("ConfigMap: Invalid XML file " + file.Name + ", error=" + xEx.Message);
                    continue;
                }
                catch (Exception ex)
                {
                    Log.Error("ConfigMap: Error parsing " + file.Name + ", error=" + ex.Message);
                    continue;
                }

                var xElements = xDocLoad.Descendants("Rule");
                var xElementsLoad = xElements as XElement[] ?? xElements.ToArray();
                if (!xElementsLoad.Any())
                {
                    continue;
                }

                foreach (var xmlElement in xElementsLoad)
                {
                    var titleAttribute = xmlElement.AttributeIgnoreCase("TitleContains")?.Value;
                    try
                    {
                        // A rule whose TitleContains check throws ArgumentException is treated as
                        // not matching.
                        if (!ConfigMapXmlReader.AircraftNameMatchesTitleContains(aircraftName, titleAttribute))
                        {
                            continue;
                        }
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }

                    var flapsElements = xmlElement.Elements("Flaps");
                    var configChangeFlapsElements = flapsElements as XElement[] ?? flapsElements.ToArray();
                    if (!configChangeFlapsElements.Any())
                    {
                        continue;
                    }

                    // The first matching rule that has Flaps elements wins, and no later rule or
                    // file is read.
                    ReadFlapsXmlData(configChangeFlapsElements);
                    return true;
                }
            }

            return false;
        }

        private void ReadFlapsXmlData(IEnumerable<XElement> xElements)
        {
            // Reads the children of each given element, whatever their element names; a missing or
            // non-numeric Index skips the child.
            foreach (var xElement in xElements.Elements())
            {
                var val = xElement.AttributeIgnoreCase("Index")?.Value;
                if (!int.TryParse(val, out var flapsIndex))
                {
                    Log.Error("Invalid flap index detected, skipping");
                    continue;
                }

                var flapsName = xElement.AttributeIgnoreCase("Text")?.Value;
                // The comparison ignores case, so "yes", "True" and "1" all set Ignore, and a
                // missing attribute leaves it false.
                var flapsIgnoreVal = xElement.AttributeIgnoreCase("Ignore")?.Value.ToUpperInvariant();
                bool flapsIgnore = flapsIgnoreVal == "1" || flapsIgnoreVal == "TRUE" || flapsIgnoreVal == "YES";
                var mapping = new FlapMapping
                {
                    Index = flapsIndex,
                    Name = flapsName,
                    Ignore = flapsIgnore
                };

                if (FlapsMappings.ContainsKey(flapsIndex))
                {
                    FlapsMappings[flapsIndex] = mapping;
                }
                else
                {
                    FlapsMappings.Add(flapsIndex, mapping);
                }
            }
        }
    }
}
