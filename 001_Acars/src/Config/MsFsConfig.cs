/*
 * Settings for finding and scanning MSFS installs: candidate install and content paths, the user
 * config file name, package and file exclusion patterns, a minimum runway size and the required
 * LVar module version.
 */
using System.Collections.Generic;

namespace Acars.Config;

public class MsFsConfig
{
    // MSFS2020 & 2024
    public List<string> InstallPaths { get; set; } =  new() {
        @"{LocalAppData}\Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache",
        @"{RemoteAppData}\Microsoft Flight Simulator"
    };

    // official + content paths
    public List<string> ContentBasePaths { get; set; } = new() {
        @"Official/OneStore",
        @"Official/Steam"
    };

    public string ConfigFileName { get; set; } = "UserCfg.opt";

    /// <summary>
    /// Package folder names to skip; entries ending in * are patterns rather than exact names,
    /// while the rest name single packages.
    /// </summary>
    public List<string> ExcludePaths { get; set; } = new() {
        "asobo-aircraft*",
        "asobo-bushtrip*",
        "asobo-cameras",
        "asobo-flight*",
        "asobo-freeflights",
        "asobo-jetways",
        "asobo-landingchallenge*",
        "asobo-liveevent",
        "asobo-material-lib",
        "asobo-modellib*",
        "asobo-scenarii",
        "asobo-services",
        "asobo-simobjects*",
        "asobo-vcockpits*",
        "asobo-vliveries",
        "bf-pgg",
        "bf-texture-synth-lib",
        "fs-base-achievements",
        "fs-base-ai-traffic",
        "fs-base-aircraft*",
        "fs-base-cgl",
        "fs-base-effects",
        "fs-base-ingamepanels*",
        "fs-base-marketplace",
        "fs-base-material-lib",
        "fs-base-soundbanks",
        "fs-base-ui-pages",
        "fs-base-videos",
        "microsoft-aircraft-*",
        "navigraph-*",
        "fsdreamteam-gsx-*"
    };

    /// <summary>
    /// Scenery files to skip; entries containing * are patterns that cover several files, and the
    /// others name one file each.
    /// </summary>
    public List<string> ExcludeFiles { get; set; } = new() {
        "shape*.bgl",
        "dem4km.bgl",
        "lclookup.bgl",
        "magdec.bgl",
        "PopulationDensity.bgl",
        "regions.bgl",
        "seasons.bgl",
        "worldlc.bgl",
        "worldwc.bgl",
        "timezone.bgl",
        "AIRACCycle.bgl",
        "Boundaries*.bgl",
    };

    public int MinimumRunwaySize { get; set; } = 450;
    /// <summary>
    /// PirepController.CheckMSFSLVarModule reads this as Values.Sim.MsFs.LVarModuleVersion and
    /// parses it with System.Version as the minimum installed FSUIPC WASM module version, so it
    /// must stay a dotted numeric string.
    /// </summary>
    public string LVarModuleVersion { get; set; } = "1.0.0";
}
