/*
 * Declares the application settings: server URL, license and API keys, the chosen simulator type
 * and API version, simulator radio choices and install paths, an FSUIPC address, the last sync
 * time and a Discord key. ApiVersions maps string keys to ApiVersion values. SimPath is get-only,
 * Save persists the current values, and PropertyChanged reports edits.
 */
using System.ComponentModel;
using System.Dynamic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Acars.AirportDatabase;
using AcarsLib.Enums;
using DiscordRPC;
using LiteDB;
using Newtonsoft.Json;
using NLog;
using Prism.Ioc;
using SharpCompress.Compressors;
using Unity.Lifetime;
using ApiVersion = AcarsLib.Enums.ApiVersion;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Acars.Models;

public interface ISettings
{
    Dictionary<string, AcarsLib.Enums.ApiVersion> ApiVersions { get; set; }
    int Id { get; set; }
    string Url { get; set; }
    string LicenseKey { get; set; }
    string APIKey { get; set; }
    SimType SimType { get; set; }
    ApiVersion ApiVersion { get; set; }
    bool Prepar3d_Radio { get; set; }
    bool XPlane_Radio { get; set; }
    string Prepar3dPath { get; set; }
    string XPlanePath { get; set; }
    string FSUIPC_Address { get; set; }
    string LastSyncTime { get; set; }
    string SimPath { get; }
    string DiscordAPIKey { get; set; }
    void Save();
    event PropertyChangedEventHandler PropertyChanged;
}
