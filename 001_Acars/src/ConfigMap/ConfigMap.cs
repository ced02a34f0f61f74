using System.Linq;
using Acars.ConfigMap.Mappers;
using Acars.SimClient.Features;
using Acars.Utils;
using AcarsLib.Enums;
using Microsoft.FlightSimulator.SimConnect;
using NLog;

namespace Acars.ConfigMap
{
    /// <summary>
    /// The config map of one flight: reads the simulator's keys from ConfigMap.xml and the matching
    /// aircraft rule from the other files in Files.AircraftConfigs into the aircraft's features, and
    /// registers their sources with the sim client.
    /// </summary>
    public class ConfigMap
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly SimType _simType;
        private readonly AircraftFeatures _features;

        public ConfigMap(SimType simType, AircraftFeatures features)
        {
            _simType = simType;
            _features = features;
        }

        /// <summary>
        /// The simulator-wide keys first, then the first aircraft rule whose TitleContains matches
        /// the title; LVar keys are then listed with the features.
        /// </summary>
        public void ReadAllRules(string title)
        {
            var featureSets = _features.GetFeatures();
            var reader = new ConfigMapXmlReader(Files.AircraftConfigs, _simType, ref featureSets);
            reader.ReadConfigMapFile();
            reader.ReadConfigMapForAircraft(title);

            foreach (var feature in featureSets.Values.ToList())
            {
                _features.AddFeature(feature);
            }

            Log.Info($"Config map read for \"{title}\", {featureSets.Count} features");
        }

        public void ClearAllFeatures()
        {
            _features.GetFeatures().Clear();
            _features.LVarFeatureValuesList.Clear();
        }

        /// <summary>
        /// Creates each key's source in the simulator's data group (offset or dataref).
        /// </summary>
        public void RegisterAllFeatures(SimConnect simConnect = null)
        {
            foreach (var feature in _features.GetFeatures().Values)
            {
                feature.RegisterAllValueWrappers(simConnect);
            }
        }
    }
}
