/*
 * Cleans up and converts old installs. Run first deletes leftover files and folders, then turns
 * the old XML settings file into a JSON profile. DeleteFiles removes fixed YAML and zip files
 * under the root, moves a root configmaps folder into the config folder, recursively deletes two
 * old folders and removes the .xml files listed for the config folder. MigrateProfiles copies the
 * old settings into a profile named after the airline's base domain and writes active.json
 * pointing at it.
 */
using Acars.Config.Profiles;
using Acars.Utils;
using AcarsLib.Licensing;
using NLog;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Acars
{
    public class Migrate
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public static void Run()
        {
            DeleteFiles();
            MigrateProfiles();
        }

        protected static void DeleteFiles()
        {
            var toDelete = new[]
            {
                "publish.zip",
                "config.yaml",
                "config.local.yaml",
                "config/config.yaml",
                "config/config.local.yaml",
                "config/config.remote.yaml",
            };

            foreach (var i in toDelete)
            {
                var f = Files.RootPath / i;
                if (File.Exists(f))
                {
                    Log.Info("Migration: Deleting " + i);
                    File.Delete(f);
                }
            }

            var configmapsDir = Files.RootPath / "configmaps";
            // Contents are copied before the source folder is deleted, so a failed copy throws
            // before anything is removed.
            if (Directory.Exists(configmapsDir))
            {
                Log.Info("Migration: Moving configmaps");
                Files.CopyFilesFromDirectoryToAnother(configmapsDir, Files.ConfigPath);
                Directory.Delete(configmapsDir, true);
            }

            var dirsToDelete = new[]
            {
                Files.RootPath / "config" / "configmaps",
                Files.RootPath / "profiles"
            };

            foreach (var dir in dirsToDelete)
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }

            foreach (var file in Files.GetFilesInDirectory(Files.ConfigPath))
            {
                // The == comparison is case-sensitive, so a file ending in .XML is kept.
                if (file.Extension == ".xml")
                {
                    File.Delete(file.FullName);
                }
            }
        }

        protected static void MigrateProfiles()
        {
            // Nothing here deletes the old settings file, so every call while it exists rewrites
            // both profile files.
            if (!File.Exists(AppConfig.SettingsFilePath))
            {
                return;
            }

            // Metrics and config logging are off for this read, while the XML still loads because
            // loadXmlConfig defaults to true.
            var settings = new AppConfig(sendMetrics: false, showConfigLog: false);
            var domainRoot = AcarsLib.Licensing.Utils.GetBaseDomain(settings.AirlineUrl);

            var profile = new Profile();
            profile.ApiKey = settings.ApiKey;
            profile.Url = settings.AirlineUrl;
            profile.CheckSceneryUpdate = settings.CheckSceneryUpdate;
            profile.DomainRoot = domainRoot;
            profile.UpdateCheckBeta = settings.UpdateCheckBeta;

            var active = new ActiveProfile() { Active = domainRoot };

            if (!Directory.Exists(Files.ProfilesPath))
            {
                Directory.CreateDirectory(Files.ProfilesPath);
            }

            // Null properties are left out, so a missing API key produces no ApiKey entry in the
            // JSON.
            var options = new JsonSerializerOptions() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true };

            string json = JsonSerializer.Serialize(profile, options);
            // The file name comes from the same base domain stored in active.json's Active, which
            // links the two files.
            File.WriteAllText(Files.ProfilesPath / (domainRoot + ".json"), json);

            json = JsonSerializer.Serialize(active, options);
            File.WriteAllText(Files.ProfilesPath / "active.json", json);
        }
    }
}
