/*
 * Loads app configuration from JSON files into the static Values object. config.json in the root
 * folder must exist, or the defaults are kept. config.remote.json from the config folder and
 * config.local.json are layered after it, so later files override earlier keys. If
 * config.local.json is missing, a placeholder is written for the next run but not loaded now. A
 * build failure is logged and leaves Values unbound.
 */
using Acars.Config;
using Acars.Utils;
using Microsoft.Extensions.Configuration;
using NLog;
using System;
using System.IO;

namespace Acars
{
    public class Configuration
    {
        protected static readonly object Lock = new object();
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public static Config.Config Values { get; set; } = new Config.Config();

        protected static IConfigurationRoot Conf;

        public static void Init()
        {
            if (!File.Exists(Files.RootPath / "config.json"))
            {
                Log.Info("No config file found, using defaults");
                return;
            }

            // The lock serializes concurrent Init calls so that Conf and Values are never built
            // and bound by two calls at once.
            lock (Lock)
            {
                var config = new ConfigurationBuilder()
                   .SetBasePath(Files.RootPath)
                       .AddJsonFile("config.json");

                var remote = Files.ConfigPath / "config.remote.json";
                // remote is a full path rather than a name relative to the base path.
                if (File.Exists(remote))
                    config.AddJsonFile(remote);

                if (File.Exists(Files.RootPath / "config.local.json"))
                {
                    config.AddJsonFile("config.local.json");
                }
                else
                {
                    File.WriteAllLines(Files.RootPath / "config.local.json", new[]
                    {
                        "{",
                        "  \"_\": \"PLACE YOUR CONFIG CHANGES HERE\"",
                        "}"
                    });
                }

                try
                {
                    Conf = config.Build();
                }
                catch (IOException ex)
                {
                    Log.Error("Error loading config: " + ex.Message);
                    return;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Error("Error loading config: " + ex.Message);
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error("Error loading config: " + ex.Message);
                    return;
                }

                // Only the Config section is bound. Keys absent from every file keep their current
                // values in Values.
                Conf.Bind("Config", Values);
            }
        }
    }
}
