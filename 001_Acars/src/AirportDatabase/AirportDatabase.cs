/*
 * Builds an in-memory set of airports, runways and gates for the selected simulator and keeps it
 * in a LiteDB file for each simulator. CreateAndGenerateDatabase fills the set from the
 * simulator's scenery: MakeRwys CSV/XML exports, an X-Plane reader, or MSFS BGL files found
 * through package layout.json manifests. It then stores a scenery checksum in settings and writes
 * the LiteDB file. Load later reads the airports back, and LoadForAirport fetches one airport's
 * runways and gates when asked. The static Lock serialises loading, saving and checksum work
 * across instances, and the static MSFS folder paths are found once from the simulator's config
 * file and cached. SetReferenceLocation and the closest-airport queries write distance and bearing
 * values onto the shared airport objects.
 */
using LiteDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Acars.Services.Interface;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using AcarsLib.Errors;
using AcarsLib.Lib;
using AcarsLib.SimObjects;
using FSUIPC;
using AcarsLib.SimObjects.BglReader;
using AcarsLib.AirportDatabase;
using AcarsLib.SimObjects.BglReader.Records;
using AcarsLib.Enums.Helpers;
using AcarsLib.Utils;
using Acars.Utils;
using Sentry;

namespace Acars.AirportDatabase
{
    /// <summary>
    /// Callers pick a simulator through CreateAndGenerateDatabase or Load before per-airport
    /// queries, because LoadForAirport and Save choose the LiteDB file from SimType.
    /// </summary>
    public class AirportDatabase
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every instance shares one lock. Monitor locks are re-entrant, which lets
        /// IsSceneryModified and SaveSceneryChecksum hold it while GetChecksumForScenery takes it
        /// again on the same thread.
        /// </summary>
        private static readonly Object Lock = new object();

        private readonly AppStateManager _appStateManager;
        private readonly IAppService _appService;
        /// <summary>
        /// Set only by LoadFlightSimulatorScanBgls; while it is null, ReadMsFsBglFile leaves
        /// TT:-prefixed airport names as they were read.
        /// </summary>
        private LocalizedStrings _localizedStrings = null;

        /// <summary>
        /// Caches for the MSFS install folder, package root and content folder. The static
        /// properties below fill them on their first successful lookup, and every instance shares
        /// them. Setting one to null or empty makes its getter search again.
        /// </summary>
        private static string _msfsInstallPath;
        private static string _msFsContentRoot;
        private static string _msfsContentPath;

        public SimType SimType { get; set; }
        /// <summary>
        /// True once at least one airport is in the collection; a failed or empty Load leaves it
        /// false.
        /// </summary>
        public bool IsLoaded => Airports.Count > 0;

        private static string GetSceneryChecksumKey(SimType type)
        {
            return SimTypeMappers.GetSceneryChecksumKey(type);
        }

        private static string GetDbName(SimType type)
        {
            return Acars.Utils.Files.GetSceneryDatabaseFilePath(type);
        }

        /// <summary>
        /// Public and settable. LoadXPlane swaps in a new object, while the other loaders add to
        /// the existing one.
        /// </summary>
        public FsAirportCollection Airports { get; set; } = new FsAirportCollection();

        /// <summary>
        /// Looked up by ICAO in ReadMsFsBglFile; an airport whose ICAO is a key here is skipped
        /// during a BGL scan.
        /// </summary>
        private Dictionary<string, SubRecordAirportDelete> AddonAirports { get; set; } = new Dictionary<string, SubRecordAirportDelete>();

        public AirportDatabase(AppStateManager appStateManager, IAppService appService)
        {
            _appStateManager = appStateManager;
            _appService = appService;
        }

        /// <summary>
        /// Empties the existing collection object rather than replacing it, so anything holding the
        /// Airports reference sees the change.
        /// </summary>
        private void Clear()
        {
            lock (Lock)
            {
                Airports.Clear();
            }
        }

        /// <summary>
        /// Only tests whether some checksum was stored for this simulator; it does not compare it
        /// with the current scenery.
        /// </summary>
        public bool IsScenerySaved(SimType type)
        {
            lock (Lock)
            {
                var key = GetSceneryChecksumKey(type);
                var lastChecksum = _appStateManager.Settings.GetKvp(key, null);
                return lastChecksum != null;
            }
        }

        /// <summary>
        /// The checksum comparison is the change test.
        /// </summary>
        public bool IsSceneryModified(SimType type)
        {
            if (type == SimType.None)
            {
                return false;
            }

            lock (Lock)
            {
                var key = GetSceneryChecksumKey(type);
                // Any difference between the stored and the freshly computed value counts as
                // modified. For MSFS, an unreadable Community folder computes as "", which matches
                // only if "" is what was stored.
                var lastChecksum = _appStateManager.Settings.GetKvp(key);
                var currentChecksum = GetChecksumForScenery(type);
                Log.Info($"Saved checksum={lastChecksum}, calculated={currentChecksum}");
                return lastChecksum != currentChecksum;
            }
        }

        /// <summary>
        /// Returns "" when no settings are loaded yet. For MSFS it goes through MsFsInstallPath,
        /// which throws FileNotFoundException when no configured folder holds the config file.
        /// </summary>
        public string GetSimBasePath(SimType type)
        {
            if (_appStateManager.Settings == null)
            {
                return "";
            }

            switch (type)
            {
                case SimType.Prepar3D:
                    return _appStateManager.Settings.Prepar3dPath;
                case SimType.FSX:
                    return _appStateManager.Settings.FsxPath;
                case SimType.FS9:
                    return _appStateManager.Settings.Fs9Path;
                case SimType.XPlane:
                    return _appStateManager.Settings.XPlanePath;
                case SimType.FlightSimulator:
                    return MsFsInstallPath;
                case SimType.None:
                    throw new ArgumentException("No simulator selected");
                default:
                    throw new ArgumentException("Unknown simulator");
            }
        }

        /// <summary>
        /// Names the file whose checksum stands for the scenery: the MakeRwys runways.csv in the
        /// Prepar3D, FSX or FS9 folder, scenery_packs.ini for X-Plane, and the install folder
        /// itself for MSFS, whose checksum is computed from BGL files instead. Unlike
        /// GetSimBasePath, it has no guard for null Settings.
        /// </summary>
        private string GetSceneryFilePath(SimType type)
        {
            switch (type)
            {
                case SimType.Prepar3D:
                    return _appStateManager.Settings.Prepar3dPath + "/runways.csv";
                case SimType.FSX:
                    return _appStateManager.Settings.FsxPath + "/runways.csv";
                case SimType.FS9:
                    return _appStateManager.Settings.Fs9Path + "/runways.csv";
                case SimType.XPlane:
                    return _appStateManager.Settings.XPlanePath + "/Custom Scenery/scenery_packs.ini";
                case SimType.FlightSimulator:
                    return MsFsInstallPath;
                case SimType.None:
                    throw new ArgumentException("No simulator selected");
                default:
                    throw new ArgumentException("Unknown simulator");
            }
        }

        /// <summary>
        /// Stores the scenery file's last write time in the per-simulator settings field and the
        /// checksum under the per-simulator key, which IsSceneryModified later compares against.
        /// Nothing here writes the settings to disk; CreateAndGenerateDatabase saves them
        /// afterwards.
        /// </summary>
        public void SaveSceneryChecksum(SimType type)
        {
            lock (Lock)
            {
                // For None or an unknown type this throws ArgumentException before any setting is
                // changed.
                var file = GetSceneryFilePath(type);
                switch (type)
                {
                    case SimType.Prepar3D:
                        _appStateManager.Settings.P3DSceneryModifiedTime = File.GetLastWriteTime(file);
                        break;
                    case SimType.FSX:
                        _appStateManager.Settings.FsxSceneryModifiedTime = File.GetLastWriteTime(file);
                        break;
                    case SimType.FS9:
                        _appStateManager.Settings.Fs9SceneryModifiedTime = File.GetLastWriteTime(file);
                        break;
                    case SimType.XPlane:
                        _appStateManager.Settings.XPlaneSceneryModifiedTime = File.GetLastWriteTime(file);
                        break;
                    case SimType.FlightSimulator:
                        _appStateManager.Settings.FlightSimSceneryModifiedTime = File.GetLastWriteTime(file);
                        break;
                }
                _appStateManager.Settings.SetKvp(GetSceneryChecksumKey(type), GetChecksumForScenery(type));
            }
        }

        /// <summary>
        /// MSFS has no single scenery file to hash, so the checksum is taken over the BGL files the
        /// Community packages name, with their write times; "" when the folder cannot be found.
        /// </summary>
        private string GetChecksumForScenery(SimType type)
        {
            if (type == SimType.FlightSimulator)
            {
                try
                {
                    // The query is lazy, so walking the manifests and reading write times happens
                    // inside string.Join, within the try. Example: two BGLs give two path|ticks
                    // lines joined by a newline, and touching, adding, removing or renaming either
                    // one changes the hash.
                    var files = GetCommunitySceneryPaths().Select(p => $"{p}|{File.GetLastWriteTimeUtc(p).Ticks}");
                    var bytes = System.Text.Encoding.UTF8.GetBytes(string.Join("\n", files));
                    // Convert.ToHexString gives the 16-byte MD5 as 32 uppercase hex characters.
                    return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(bytes));
                }
                catch (IOException)
                {
                    // FileNotFoundException from MsFsInstallPath is an IOException, so an MSFS
                    // install that cannot be located yields "" rather than an exception.
                    return "";
                }
            }

            lock (Lock)
            {
                // Every other simulator uses the checksum of the single file named by
                // GetSceneryFilePath.
                return Files.GetChecksum(GetSceneryFilePath(type));
            }
        }

        /// <summary>
        /// Rebuilds the airport set for a simulator from its scenery and saves it. The collection
        /// is cleared, the loader chosen by type fills it, and then the checksum, settings and
        /// LiteDB file are written in that order. If the loader throws, for example
        /// SceneryFileMissing from LoadFromMakeRwys, nothing is saved and SimType keeps its earlier
        /// value.
        /// </summary>
        public void CreateAndGenerateDatabase(SimType type)
        {
            Clear();
            lock (Lock)
            {
                switch (type)
                {
                    case SimType.Prepar3D:
                        LoadFromMakeRwys(_appStateManager.Settings.Prepar3dPath);
                        break;
                    case SimType.FSX:
                        LoadFromMakeRwys(_appStateManager.Settings.FsxPath);
                        break;
                    case SimType.FS9:
                        LoadFromMakeRwys(_appStateManager.Settings.Fs9Path);
                        break;
                    case SimType.XPlane:
                        LoadXPlane(_appStateManager.Settings.XPlanePath);
                        break;
                    case SimType.FlightSimulator:
                        // MSFS passes its scan mode from settings rather than a folder path; its
                        // folders come from the static MSFS path properties.
                        LoadFlightSimulator(_appStateManager.Settings.MsFsScanMode);
                        break;
                    case SimType.None:
                        throw new ArgumentException("None type simulator invalid");
                    default:
                        throw new ArgumentException("Unknown simulator");
                }

                // Set only after the loader succeeds. Save below derives the LiteDB file name from
                // it, so it must be assigned before Save runs.
                SimType = type;
            }

            SaveSceneryChecksum(type);
            // Settings are saved after SaveSceneryChecksum so the new checksum and write time
            // reach disk; a null app service skips this step.
            _appService?.SaveSettings(_appStateManager.Settings);
            Save();
        }

        /// <summary>
        /// Replaces the Airports object with the one the reader returns instead of filling the
        /// cleared collection. Earlier references to Airports therefore keep the old, emptied
        /// object.
        /// </summary>
        public void LoadXPlane(string basePath)
        {
            var reader = new AcarsLib.AirportDatabase.XPlaneDbReader();
            Airports = reader.ReadScenery(basePath);
        }

        /// <summary>
        /// Only X-Plane is checked, by looking for the 64-bit Windows plugin file under the
        /// simulator folder; every other type, None included, reports true. If settings are
        /// missing, GetSimBasePath returns "" and the X-Plane path becomes relative to the working
        /// directory.
        /// </summary>
        public bool AreExtensionsInstalled(SimType type)
        {
            switch (type)
            {
                case SimType.FSX:
                case SimType.FS9:
                    return true;

                case SimType.XPlane:
                    var xplDll = Path.Combine(GetSimBasePath(type), @"resources/plugins/acarsconnect/64/win.xpl");
                    return File.Exists(xplDll);

                case SimType.Prepar3D:
                    return true;

                case SimType.None:
                default:
                    return true;
            }
        }

        /// <summary>
        /// Does nothing until settings hold a simulator path. The path is passed along, but the
        /// overload below chooses the file only from the simulator type.
        /// </summary>
        public void Load()
        {
            if (_appStateManager.Settings?.SimulatorPath != null)
            {
                Load(_appStateManager.Settings.SimulatorPath, _appStateManager.Settings.SimType);
            }
        }

        /// <summary>
        /// Fills Airports from the LiteDB file for the type, skipping ICAOs listed in the airport
        /// exclusions. On a LiteException the error is logged and reported, and the method returns
        /// with the collection as the failure left it.
        /// </summary>
        public void Load(string folder, SimType type)
        {
            SimType = type;
            var watch = new Stopwatch();
            Clear();
            lock (Lock)
            {
                watch.Start();
                Airports ??= new FsAirportCollection();
                var dbName = GetDbName(type);
                Log.Info($"Loading DB for {type}");
                var exclusions = ConfigMap.AirportExclusions.Instance;
                try
                {
                    using (var db = new LiteDatabase(dbName))
                    {
                        var col = db.GetCollection<FsAirport>("airports");
                        var excludeCount = 0;
                        // Where is lazy, so excludeCount is only incremented while AddRange
                        // enumerates the query; the log line after AddRange therefore sees the
                        // final count.
                        var airports = col.FindAll().Where(apt =>
                        {
                            if (exclusions.IsAirportExcluded(apt.ICAO))
                            {
                                excludeCount++;
                                return false;
                            }

                            return true;
                        });
                        Airports.AddRange(airports);
                        Log.Info($"Loaded {Airports.Count} airports, excluded {excludeCount}");
                    }
                }
                catch (LiteException e)
                {
                    Log.Error("Error loading airports database, " + e.Message);
                    AppCenterUtil.TrackError("AirportDatabaseLoadError", e.Message);
                    watch.Stop();
                    watch.Reset();
                    return;
                }

                watch.Stop();
                Log.Info(
                    $"Found {Airports.Count} airports from db in {watch.Elapsed.Minutes}m {watch.Elapsed.Seconds}s");
                watch.Reset();
            }
        }

        /// <summary>
        /// A null from the indexer means no such airport, and the call does nothing.
        /// </summary>
        public void LoadForAirport(string icao)
        {
            var airport = Airports[icao];
            if (airport == null)
            {
                return;
            }

            LoadForAirport(airport);
        }

        public void LoadForAirport(FsAirport airport)
        {
            lock (Lock)
            {
                // Opens the LiteDB file for the current SimType, so Load or
                // CreateAndGenerateDatabase must have set it first. The airport's Runways and
                // Gates are replaced, not merged, with the rows whose ICAO matches, using the ICAO
                // indexes that Save creates.
                using var db = new LiteDatabase(GetDbName(SimType));
                var runwaysCol = db.GetCollection<FsRunway>("runways");
                var gatesCol = db.GetCollection<FsGate>("gates");

                airport.Runways = new FsRunwayCollection();
                var rQuery = LiteDB.Query.EQ("ICAO", airport.ICAO);
                foreach (var runway in runwaysCol.Find(rQuery))
                {
                    airport.Runways.Add(runway);
                }

                airport.Gates = new FsGatesCollection();
                var gQuery = LiteDB.Query.EQ("ICAO", airport.ICAO);
                foreach (var gate in gatesCol.Find(gQuery))
                {
                    airport.Gates.Add(gate);
                }
            }
        }

        /// <summary>
        /// Rebuilds the LiteDB file from scratch with three collections, each with a non-unique
        /// ICAO index: airports, then every airport's runways and gates. Inserts go in batches of
        /// 5000 documents. Every airport must have non-null Runways and Gates here, because their
        /// Count is read.
        /// </summary>
        private void Save()
        {
            var watch = new Stopwatch();
            Log.Info("Saving airport database");
            lock (Lock)
            {
                watch.Start();
                var dbName = GetDbName(SimType);
                var connString = $"{dbName}";
                Log.Debug("Connection string: " + connString);
                if (File.Exists(dbName))
                {
                    using (var db = new LiteDatabase(connString))
                    {
                        db.Checkpoint();
                    }

                    File.Delete(dbName);
                }

                using (var db = new LiteDatabase(connString))
                {
                    var col = db.GetCollection<FsAirport>("airports");
                    var runwaysCol = db.GetCollection<FsRunway>("runways");
                    var gatesCol = db.GetCollection<FsGate>("gates");
                    col.EnsureIndex("ICAO", false);
                    runwaysCol.EnsureIndex("ICAO", false);
                    gatesCol.EnsureIndex("ICAO", false);

                    col.InsertBulk(Airports, 5000);
                    foreach (var a in Airports)
                    {
                        if (a.Runways.Count > 0)
                        {
                            runwaysCol.InsertBulk(a.Runways, 5000);
                        }

                        if (a.Gates.Count > 0)
                        {
                            gatesCol.InsertBulk(a.Gates, 5000);
                        }
                    }
                }

                watch.Stop();
                Log.Info($"Saving airport data time {watch.ElapsedMilliseconds}ms");
            }
        }

        /// <summary>
        /// These overloads pass heading 0 and isPlayerOnGround false to the main overload.
        /// </summary>
        public void SetReferenceLocation(FsAirport airport)
        {
            SetReferenceLocation(airport.Location, 0, airport.MagVar, false);
        }

        /// <summary>
        /// Does nothing when the indexer yields null for the ICAO.
        /// </summary>
        public void SetReferenceLocation(string icao)
        {
            var airport = Airports[icao];
            if (airport == null)
            {
                return;
            }

            SetReferenceLocation(airport.Location, 0, airport.MagVar, false);
        }

        public void SetReferenceLocation(FsLatitude newLatitude, FsLongitude newLongitude, double magVar)
        {
            SetReferenceLocation(new FsLatLonPoint(newLatitude, newLongitude), 0, magVar, false);
        }

        public double DistanceToPolygonEdge(FsLatLonPoint point, FsLatLonQuadrilateral polygon)
        {
            return 0;
        }

        /// <summary>
        /// Writes each airport's DistanceKilometres in parallel, then orders by it. Returns null,
        /// not an empty sequence, when no airports are loaded. OrderBy and Take are deferred, so
        /// the sort runs when the caller enumerates, reading the distances as they are at that
        /// moment. The logged time excludes the sort, and the logged count is the requested count
        /// rather than the number returned.
        /// </summary>
        public IEnumerable<FsAirport> FindClosestAirports(FsLatLonPoint location, int count = 5)
        {
            Log.Info($"Checking {Airports.Count} for closest location to {location.Latitude},{location.Longitude}");

            if (Airports.Count == 0)
            {
                return null;
            }

            var watch = new System.Diagnostics.Stopwatch();
            watch.Start();
            Parallel.ForEach(Airports, ap =>
                {
                    if (ap == null) return;
                    // Metres divided by 1000; for example, 12,500 m gives 12.5 km.
                    ap.DistanceKilometres = location.DistanceFromInMetres(ap.Location) / 1000;
                }
            );

            var closestAirports = Airports.OrderBy(a => a.DistanceKilometres).Take(count);
            watch.Stop();
            Log.Info($"Found {count} closest airports in {watch.ElapsedMilliseconds}ms");

            return closestAirports;
        }

        /// <summary>
        /// The null-conditional covers the null returned for an empty collection; FirstOrDefault
        /// then triggers the deferred sort.
        /// </summary>
        public FsAirport FindClosestAirport(FsLatLonPoint location)
        {
            return FindClosestAirports(location, 1)?.FirstOrDefault();
        }

        /// <summary>
        /// Calls UpdateLocations with heading 0, magVar 0 and the on-ground flag set, then reads
        /// the DistanceNauticalMiles it leaves on the airport. Only strictly under 20 nm counts as
        /// at the airport, so exactly 20 returns false. The shared airport object keeps the values
        /// this call writes.
        /// </summary>
        public bool IsAtAirport(string icao, FsLatLonPoint location)
        {
            if (Airports.Count == 0)
            {
                return false;
            }

            var airport = Airports[icao];
            if (airport == null)
            {
                return false;
            }

            airport.UpdateLocations(location, 0, 0, true);
            if (airport.DistanceNauticalMiles < 20)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Refreshes distance and bearings for every airport in parallel, with each iteration
        /// writing only its own airport. The heavier UpdateLocations is called only for airports
        /// within 3.2 km.
        /// </summary>
        public void SetReferenceLocation(FsLatLonPoint location, double headingTrue, double magVar,
            bool isPlayerOnGround = true)
        {
            const double radiusKm = 3.2;
            Parallel.ForEach(Airports, ap =>
                {
                    if (ap == null) return;
                    ap.DistanceKilometres = location.DistanceFromInMetres(ap.Location) / 1000;
                    ap.BearingToTrue = location.BearingTo(ap.Location);
                    // Magnetic bearing is true bearing minus variation, with no wrap into 0–360;
                    // for example, a true bearing of 5 with magVar 10 gives -5.
                    ap.BearingToMagnetic = ap.BearingToTrue - magVar;
                    // Airports beyond 3.2 km get the new distance and bearings but keep whatever
                    // UpdateLocations values an earlier call left.
                    if (ap.DistanceKilometres > radiusKm)
                    {
                        return;
                    }

                    ap.UpdateLocations(location, headingTrue, magVar, isPlayerOnGround);
                }
            );
        }

        /// <summary>
        /// Searches the configured install folders in order, with duplicates removed, for the first
        /// existing folder that holds the config file, and caches it statically. Throws
        /// FileNotFoundException when none qualifies. A failure is not cached, so the next access
        /// searches again.
        /// </summary>
        public static AbsolutePath MsFsInstallPath
        {
            get
            {
                if (!string.IsNullOrEmpty(_msfsInstallPath))
                {
                    return _msfsInstallPath;
                }

                var folders = Configuration.Values.Sim.MsFs.InstallPaths.Distinct().ToArray();
                foreach (var folder in folders)
                {
                    var path = new AbsolutePath(folder);
                    // The two tokens in configured paths are handed to Replace with the local and
                    // roaming application data folders.
                    path.Replace("{LocalAppData}", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                    path.Replace("{RemoteAppData}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                    Log.Info($"Checking {path} for MSFS config");
                    if (!path.Exists)
                    {
                        Log.Warn($"Directory ${path} doesn't exist, skipping");
                        continue;
                    }
                    // Check that the UserOpt.cfg file exists in this directory
                    AbsolutePath optionsFile = path / Configuration.Values.Sim.MsFs.ConfigFileName;
                    if (!optionsFile.Exists)
                    {
                        Log.Warn($"File ${optionsFile} doesn't exist, skipping");
                        continue;
                    }
                    // We found the UserOpt.cfg file, so return the directory name
                    _msfsInstallPath = path;
                    return path;
                }

                // If we get here, it means the UserOpt.cfg file was not found in any of the directories
                throw new FileNotFoundException("MSFS Config path not found");
            }
            // Lets a caller set the install path directly; the getter then returns it without
            // searching.
            set => _msfsInstallPath = value;
        }

        public static AbsolutePath MsFsContentRoot
        {
            get
            {
                if (!string.IsNullOrEmpty(_msFsContentRoot))
                {
                    return _msFsContentRoot;
                }
                // The packages path is read from the InstalledPackagesPath line of the config
                // file. Its quotes are stripped, and the result is cached. The file is opened for
                // reading only, so the simulator may hold it open.
                var genericConfigFile = MsFsInstallPath / Configuration.Values.Sim.MsFs.ConfigFileName;
                Log.Info($"Found UserOpt file in {genericConfigFile}");
                using (var f = File.Open(genericConfigFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var streamReader = new StreamReader(f))
                {
                    if (streamReader == null)
                    {
                        throw new IOException("Could not read UserOpt.cfg");
                    }

                    string line = null;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        if (line.StartsWith("InstalledPackagesPath"))
                        {
                            // Removes the key with its following space and every double quote, so
                            // InstalledPackagesPath "D:\MSFS Packages" becomes D:\MSFS Packages.
                            // Only the first matching line is used.
                            AbsolutePath path = line.Replace("InstalledPackagesPath ", "").Replace("\"", "");
                            Log.Info($"Found packages path in: {path}");
                            _msFsContentRoot = path;
                            return path;
                        }
                    }
                }

                // Reached when no line has the key. Nothing is cached, so the next access reads
                // the file again.
                throw new IOException("Could not find InstalledPackagesPath in UserOpt.cfg");
            }
            set => _msFsContentRoot = value;
        }

        /// <summary>
        /// Picks the first configured content sub-folder that exists under the package root and
        /// caches it. When none exists, the root itself is returned without caching, so the search
        /// runs on every access.
        /// </summary>
        private static AbsolutePath MsFsContentPath
        {
            get
            {
                if (!string.IsNullOrEmpty(_msfsContentPath))
                {
                    return _msfsContentPath;
                }
                var root = MsFsContentRoot;
                foreach (var contentPath in Configuration.Values.Sim.MsFs.ContentBasePaths)
                {
                    var path = root / contentPath;
                    if (path.Exists)
                    {
                        _msfsContentPath = path;
                        return path;
                    }
                }

                return root;
            }
            set => _msfsContentPath = value;
        }

        /// <summary>
        /// The fs-base folder under the content path; during a BGL scan its localized strings
        /// supply the TT: airport names.
        /// </summary>
        private static AbsolutePath FsBaseFolder => MsFsContentPath / "fs-base";

        /// <summary>
        /// Both derive from MsFsContentRoot, so they throw the same exceptions when the config file
        /// or its package path cannot be found.
        /// </summary>
        public static AbsolutePath CommunityFolderPath => MsFsContentRoot / "Community";
        public static AbsolutePath LVarModulePath => CommunityFolderPath / "fsuipc-lvar-module";

        /// <summary>
        /// Lazy iterator. The generic airports folder is yielded first without an existence check,
        /// then each other directory of the content path that is not excluded. The generic folder
        /// is skipped in the loop so it is not read twice. Order matters, because ReadMsFsBglFile
        /// keeps the first airport it meets for an ICAO from a path containing fs-base-.
        /// </summary>
        private static IEnumerable<AbsolutePath> GetFsOfficialSceneryFolders()
        {
            var fsRootFolder = MsFsContentPath;
            yield return fsRootFolder / "fs-base-genericairports";

            //This gets all the other official folders
            foreach (var dir in Files.GetAllDirectoriesInPath(fsRootFolder))
            {
                if (dir.Name == "fs-base-genericairports")
                {
                    continue;
                }

                if (Files.IsExcluded(dir.Name, Configuration.Values.Sim.MsFs.ExcludePaths))
                {
                    Log.Trace("Excluding directory: " + dir.Name);
                    continue;
                }

                var path = fsRootFolder / dir.Name;
                if (Directory.Exists(path))
                {
                    yield return path;
                }
            }
        }

        /// <summary>
        /// Flattens the manifest BGL paths of every official folder; the count is logged only once
        /// the caller has enumerated the whole sequence.
        /// </summary>
        private static IEnumerable<string> GetOfficialSceneryPaths()
        {
            var count = 0;

            foreach (var basePath in GetFsOfficialSceneryFolders())
            {
                foreach (var path in ReadSceneryDirectory(basePath))
                {
                    yield return path;
                    count++;
                }
            }

            Log.Info($"Read {count} official manifest files");
        }

        /// <summary>
        /// Returns the BGL paths named by each non-excluded Community package that has a
        /// layout.json; packages without one are skipped. Both the BGL scan and the MSFS checksum
        /// use it, so they see the same file list. As an iterator, it only throws from
        /// CommunityFolderPath once enumeration begins.
        /// </summary>
        public static IEnumerable<string> GetCommunitySceneryPaths()
        {
            var communityFolderPath = CommunityFolderPath;

            Log.Info($"Community Dir: {communityFolderPath}");
            var count = 0;

            foreach (var dir in Files.GetAllDirectoriesInPath(communityFolderPath))
            {
                if (Files.IsExcluded(dir.Name, Configuration.Values.Sim.MsFs.ExcludePaths))
                {
                    Log.Trace("Excluding community directory: " + dir.Name);
                    continue;
                }

                var manifestPath = Path.Combine(communityFolderPath, dir.Name);
                if (!File.Exists(Path.Combine(manifestPath, "layout.json")))
                {
                    continue;
                }

                foreach (var scnPath in ReadSceneryDirectory(manifestPath))
                {
                    yield return scnPath;
                    count++;
                }
            }

            Log.Info($"Read {count} community manifest files");
        }

        /// <summary>
        /// MakeRwys mode reads exported CSV/XML files placed in the Community folder; any other
        /// mode scans the BGL files directly.
        /// </summary>
        public void LoadFlightSimulator(MsFsScanMode scanMode)
        {
            if (scanMode == MsFsScanMode.MakeRwys)
            {
                LoadFlightSimulatorMakeRwys();
            }
            else
            {
                LoadFlightSimulatorScanBgls();
            }
        }

        /// <summary>
        /// The exports must sit directly in CommunityFolderPath; LoadFromMakeRwys throws
        /// SceneryFileMissing when any of the three required files is absent.
        /// </summary>
        protected void LoadFlightSimulatorMakeRwys()
        {
            var communityFolderPath = CommunityFolderPath;
            LoadFromMakeRwys(communityFolderPath);

            Log.Info($"Added {Airports.Count} airports");
        }

        /// <summary>
        /// Reads official scenery first and Community scenery second. ReadMsFsBglFile lets a
        /// Community airport replace any earlier entry with the same ICAO, so this order gives
        /// Community scenery the final say. The localized strings are built before the reads so TT:
        /// names can be translated.
        /// </summary>
        protected void LoadFlightSimulatorScanBgls()
        {
            var fsBasePath = FsBaseFolder;

            if (string.IsNullOrEmpty(fsBasePath))
            {
                Log.Error("Could not find MSFS base folder");
                return;
            }

            _localizedStrings = new LocalizedStrings(fsBasePath);

            foreach (var sceneryFilePath in GetOfficialSceneryPaths())
            {
                // Manifest entries can name files that are not on disk; those are skipped here.
                if (!string.IsNullOrEmpty(sceneryFilePath) && File.Exists(sceneryFilePath))
                {
                    ReadMsFsBglFile(sceneryFilePath);
                }
            }

            foreach (var sceneryFilePath in GetCommunitySceneryPaths())
            {
                if (!string.IsNullOrEmpty(sceneryFilePath) && File.Exists(sceneryFilePath))
                {
                    ReadMsFsBglFile(sceneryFilePath, inCommunityFolder: true);
                }
            }

            Log.Info($"Added {Airports.Count} airports");
        }

        /// <summary>
        /// Reads a package's layout.json and yields the full paths of the BGL files in its content
        /// list. Example: an entry {"path": "scenery/a.bgl"} in folder P yields P/scenery/a.bgl.
        /// Missing or unreadable JSON, a missing content key or an empty list yield nothing.
        /// </summary>
        public static IEnumerable<string> ReadSceneryDirectory(string directoryPath)
        {
            var jsonPath = Path.Combine(directoryPath, "layout.json");

            if (!File.Exists(jsonPath))
            {
                yield break;
            }

            string[] pathsInLayoutFile;
            // The paths are collected into an array before anything is yielded, because C# does
            // not allow yield return inside a try block that has a catch clause.
            try
            {
                using (StreamReader streamReader = File.OpenText(jsonPath))
                using (JsonTextReader jTextReader = new JsonTextReader(streamReader))
                {
                    JObject layout = (JObject)JToken.ReadFrom(jTextReader);
                    if (!layout.ContainsKey("content"))
                    {
                        yield break;
                    }

                    // A null content value falls back to an empty JObject, which yields nothing,
                    // and entries without a path property are dropped.
                    pathsInLayoutFile = ((IEnumerable<JToken>)layout["content"] ?? new JObject())
                        .Select((JToken m) => (string)m.SelectToken("path"))
                        .Where((string n) => n != null).ToArray();
                }
            }
            catch (JsonReaderException e)
            {
                Log.Error("Error reading scenery directory: " + e.Message);
                yield break;
            }
            catch (Exception e)
            {
                Log.Error("Error reading scenery directory: " + e.Message);
                yield break;
            }

            if (!pathsInLayoutFile.Any())
            {
                yield break;
            }

            foreach (var path in pathsInLayoutFile)
            {
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }

                // Both tests compare in lower case, so .FSARCHIVE and .BGL match too. The bgl test
                // only checks the last three characters, with no dot required.
                if (path.ToLower().EndsWith(".fsarchive"))
                {
                    Log.Warn("Encrypted scenery found, skipping: " + directoryPath);
                    continue;
                }

                if (path.ToLower().EndsWith("bgl") == false)
                {
                    continue;
                }

                // Exclusion is judged on the bare file name, not on the relative path.
                var dir = Path.GetFileName(path);

                if (string.IsNullOrEmpty(dir))
                {
                    continue;
                }

                if (Files.IsExcluded(dir, Configuration.Values.Sim.MsFs.ExcludeFiles))
                {
                    Log.Trace("Excluding file: " + dir);
                    continue;
                }

                var filePath = Path.Combine(directoryPath, path);
                yield return filePath;
            }
        }

        /// <summary>
        /// Turns one BGL runway record into its two directions, each with its own start, threshold
        /// and bounding quadrilateral. Records shorter than the configured minimum return an empty
        /// list. A direction whose RunwayID the airport already has is left out, which prevents
        /// duplicates when the caller invokes this once per matching start record.
        /// </summary>
        private static FsRunwayCollection MsFsGetRunways(FsAirport airport, SubRecordAirportRunway bglRwy)
        {
            FsRunwayCollection returnRunwayList = new FsRunwayCollection();

            if (bglRwy == null)
            {
                return returnRunwayList;
            }
            
            if (bglRwy.Length < Configuration.Values.Sim.MsFs.MinimumRunwaySize)
            {
                return returnRunwayList;
            }

            var point = new FsLatLonPoint(bglRwy.Latitude, bglRwy.Longitude);
            // Metres to feet; for example, a record 45 m wide and 3000 m long gives about 147.6 ft
            // by 9842.5 ft.
            var wFeet = bglRwy.Width * 3.2808399;
            var lFeet = bglRwy.Length * 3.2808399;
            
            double oppHeading;

            // Reciprocal heading: 270 gives 90 and 90 gives 270, while exactly 180 gives 360, not
            // 0.
            if (bglRwy.Heading > 180)
            {
                oppHeading = bglRwy.Heading - 180;
            }
            else
            {
                oppHeading = bglRwy.Heading + 180;
            }

            var primaryId = new FsRunwayID()
            {
                Number = (byte)bglRwy.PrimaryNumber, Designator = bglRwy.PrimaryDesignator
            };

            // Each end lies half the length in metres from the record's point. runwayStart1 lies
            // opposite the heading and is the primary start; threshold1 lies along the heading and
            // is the secondary start.
            var runwayStart1 =
                point.OffsetByMetres(oppHeading, bglRwy.Length / 2);

            var threshold1 = point.OffsetByMetres(bglRwy.Heading, bglRwy.Length / 2);

            // The quadrilateral gets the unscaled feet, while LengthFeet and WidthFeet below are
            // multiplied by the configured scenery factors.
            var polygon1 =
                FsLatLonQuadrilateral.ForRunway(runwayStart1, bglRwy.Heading, wFeet, lFeet);

            var runwayPrimary = new FsRunway()
            {
                RunwayID = primaryId,
                ICAO = airport.ICAO,
                MagVar = airport.MagVar,
                HeadingMagnetic = bglRwy.Heading,
                Bounds = polygon1,
                StartLocation = runwayStart1,
                LengthFeet = lFeet * Configuration.Values.Scenery.RunwayLengthMultiplier,
                WidthFeet = wFeet * Configuration.Values.Scenery.RunwayWidthMultiplier
            };

            // The displaced threshold sits that many metres from the start along the heading, and
            // its offset is stored in feet rounded to two places; for example, 300 m gives 984.25
            // ft. Without a threshold record, the threshold is the start itself.
            if (bglRwy.PrimaryThreshold != null)
            {
                runwayPrimary.ThresholdLocation =
                    runwayStart1.OffsetByMetres(bglRwy.Heading, bglRwy.PrimaryThreshold.Length);
                runwayPrimary.ThresholdOffsetFeet = Math.Round(bglRwy.PrimaryThreshold.Length * 3.28084, 2);
            }
            else
            {
                runwayPrimary.ThresholdLocation = runwayStart1;
                runwayPrimary.ThresholdOffsetFeet = 0;
            }

            var secondaryId = new FsRunwayID
            {
                Number = (byte)bglRwy.SecondaryNumber,
                Designator = bglRwy.SecondaryDesignator
            };

            var polygon2 =
                FsLatLonQuadrilateral.ForRunway(threshold1, oppHeading, wFeet, lFeet);

            var runwaySecondary = new FsRunway
            {
                RunwayID = secondaryId,
                ICAO = airport.ICAO,
                HeadingMagnetic = oppHeading,
                MagVar = airport.MagVar,
                Bounds = polygon2,
                StartLocation = threshold1,
                LengthFeet = lFeet * Configuration.Values.Scenery.RunwayLengthMultiplier,
                WidthFeet = wFeet * Configuration.Values.Scenery.RunwayWidthMultiplier
            };

            if (bglRwy.SecondaryThreshold != null)
            {
                runwaySecondary.ThresholdLocation =
                    threshold1.OffsetByMetres(oppHeading, bglRwy.SecondaryThreshold.Length);
                runwaySecondary.ThresholdOffsetFeet =
                    Math.Round(bglRwy.SecondaryThreshold.Length * 3.28084, 2);
            }
            else
            {
                runwaySecondary.ThresholdLocation = threshold1;
                runwaySecondary.ThresholdOffsetFeet = 0;
            }

            // Equality is by RunwayID, so a direction already added from an earlier record or
            // start match is not added again.
            if (!airport.Runways.Exists(rwy => rwy.RunwayID.Equals(runwayPrimary.RunwayID)))
            {
                returnRunwayList.Add(runwayPrimary);
            }

            if (!airport.Runways.Exists(rwy => rwy.RunwayID.Equals(runwaySecondary.RunwayID)))
            {
                returnRunwayList.Add(runwaySecondary);
            }

            return returnRunwayList;
        }

        /// <summary>
        /// Any parking type not listed (RAMP_GA, or a raw value with no name) is kept as it is.
        /// </summary>
        public static FsGateType MapGateType(FsGateType type)
        {
            return type switch
            {
                FsGateType.NONE => FsGateType.NONE,
                FsGateType.RAMP_GA_SMALL => FsGateType.RAMP_GA_SMALL,
                FsGateType.RAMP_GA_MEDIUM => FsGateType.RAMP_GA_MEDIUM,
                FsGateType.RAMP_GA_LARGE => FsGateType.RAMP_GA_LARGE,
                FsGateType.RAMP_CARGO => FsGateType.RAMP_CARGO,
                FsGateType.RAMP_MIL_CARGO => FsGateType.RAMP_MIL_CARGO,
                FsGateType.RAMP_MIL_COMBAT => FsGateType.RAMP_MIL_COMBAT,
                FsGateType.GATE_SMALL => FsGateType.GATE_SMALL,
                FsGateType.GATE_MEDIUM => FsGateType.GATE_MEDIUM,
                FsGateType.GATE_LARGE => FsGateType.GATE_LARGE,
                FsGateType.DOCK_GA => FsGateType.DOCK_GA,
                FsGateType.FUEL => FsGateType.FUEL,
                FsGateType.VEHICLES => FsGateType.VEHICLES,
                FsGateType.COUNTER => FsGateType.COUNTER,
                FsGateType.HANGAR => FsGateType.HANGAR,
                FsGateType.WATER => FsGateType.WATER,
                _ => type
            };
        }
        
        /// <summary>
        /// Makes one FsGate per child of the parking record, with an ID built from the parking
        /// name's description and its number, and a circular bound of the parking radius. Each
        /// child is cast to AirportTaxiWayParking, so a child of another type throws, and
        /// ReadMsFsBglFile's catch then ends the scan of that file.
        /// </summary>
        private static FsGatesCollection MsFsGetGates(FsAirport airport, SubRecordAirportTaxiwayParking bglGates)
        {
            FsGatesCollection returnGates = new FsGatesCollection();

            if (bglGates == null || bglGates.ChildNodes.Count == 0)
            {
                return returnGates;
            }

            foreach (var ch in bglGates.ChildNodes)
            {
                var bglGate = (AirportTaxiWayParking)ch;
                var fsGate = new FsGate()
                {
                    ICAO = airport.ICAO,
                    ID = $"{bglGate.ParkingName.Description()} {bglGate.Number}",
                    Location = new FsLatLonPoint(bglGate.Latitude, bglGate.Longitude),
                    RadiusMetres = bglGate.Radius, Type = MapGateType(bglGate.ParkingType)
                };

                fsGate.Bounds = new FsLatLonCircle(fsGate.Location, fsGate.RadiusMetres);
                returnGates.Add(fsGate);
            }

            return returnGates;
        }
        
        /// <summary>
        /// Adds the airports in one BGL file to the collection. For each airport record it gathers
        /// the name, runway, runway start, parking and delete sub-records. It builds runways only
        /// for runway records that match a start by name, then merges the result with any airport
        /// already held under that ICAO. Any exception during the walk is reported to Sentry and
        /// ends this file, keeping the airports already added from it.
        /// </summary>
        public void ReadMsFsBglFile(string bglFile, bool inCommunityFolder = false)
        {
            if (string.IsNullOrEmpty(bglFile) || !File.Exists(bglFile))
            {
                return;
            }

            BglReader bgl;

            try
            {
                // The reader reads the whole file when made; disposing it releases the file.
                bgl = new BglReader(bglFile);
                bgl.Dispose();
            }
            catch (UnauthorizedAccessException e)
            {
                Log.Warn($"Error reading {bglFile}: {e.Message}");
                return;
            }
            catch (IOException e)
            {
                Log.Warn($"Error reading {bglFile}: {e.Message}");
                return;
            }
            catch (Exception e)
            {
                Log.Warn($"Error reading {bglFile}: {e.Message}");
                return;
            }

            if (bgl.Sections == null || bgl.Sections.Count == 0)
            {
                return;
            }

            try
            {
                foreach (var sec in bgl.Sections)
                {
                    if (sec?.ChildNodes == null || sec.ChildNodes.Count == 0)
                    {
                        continue;
                    }

                    foreach (var file in sec.ChildNodes)
                    {
                        if (file?.ChildNodes == null || file.ChildNodes.Count == 0)
                        {
                            continue;
                        }

                        foreach (var apt in file.ChildNodes)
                        {
                            // An exact type comparison, so subclasses of AirportRecord are
                            // skipped.
                            if (apt == null || apt.GetType() != typeof(AirportRecord))
                            {
                                continue;
                            }

                            var record = (AirportRecord)apt;
                            if (record == null || string.IsNullOrEmpty(record.Icao))
                            {
                                continue;
                            }

                            var runways = new List<SubRecordAirportRunway>();
                            var runwayStarts = new List<SubRecordAirportStart>();
                            var addonAirport = false;
                            var fsAirport = new FsAirport()
                            {
                                ICAO = record.Icao,
                                Location = new FsLatLonPoint(record.Latitude, record.Longitude),
                                AltitudeFeet = record.Altitude * 3.2808399,
                                Runways = new FsRunwayCollection(),
                                Gates = new FsGatesCollection(),
                                SceneryFilePath = bglFile
                            };

                            if (AddonAirports.ContainsKey(record.Icao))
                            {
                                Log.Debug($"Addon airport for {record.Icao} already found, skipping");
                                continue;
                            }

                            // An airport record with no sub-records is dropped entirely, so an
                            // airport needs at least one child to appear.
                            if (apt.ChildNodes == null || apt.ChildNodes.Count == 0)
                            {
                                continue;
                            }

                            foreach (var child in apt.ChildNodes)
                            {
                                if (child == null)
                                {
                                    continue;
                                }

                                var childType = child.GetType();
                                if (childType == typeof(SubRecordAirportName))
                                {
                                    var nameRecord = (SubRecordAirportName)child;
                                    fsAirport.Name = nameRecord.Name;
                                }
                                else if (childType == typeof(SubRecordAirportRunway))
                                {
                                    runways.Add((SubRecordAirportRunway)child);
                                }
                                else if (childType == typeof(SubRecordAirportStart))
                                {
                                    runwayStarts.Add((SubRecordAirportStart)child);
                                }
                                else if (childType == typeof(SubRecordAirportTaxiwayParking))
                                {
                                    //gates
                                    var gates = MsFsGetGates(fsAirport, (SubRecordAirportTaxiwayParking)child);
                                    if (gates != null && gates.Count != 0)
                                    {
                                        fsAirport.Gates.AddRange(gates);
                                    }
                                } else if (childType == typeof(SubRecordAirportDelete))
                                {
                                    // A delete sub-record marks the airport as an add-on, which
                                    // later lets it replace an official entry with the same ICAO.
                                    fsAirport.IsAddonAirport = true;
                                }
                            }

                            // Example: the name TT:SOMEKEY is looked up as SOMEKEY in the fs-base
                            // localized strings. Names without the prefix, or any name when no
                            // strings were loaded, stay as read.
                            if (fsAirport.Name?.StartsWith("TT:", StringComparison.InvariantCulture) == true && _localizedStrings != null)
                            {
                                var airportStringName = fsAirport.Name.Replace("TT:", "");
                                fsAirport.Name = _localizedStrings.GetStringValue(airportStringName);
                            }

                            foreach (var bglRwy in runways)
                            {
                                if (bglRwy == null)
                                {
                                    continue;
                                }

                                // A runway is built once for each start whose DisplayLabel equals
                                // its primary or secondary name. A runway with starts at both ends
                                // calls MsFsGetRunways twice, and the second call adds nothing; a
                                // runway with no matching start adds no runways.
                                foreach (var rs in runwayStarts)
                                {
                                    if (rs == null)
                                    {
                                        continue;
                                    }

                                    if (bglRwy.PrimaryName != rs.DisplayLabel &&
                                        bglRwy.SecondaryName != rs.DisplayLabel)
                                    {
                                        continue;
                                    }

                                    var runwaysForAirport = MsFsGetRunways(fsAirport, bglRwy);
                                    if (runwaysForAirport != null && runwaysForAirport.Count != 0)
                                    {
                                        fsAirport.Runways.AddRange(runwaysForAirport);
                                    }
                                }
                            }

                            // Merge rules for an ICAO already held: a Community file always
                            // replaces the held airport. An official file whose path contains
                            // fs-base-, or is empty, is dropped, so the first such airport stays.
                            // Any other official file replaces the held airport only when it
                            // carries a delete record; otherwise Add is called without removing
                            // the held one.
                            var existing = Airports[fsAirport.ICAO];
                            if (existing != null)
                            {
                                if (inCommunityFolder)
                                {
                                    Airports.Remove(existing);
                                }
                                else
                                {
                                    // We found a custom airport already in list (overwriting default airport)
                                    if (string.IsNullOrEmpty(fsAirport.SceneryFilePath) || fsAirport.SceneryFilePath.Contains("fs-base-"))
                                    {
                                        continue;
                                    }

                                    if (fsAirport.IsAddonAirport)
                                    {
                                        Airports.Remove(existing);
                                    }
                                }
                            }

                            Airports.Add(fsAirport);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The report carries the file path and stack trace; no exception leaves this
                // method.
                SentryMetrics.CaptureException(e, SentryLevel.Error, new Dictionary<string, object>() {{"file", bglFile},{"stacktrace", e.StackTrace}});
            }
        }
        
        /// <summary>
        /// Loads airports from the three MakeRwys exports in a folder. R5.csv gives per-runway
        /// values keyed by ICAO and runway, G5.csv gives gates grouped by ICAO, and Runways.xml is
        /// read line by line to build airports and runways. The R5 values and the gates are
        /// attached as each airport closes. Airports are added to the existing collection when
        /// their opening tag is read. A missing required file throws SceneryFileMissing before
        /// anything is read.
        /// </summary>
        public void LoadFromMakeRwys(string folder)
        {
            // A trailing separator (a backslash on Windows) is added so that the file names can be
            // concatenated directly onto the folder.
            if (!folder.EndsWith(Path.DirectorySeparatorChar))
            {
                folder += Path.DirectorySeparatorChar;
            }

            var runwaysFile = folder + "Runways.xml";
            var runwayLengthsFile = folder + "R5.csv";
            var gatesFile = folder + "G5.csv";
            var helipadsFile = folder + "Helipads.csv";

            if (!File.Exists(runwaysFile))
            {
                var msg = $"{runwaysFile} missing, re-run MakeRwys";
                if (SimType == SimType.FlightSimulator)
                {
                    // The MSFS hint points to the Community folder, which is where
                    // LoadFlightSimulatorMakeRwys looks for these files.
                    msg += ". Please place the files in the Community folder";
                }

                throw new SceneryFileMissing(msg);
            }

            if (!File.Exists(runwayLengthsFile))
            {
                var msg = $"{runwayLengthsFile} missing, re-run MakeRwys";
                if (SimType == SimType.FlightSimulator)
                {
                    msg += ". Please place the files in the Community folder";
                }

                throw new SceneryFileMissing(msg);
            }

            if (!File.Exists(gatesFile))
            {
                var msg = $"{gatesFile} missing, re-run MakeRwys";
                if (SimType == SimType.FlightSimulator)
                {
                    msg += ". Please place the files in the Community folder";
                }

                throw new SceneryFileMissing(msg);
            }

            var helipadsFileExists = File.Exists(helipadsFile);
            var watch = new Stopwatch();
            watch.Reset();
            watch.Start();
            var icaoLengths = new Dictionary<string, double>();
            using (var reader = new StreamReader(runwayLengthsFile))
            {
                while (!reader.EndOfStream)
                {
                    // Each line is parsed inside its own try, so a short or malformed line, or a
                    // duplicate key that Dictionary.Add rejects, is logged and skipped; the first
                    // value for a key is kept.
                    try
                    {
                        // Get an array of the RL Line
                        var line = reader.ReadLine()?.Split(new char[] {','});
                        if (line == null || line.Length == 0)
                        {
                            continue;
                        }

                        if (string.IsNullOrEmpty(line[0]))
                        {
                            continue;
                        }

                        // Concatenate ICAO+Runway
                        var key = line[0] + "_" + line[1].Substring(1, 3);
                        // Column 8, counting from zero, holds the stored value, which is later
                        // written to the runway's WidthFeet.
                        var length = Double.Parse(line[8], CultureInfo.InvariantCulture);
                        icaoLengths.Add(key, length);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                }
            }

            watch.Stop();
            watch.Reset();

            watch.Start();
            // Now get each line in the G5.csv file
            var airportGatesDict = new Dictionary<string, FsGatesCollection>();
            // The sentinel makes the first row open a new group unless its ICAO is literally XXXX.
            // Rows must be grouped by ICAO: the group switches whenever the ICAO differs from the
            // previous row, and an ICAO that reappears after another one makes Dictionary.Add
            // throw ArgumentException, which this method does not catch.
            var lastIcao = "XXXX";
            FsGatesCollection gates = new FsGatesCollection();

            // G5 rows are parsed without a try, so a row with too few columns or an unparsable
            // number ends the whole load with an exception.
            using (var reader = new StreamReader(gatesFile))
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine()?.Split(new char[] {','});

                    if (line == null)
                    {
                        continue;
                    }

                    var gate = new FsGate();
                    var icao = line[0];
                    if (icao != lastIcao)
                    {
                        gates = new FsGatesCollection();
                        airportGatesDict.Add(icao, gates);
                        lastIcao = icao;
                    }

                    var t = line[1];
                    if (t.Length > 0)
                    {
                        if (t == "Park")
                        {
                            t = "Parking";
                        }
                    }

                    // Example: type Park and number 12 give Parking 12, a one-letter type G with 5
                    // gives G5 with no space, and an empty type gives just the number.
                    gate.ID = (t.Length > 0 ? $"{t}{(t.Length > 1 ? " " : "")}" : "") + line[2];
                    var lat = new FsLatitude(Double.Parse(line[3], CultureInfo.InvariantCulture));
                    var lon = new FsLongitude(Double.Parse(line[4], CultureInfo.InvariantCulture));
                    gate.Location = new FsLatLonPoint(lat, lon);
                    gate.RadiusMetres = Double.Parse(line[5], CultureInfo.InvariantCulture);
                    gate.HeadingTrue = Double.Parse(line[6], CultureInfo.InvariantCulture);
                    // The numeric column is cast straight to FsGateType, so values without an enum
                    // name still pass through.
                    gate.Type = (FsGateType) Int32.Parse(line[7], CultureInfo.InvariantCulture);
                    gate.Bounds = FsLatLonCircle.FromMetres(gate.Location, gate.RadiusMetres);
                    gate.Airlines = new List<string>();
                    // Every column from index 8 on is added to the gate's Airlines list.
                    for (var i = 8; i < line.Length; i++)
                    {
                        gate.Airlines.Add(line[i]);
                    }

                    gates.Add(gate);
                }
            }

            watch.Stop();
            watch.Reset();

            var airportHelipadsDict = new Dictionary<string, FsHelipadsCollection>();
            var helipads = new FsHelipadsCollection();

            //Now get each line in the Runways.xml file
            watch.Reset();
            watch.Start();
            // Runways.xml is handled as one tag per line rather than with an XML parser. inAirport
            // and inRunway track nesting, and the runway coordinates are held in variables outside
            // the loop until </Runway>.
            using (var reader = new StreamReader(runwaysFile))
            {
                bool inAirport = false,
                    inRunway = false;

                FsAirport airport = null;
                FsRunway runway = null;
                FsLatitude startLat = default;
                FsLongitude startLon = default;
                FsLatitude threshLat = default;
                FsLongitude threshLon = default;
                var lights = new FsRunwayLightsInfo();
                var pattern = new FsRunwayPatternInfo();

                while (!reader.EndOfStream)
                {
                    var l = reader.ReadLine()?.Trim();
                    if (l == null || l.Length <= 0)
                    {
                        continue;
                    }

                    // The tag is the text between the first character and the first >, and the
                    // inner value is the text up to the next <. Example: <Len>9000</Len> gives tag
                    // Len and iVal 9000. A line with no > makes Substring throw out of the method.
                    var gtIndex = l.IndexOf('>', 0);

                    var tag = l.Substring(1, gtIndex - 1);
                    var val = "";
                    try
                    {
                        if (tag.StartsWith("ICAO", StringComparison.Ordinal))
                        {
                            // Fixed offsets expect a quoted attribute: in <ICAO id="EGLL">,
                            // characters 10 to 13 are EGLL, and in <Runway id="09R">, characters
                            // 12 to 14 are 09R. A trailing quote is trimmed when the value is
                            // shorter. Tags such as ICAOName also pass the prefix test, but the
                            // value computed for them is not used. A line too short for its offset
                            // is logged and skipped.
                            val = l.Substring(10, 4).TrimEnd('"');
                        }
                        else if (tag.StartsWith("Runway", StringComparison.Ordinal))
                        {
                            val = l.Substring(12, 3).TrimEnd('"');
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                        continue;
                    }

                    var nextLtIndex = l.IndexOf('<', gtIndex + 1);

                    var iVal = "";
                    if (nextLtIndex > 0)
                    {
                        iVal = l.Substring(gtIndex + 1, nextLtIndex - gtIndex - 1);
                    }

                    if (inAirport)
                    {
                        // The airport is finished at its closing tag. Its location is set from the
                        // Latitude and Longitude tags, or defaults if they were absent, each
                        // runway gets its R5 value and its bounds, and its G5 gate group is
                        // attached.
                        if (l == "</ICAO>")
                        {
                            inAirport = false;
                            if (airport == null)
                            {
                                continue;
                            }

                            airport.Location = new FsLatLonPoint(airport.Latitude.GetValueOrDefault(), airport.Longitude.GetValueOrDefault());
                            foreach (var rwy in airport.Runways)
                            {
                                var designatorLetter = "";

                                // Builds the same key form as the R5 pass: runway 9 RIGHT at EGLL
                                // gives EGLL_R09, and a runway with no designator letter gives
                                // EGLL_09.
                                var num = rwy.RunwayID.Number.ToString("00");
                                switch (rwy.RunwayID.Designator)
                                {
                                    case FSRunwayDesignator.RIGHT:
                                        designatorLetter = "R";
                                        break;

                                    case FSRunwayDesignator.LEFT:
                                        designatorLetter = "L";
                                        break;

                                    case FSRunwayDesignator.CENTRE:
                                        designatorLetter = "C";
                                        break;

                                    case FSRunwayDesignator.WATER:
                                        designatorLetter = "W";
                                        break;
                                }

                                var key = airport.ICAO + "_" + designatorLetter + num;
                                if (icaoLengths.ContainsKey(key))
                                {
                                    rwy.WidthFeet = icaoLengths[key];
                                }

                                // Bounds are built from the start location and HeadingTrue, with
                                // width and length scaled by the configured multipliers, after the
                                // R5 value has been applied.
                                rwy.Bounds = FsLatLonQuadrilateral.ForRunway(rwy.StartLocation,
                                    rwy.HeadingTrue,
                                    rwy.WidthFeet * Configuration.Values.Scenery.RunwayWidthMultiplier,
                                    rwy.LengthFeet * Configuration.Values.Scenery.RunwayLengthMultiplier);
                            }

                            // Gates take the airport's ICAO and MagVar, and the G5 collection
                            // object itself becomes the airport's Gates.
                            if (airportGatesDict.ContainsKey(airport.ICAO))
                            {
                                var airportGates = airportGatesDict[airport.ICAO];
                                foreach (var gate in airportGates)
                                {
                                    gate.ICAO = airport.ICAO;
                                    gate.MagVar = airport.MagVar;
                                }

                                airport.Gates = airportGates;
                            }

                            if (airportHelipadsDict.ContainsKey(airport.ICAO))
                            {
                                var airportHelipads = airportHelipadsDict[airport.ICAO];
                                airport.Helipads = airportHelipads;
                            }

                            continue;
                        }

                        // A <Runway line inside an airport starts a new runway even if the
                        // previous one was never closed. The runway is added to the airport at
                        // once and filled in by the tags that follow.
                        if (l.StartsWith("<Runway", StringComparison.Ordinal))
                        {
                            inRunway = true;
                            if (airport == null)
                            {
                                continue;
                            }

                            runway = new FsRunway() {MagVar = airport.MagVar, ICAO = airport.ICAO};
                            FsRunwayID id = default;
                            try
                            {
                                // A trailing letter sets the designator and is removed; for
                                // example, 09R becomes RIGHT, and the remaining 09 parses to 9.
                                // Without a letter, the designator keeps its default. An empty
                                // value throws in Last() and the line is skipped after logging,
                                // while byte.Parse below sits outside the try, so a number that
                                // does not parse ends the load.
                                switch (val.Last())
                                {
                                    case 'C':
                                    case 'c':
                                        id.Designator = FSRunwayDesignator.CENTRE;
                                        val = val.Substring(0, val.Length - 1);
                                        break;

                                    case 'L':
                                    case 'l':
                                        id.Designator = FSRunwayDesignator.LEFT;
                                        val = val.Substring(0, val.Length - 1);
                                        break;

                                    case 'R':
                                    case 'r':
                                        id.Designator = FSRunwayDesignator.RIGHT;
                                        val = val.Substring(0, val.Length - 1);
                                        break;

                                    case 'W':
                                    case 'w':
                                        id.Designator = FSRunwayDesignator.WATER;
                                        val = val.Substring(0, val.Length - 1);
                                        break;
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error(e);
                                continue;
                            }

                            runway.ICAO = airport.ICAO;
                            id.Number = byte.Parse(val);
                            runway.RunwayID = id;
                            airport.Runways.Add(runway);
                            // New lights and pattern objects are made for each runway; the pattern
                            // object is attached at </Runway>.
                            lights = new FsRunwayLightsInfo();
                            pattern = new FsRunwayPatternInfo();
                            continue;
                        }

                        if (inRunway)
                        {
                            if (l == "</Runway>")
                            {
                                inRunway = false;
                                if (runway == null)
                                {
                                    continue;
                                }

                                // Lat and Lon feed the start location, while FSStartLat and
                                // FSStartLon feed the threshold. These are declared outside the loop,
                                // so a runway missing a tag inherits the previous runway's
                                // coordinate.
                                runway.StartLocation = new FsLatLonPoint(startLat, startLon);
                                runway.ThresholdLocation = new FsLatLonPoint(threshLat, threshLon);
                                runway.PatternInfo = pattern;
                                continue;
                            }

                            // Runway child tags; unknown tags are ignored. Coordinate tags are
                            // stored even when no runway exists, while the other tags need one.
                            switch (tag)
                            {
                                case "ClosedLanding":
                                    if (runway == null)
                                    {
                                        continue;
                                    }

                                    // Only the exact text TRUE closes the runway; any other value,
                                    // lower case included, leaves it open.
                                    runway.ClosedForLanding = iVal == "TRUE";
                                    break;

                                case "ClosedTakeoff":
                                    if (runway == null)
                                    {
                                        continue;
                                    }

                                    runway.ClosedForTakeoff = iVal == "TRUE";
                                    break;

                                case "Def":
                                    // The text is matched to an FsSurface name after Oil-treated
                                    // is mapped to Oil_treated, since an enum name cannot contain
                                    // a hyphen. Names that do not match become UNKNOWN.
                                    var textSurface = iVal;
                                    switch (textSurface)
                                    {
                                        case "Oil-treated":
                                            textSurface = "Oil_treated";
                                            break;
                                    }

                                    if (runway == null)
                                    {
                                        continue;
                                    }

                                    runway.Surface =
                                        !Enum.TryParse(textSurface, out FsSurface surface) ? FsSurface.UNKNOWN : surface;
                                    break;
                                case "FSStartLat":
                                    threshLat = new FsLatitude(
                                        Double.Parse(iVal, CultureInfo.InvariantCulture));
                                    break;


                                case "FSStartLon":
                                    threshLon = new FsLongitude(
                                        Double.Parse(iVal, CultureInfo.InvariantCulture));
                                    break;

                                case "Hdg":
                                    if (runway == null)
                                    {
                                        continue;
                                    }

                                    // Rounded to two decimals; for example, 92.456 gives 92.46.
                                    runway.HeadingMagnetic =
                                        Math.Round(
                                            (Double.Parse(iVal, CultureInfo.InvariantCulture)),
                                            2);
                                    break;

                                case "Len":
                                    if (runway == null)
                                    {
                                        continue;
                                    }

                                    runway.LengthFeet = Double.Parse(iVal, CultureInfo.InvariantCulture);
                                    break;

                                case "Lat":
                                    startLat = new FsLatitude(
                                        Double.Parse(iVal, CultureInfo.InvariantCulture));
                                    break;

                                case "Lon":
                                    startLon = new FsLongitude(
                                        Double.Parse(iVal, CultureInfo.InvariantCulture));
                                    break;

                                case "Strobes":
                                    lights.StrobeCount = Int32.Parse(iVal, CultureInfo.InvariantCulture);
                                    break;
                                case "ThresholdOffset":
                                    if (runway == null)
                                    {
                                        continue;
                                    }

                                    runway.ThresholdOffsetFeet = Double.Parse(iVal, CultureInfo.InvariantCulture);
                                    break;
                                case "Touchdown":
                                    lights.HasTouchdownLights = iVal == "TRUE";
                                    break;
                            }

                            continue;
                        }

                        // Airport-level tags. Latitude and Longitude need no null check, because
                        // inAirport is only set together with a new airport.
                        switch (tag)
                        {
                            case "Altitude":
                                if (airport == null)
                                {
                                    continue;
                                }

                                airport.AltitudeFeet = Double.Parse(iVal, CultureInfo.InvariantCulture);
                                break;

                            case "City":
                                if (airport == null)
                                {
                                    continue;
                                }

                                airport.City = iVal;
                                break;

                            case "Country":
                                if (airport == null)
                                {
                                    continue;
                                }

                                airport.Country = iVal;
                                break;

                            case "File":
                                if (airport == null)
                                {
                                    continue;
                                }

                                airport.SceneryFilePath = iVal;
                                break;

                            case "ICAOName":
                                if (airport == null)
                                {
                                    continue;
                                }

                                airport.Name = iVal;
                                break;

                            case "Latitude":
                                airport.Latitude = new FsLatitude(
                                    Double.Parse(iVal, CultureInfo.InvariantCulture));
                                break;

                            case "Longitude":
                                airport.Longitude = new FsLongitude(
                                    Double.Parse(iVal, CultureInfo.InvariantCulture));
                                break;

                            case "MagVar":
                                if (airport == null)
                                {
                                    continue;
                                }

                                airport.MagVar = Double.Parse(iVal, CultureInfo.InvariantCulture);
                                break;

                            case "SceneryName":
                                if (airport == null)
                                {
                                    continue;
                                }

                                airport.SceneryName = iVal;
                                break;

                            case "StateView":
                                if (airport == null)
                                {
                                    continue;
                                }

                                airport.State = iVal;
                                break;
                        }
                    }
                    else
                    {
                        // Outside an airport, every line except an <ICAO opening is skipped, so
                        // anything between airports is ignored.
                        if (!l.StartsWith("<ICAO", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        inAirport = true;
                        // The airport enters the collection as soon as it opens; later lines and
                        // the </ICAO> step fill in the rest of its data.
                        airport = new FsAirport() {ICAO = val};
                        Airports.Add(airport);
                    }
                }
                watch.Stop();
                watch.Reset();
            }
        }
    }
}
