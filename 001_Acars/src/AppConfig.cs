/*
 * Wraps a settings object stored as an XML data contract in the documents folder, exposing its
 * fields as properties and writing them back with Save. The constructor tries to load the file. If
 * loading fails or is skipped, it falls back to an empty settings object and returns early, which
 * skips both the config logging and the metrics user. Otherwise it can log two settings and tag
 * metrics with the airline URL's base domain and the API key.
 */
using Acars.Config;
using Acars.Config.Profiles;
using Acars.Models;
using Acars.Utils;
using AcarsLib.Enums;
using AcarsLib.Licensing;
using AcarsLib.Utils;
using NLog;
using System;

namespace Acars
{
    [Serializable]
    public class AppConfig
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// NonSerialized keeps the wrapped XML settings out of any serialization of AppConfig
        /// itself.
        /// </summary>
        [NonSerialized]
        private AppConfigXml _config;

        public string SettingsDatabasePath { get; set; } = (string)(Files.DataPath / "settings.db");

        public AppConfig(bool loadXmlConfig = true, bool showConfigLog = true, bool sendMetrics = true)
        {
            if (loadXmlConfig)
            {
                try
                {
                    // Any exception is logged and swallowed, so _config stays null and is replaced
                    // by defaults below.
                    _config = Serializer.DeserializeDataContract<AppConfigXml>(SettingsFilePath);
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }

            if (_config == null)
            {
                _config = new AppConfigXml();
                return;
            }

            if (showConfigLog)
            {
                Log.Info($"Beta Enabled: {_config.UpdateCheckBeta}");
                Log.Info($"Check Scenery Updates: {_config.CheckSceneryUpdate}");
            }

            if (sendMetrics)
            {
                SentryMetrics.SetUser(AcarsLib.Licensing.Utils.GetBaseDomain(AirlineUrl), ApiKey);
            }
        }

        public string AirlineUrl
        {
            get => _config.AirlineUrl;
            set => _config.AirlineUrl = value;
        }

        public string ApiKey
        {
            get => _config.ApiKey;
            set => _config.ApiKey = value;
        }

        public ApiVersion ApiVersion => ApiVersion.Version3;

        public bool UpdateCheckBeta
        {
            get => _config.UpdateCheckBeta;
            set => _config.UpdateCheckBeta = value;
        }

        public bool CheckSceneryUpdate
        {
            get => _config.CheckSceneryUpdate;
            set => _config.CheckSceneryUpdate = value;
        }

        public int RouteInsertionTime
        {
            // Zero counts as unset, so a stored 30 reads as 30 while a stored 0 reads as 15.
            // Setting 0 therefore can never be read back.
            get => _config.RouteInsertionTime == 0 ? 15 : _config.RouteInsertionTime; //The default value is 15
            set => _config.RouteInsertionTime = value;
        }

        public static string SettingsFilePath => (string)(Files.MyDocuments / "settings.xml");

        private Profile CurrentProfile { get; set; }

        public void Save()
        {
            // Writes the whole wrapped object, including changes made through the property
            // setters, to the same path the constructor reads.
            Serializer.SerializeDataContract(_config, SettingsFilePath);
        }
    }
}
