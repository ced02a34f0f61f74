/*
 * Checks the airport database for each simulator kind. Each scan test writes a small scenery into
 * a fresh temporary folder and points Settings at it. It then runs CreateAndGenerateDatabase on
 * one AirportDb and reads the result through a second instance after Load and LoadForAirport, as a
 * flight would. Other tests check gate and runway geometry on hand-built objects, and the scenery
 * checksum that decides whether a rescan is due. The MSFS paths are static fields on AirportDb, so
 * the MSFS test sets them before it scans.
 */
using Acars.Models;
using Acars.Utils;
using AcarsLib.Enums;
using AcarsLib.SimObjects;
using FSUIPC;
using Prism.Events;
using Xunit;
using AirportDb = Acars.AirportDatabase.AirportDatabase;

namespace Acars.Tests;

/// <summary>
/// The airport database scanned from a small scenery of each kind, written into a temporary
/// folder, then loaded back as a flight uses it. The scan is what SyncScenery runs on ResyncScenery.
/// One class, so the scans (one database file per simulator) run one at a time, and in the
/// settings database's collection: LiteDB's shared mapper is not safe to build from two tests at once.
/// </summary>
[Collection("settings database")]
public class AirportDatabaseTests
{
    /// <summary>
    /// A GUID-named folder per call keeps each scan's files apart from the others; the folders are
    /// left behind afterwards.
    /// </summary>
    private static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), $"scenery-{Guid.NewGuid():N}");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Each call makes a new instance over a fresh AppStateManager that carries only these
    /// settings. The scan and the later reads therefore share nothing in memory, only what was
    /// written to disk.
    /// </summary>
    private static AirportDb Database(Settings settings) =>
        new(new AppStateManager(new EventAggregator()) { Settings = settings }, null);

    /// <summary>
    /// Scans, then loads the database anew as the program does at start, with the airport's
    /// runways and gates.
    /// </summary>
    private static FsAirport ScanAndLoad(Settings settings, string icao)
    {
        // The scan runs on a throwaway instance and a new one loads, so the checks see what the
        // scan wrote and not what it kept in memory.
        Database(settings).CreateAndGenerateDatabase(settings.SimType);
        var db = Database(settings);
        db.Load();
        // The id is looked up in lower case. NotNull stops the test here if the scan left the
        // airport out.
        var airport = db.Airports.FindById(icao.ToLower());
        Assert.NotNull(airport);
        db.LoadForAirport(icao);
        return airport;
    }

    [Fact]
    public void MsfsPackageIsScannedIntoTheDatabase()
    {
        var root = TempFolder();
        // These are static, so they stay set for the rest of the run and must be assigned before
        // every MSFS scan.
        AirportDb.MsFsInstallPath = root;
        AirportDb.MsFsContentRoot = null;
        var userCfg = Path.Combine(root, "UserCfg.opt");
        // InstalledPackagesPath points at the temporary root, so the Community and Official
        // folders created below it are where the scan looks.
        File.WriteAllText(userCfg, $"InstalledPackagesPath \"{root}\"\n");
        var package = Path.Combine(root, "Community", "test-airport");
        Directory.CreateDirectory(Path.Combine(package, "scenery"));
        // The layout lists a .bgl and a texture; the airport must still be found from the .bgl
        // entry.
        File.WriteAllText(Path.Combine(package, "layout.json"),
            "{\"content\":[{\"path\":\"scenery/airport.bgl\"},{\"path\":\"textures/a.dds\"}]}");
        // This is the same file that BglReaderTests checks field by field: EGXX, runway 09L/27R
        // and one medium gate.
        BglReaderTests.WriteBgl(Path.Combine(package, "scenery", "airport.bgl"));
        // Every installation has fs-base, shorter than the excluded "fs-base-aircraft*". It holds
        // no en-US.locPak here: a plain airport name needs none.
        Directory.CreateDirectory(Path.Combine(root, "Official", "OneStore", "fs-base"));
        var settings = new Settings { SimType = SimType.Msfs, FlightSimulatorPath = "some path" };

        // The running simulator holds its config open.
        FsAirport airport;
        // With FileShare.Read held here, the scan can open the config only read-only, with sharing
        // that allows this existing reader.
        using (new FileStream(userCfg, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            airport = ScanAndLoad(settings, "EGXX");
        }
        // A further instance loads the database for the position and checksum checks.
        var db = Database(settings);
        db.Load();

        Assert.Equal("Test Field", airport.Name);
        // The BGL stores 25000, which reads as 25 m, and 25 × 3.28084 ≈ 82.02 ft, so it matches to
        // 0 decimals.
        Assert.Equal(82.0, airport.AltitudeFeet, 0);
        // Order sorts the ids, so the check does not depend on the order in which runways are
        // stored.
        Assert.Equal(new[] { "09L", "27R" }, airport.Runways.Select(r => r.RunwayID.ToString()).Order());
        var gate = Assert.Single(airport.Gates);
        // The id joins the parking name GATE_B with the number 12.
        Assert.Equal("Gate B 12", gate.ID);
        Assert.Equal(FsGateType.GATE_MEDIUM, gate.Type);
        // A latitude of 51.6 is about 11 km from the field at 51.5, and 52.5 is about 111 km away,
        // so the radius IsAtAirport uses must lie between the two.
        Assert.True(db.IsAtAirport("EGXX", new FsLatLonPoint(51.6, -0.5)));
        Assert.False(db.IsAtAirport("EGXX", new FsLatLonPoint(52.5, -0.5)));

        // The scan saved the Community checksum; another package changes it.
        Assert.False(db.IsSceneryModified(SimType.Msfs));
        var other = Path.Combine(root, "Community", "other");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "layout.json"), "{\"content\":[{\"path\":\"b.bgl\"}]}");
        // A new package with its own layout.json changes the Community checksum saved by the scan.
        Assert.True(db.IsSceneryModified(SimType.Msfs));
    }

    [Fact]
    public void PlayerPositionFindsItsGateAndRunwayDistance()
    {
        // At 51.5°N, 0.01° of longitude is about 0.01 × 111.3 km × cos 51.5° ≈ 693 m. Each gate's
        // 20 m radius is therefore far from the other gate.
        var gateA = new FsGate { ID = "A", Location = new FsLatLonPoint(51.5, -0.5), RadiusMetres = 20 };
        var gateB = new FsGate { ID = "B", Location = new FsLatLonPoint(51.5, -0.49), RadiusMetres = 20 };
        var airport = new FsAirport { Location = new FsLatLonPoint(51.5, -0.5), Gates = { gateA, gateB } };

        // From gate B to 5 m beside gate A, earlier in the list.
        airport.UpdateLocations(gateB.Location, 0);
        // The point 5 m from A is inside A's 20 m radius, so the player gate must move off B even
        // though B was the last one found.
        airport.UpdateLocations(gateA.Location.OffsetByMetres(0, 5), 0);
        Assert.Same(gateA, airport.Gates.GetPlayerGate());

        var start = new FsLatLonPoint(51.5, -0.5);
        // The bounds are 150 ft wide and 6000 ft long from the start point on a heading of 90.
        var runway = new FsRunway { StartLocation = start, LengthFeet = 6000, HeadingMagnetic = 90,
            Bounds = FsLatLonQuadrilateral.ForRunway(start, 90, 150, 6000) };
        // 2000 ft north of the centre line, where a 1000 ft crossing line meets no runway.
        Assert.Equal(2000, runway.GetDistanceFromCenterLineUsingFsLatLon(runway.RunwayCenter.OffsetByFeet(0, 2000)), 0);

        // German culture writes decimals with commas, but the GeoJSON must keep points and the
        // [longitude, latitude] order.
        TestRoot.InCulture("de-DE", () => Assert.Matches(@"^\[-0\.\d+, 51\.\d+\],", runway.GeoJsonBounds));
    }

    [Fact]
    public void MakeRwysFilesAreScannedForFsxLeavingOutExcludedAirports()
    {
        var folder = TempFolder();
        File.WriteAllLines(Path.Combine(folder, "Runways.xml"), new[]
        {
            "<data>", "<ICAO id=\"KXYZ\">", "<ICAOName>Test Field</ICAOName>", "<Latitude>47.5</Latitude>",
            "<Longitude>-122.3</Longitude>", "<Altitude>433</Altitude>", "<MagVar>-15</MagVar>",
            "<Runway id=\"16L\">", "<Len>9000</Len>", "<Hdg>175</Hdg>", "<Def>Asphalt</Def>", "<Lat>47.51</Lat>",
            "<Lon>-122.3</Lon>", "<FSStartLat>47.509</FSStartLat>", "<FSStartLon>-122.3</FSStartLon>", "</Runway>",
            "</ICAO>", "<ICAO id=\"ZZ01\">", "<Latitude>10</Latitude>", "<Longitude>10</Longitude>", "</ICAO>", "</data>"
        });
        // R5.csv gives runway rows and G5.csv gives parking rows. ZZ01 appears in the XML and in
        // G5.csv but must not reach the database.
        File.WriteAllText(Path.Combine(folder, "R5.csv"), "KXYZ,0161,47.51,-122.3,433,175,9000,0,150\n");
        File.WriteAllText(Path.Combine(folder, "G5.csv"), "KXYZ,G,12,47.5,-122.29,20,90,9,UAL\nZZ01,Park,1,10,10,10,0,1\n");
        var settings = new Settings { SimType = SimType.FSX, FsxPath = folder };

        var airport = ScanAndLoad(settings, "KXYZ");
        var db = Database(settings);
        db.Load();

        Assert.Equal("Test Field", airport.Name);
        var runway = Assert.Single(airport.Runways);
        Assert.Equal("16L", runway.RunwayID.ToString());
        // The true heading is Hdg plus MagVar: 175 + (−15) = 160.
        Assert.Equal(160, runway.HeadingTrue);
        var gate = Assert.Single(airport.Gates);
        // The gate id joins the name column G with the number 12.
        Assert.Equal("G12", gate.ID);
        Assert.Equal(FsGateType.GATE_MEDIUM, gate.Type);
        Assert.Null(db.Airports.FindById("ZZ01"));
        // The field's own coordinates must count as at the airport.
        Assert.True(db.IsAtAirport("KXYZ", new FsLatLonPoint(47.5, -122.3)));
    }

    [Fact]
    public void XPlaneAptDatIsScannedFromTheSettingsFolder()
    {
        var xp = TempFolder();
        var pack = Path.Combine(xp, "Custom Scenery", "KXPL Test", "Earth nav data");
        Directory.CreateDirectory(pack);
        // Only packs listed in scenery_packs.ini are scanned, by their path under the X-Plane
        // folder.
        File.WriteAllText(Path.Combine(xp, "Custom Scenery", "scenery_packs.ini"), "SCENERY_PACK Custom Scenery/KXPL Test/\n");
        // In apt.dat, row 1 is the airport header, 100 a land runway, 1300 a startup location, 17
        // a heliport header and 99 the end of the file.
        File.WriteAllLines(Path.Combine(pack, "apt.dat"), new[]
        {
            "I", "1100 Version", "", "1   500 0 0 KXPL Test Field Intl",
            "100 45.00 1 0 0.25 1 2 1 16L 47.52 -122.30 150.0 0 3 0 1 0 34R 47.48 -122.30 0 0 3 0 1 0",
            "1300 47.50 -122.29 270.0 gate jets A 1", "17 10 0 0 H1 Heliport", "99"
        });
        var settings = new Settings { SimType = SimType.XPlane, XPlanePath = xp };

        var airport = ScanAndLoad(settings, "KXPL");

        // The name is what follows the ICAO on the header row.
        Assert.Equal("Test Field Intl", airport.Name);
        Assert.Equal(47.5, airport.Location.Latitude.DecimalDegrees, 3);
        Assert.Equal(new[] { "16L", "34R" }, airport.Runways.Select(r => r.RunwayID.ToString()).Order());
        var runway = airport.Runways.Single(r => r.RunwayID.ToString() == "16L");
        // Both runway ends sit at longitude −122.30, and 16L at 47.52 lies north of 34R at 47.48,
        // so 16L points due south: 180 true.
        Assert.Equal(180, runway.HeadingTrue, 0);
        // The 150 m displaced threshold becomes 150 × 3.28084 ≈ 492.13 ft.
        Assert.Equal(492.13, runway.ThresholdOffsetFeet);
        var gate = Assert.Single(airport.Gates);
        Assert.Equal("A 1", gate.ID);
        Assert.Equal(270, gate.HeadingTrue);
    }

    [Fact]
    public void ChangedSceneryPromptsUntilItsChecksumIsSaved()
    {
        var folder = TempFolder();
        var runways = Path.Combine(folder, "runways.csv");
        File.WriteAllText(runways, "KXYZ,16L\n");
        var db = Database(new Settings { SimType = SimType.FS9, Fs9Path = folder });

        // With no checksum saved yet, the scenery is both unsaved and modified.
        Assert.False(db.IsScenerySaved(SimType.FS9));
        Assert.True(db.IsSceneryModified(SimType.FS9));

        db.SaveSceneryChecksum(SimType.FS9);
        Assert.True(db.IsScenerySaved(SimType.FS9));
        Assert.False(db.IsSceneryModified(SimType.FS9));

        // Any change to the scanned file changes the checksum again.
        File.AppendAllText(runways, "KXYZ,34R\n");
        Assert.True(db.IsSceneryModified(SimType.FS9));
    }
}
