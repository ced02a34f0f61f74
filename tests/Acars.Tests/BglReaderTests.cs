/*
 * Builds a minimal BGL file by hand with BinaryWriter and reads it back through BglReader. The
 * checks cover the airport, runway, start and parking records field by field. WriteBgl is also
 * used by AirportDatabaseTests for its MSFS scan. Further checks read a locPak while another
 * stream holds it open, and cover coordinate formatting, degree rounding and PageData child
 * indices.
 */
using System.Text;
using AcarsLib.SimObjects;
using AcarsLib.SimObjects.BglReader;
using AcarsLib.SimObjects.BglReader.Records;
using AcarsLib.SimObjects.BglReader.Utils;
using Xunit;

namespace Acars.Tests;

public class BglReaderTests
{
    /// <summary>
    /// Longitude −180..180 maps onto 0..3·2^28. For example, −0.5 gives 179.5 × 805306368 / 360 ≈
    /// 401,534,703.
    /// </summary>
    private static uint PackLongitude(double lon) => (uint)((lon + 180.0) * 3 * 0x10000000 / 360.0);

    /// <summary>
    /// Latitude counts south from 90 onto 0..2·2^28. For example, 51.5 gives 38.5 × 536870912 / 180
    /// ≈ 114,830,722.
    /// </summary>
    private static uint PackLatitude(double lat) => (uint)((90.0 - lat) * 2 * 0x10000000 / 180.0);

    /// <summary>
    /// One airport section with one airport: its name, runway 09L/27R (5 m below sea level), a
    /// start on 09L and one parking spot (Gate B 12, a medium gate).
    /// </summary>
    internal static string WriteBgl(string path = null)
    {
        // With no path given, the file gets a unique name in the temp folder.
        path ??= Path.Combine(Path.GetTempPath(), $"bgl-{Guid.NewGuid():N}.bgl");
        using var w = new BinaryWriter(File.Create(path));

        // Header, 0x38 bytes.
        w.Write(0x19920201u);
        // 0x38 is the header size: 4+4+8+4+4+32 = 56 bytes, so the section entry follows at 0x38.
        w.Write(0x38);
        w.Write(0ul);
        w.Write(0x08051803u);
        w.Write(1);
        w.Write(new byte[32]);

        // Section entry: airport, one subsection of 16 bytes at 0x4C.
        w.Write((uint)SectionType.Airport);
        w.Write(0u);
        w.Write(1);
        w.Write(0x4Cu);
        // The section entry is 20 bytes, so its subsection entry starts at 0x38 + 20 = 0x4C.
        w.Write(16u);

        // Subsection entry: one record at 0x5C.
        var name = Encoding.UTF8.GetBytes("Test Field");
        // The airport header is 0x40 bytes, then come the name (6 + 10), runway 96, start 24 and
        // parking 64, giving 264 for "Test Field". The subsection entry is 16 bytes, so the record
        // starts at 0x4C + 16 = 0x5C.
        var recordSize = 0x40 + 6 + name.Length + 96 + 24 + 64;
        w.Write(0u);
        w.Write(1);
        w.Write(0x5Cu);
        w.Write((uint)recordSize);

        // Airport record header.
        w.Write((ushort)0x3C);
        w.Write(recordSize);
        w.Write(new byte[] { 1, 0, 1, 0, 0, 0 });
        w.Write(PackLongitude(-0.5));
        w.Write(PackLatitude(51.5));
        // Altitudes are written in thousandths and read back as 25.0.
        w.Write(25000);
        w.Write(PackLongitude(-0.5));
        w.Write(PackLatitude(51.5));
        w.Write(25000u);
        w.Write(0f);
        w.Write(Utility.ICAOToDword("EGXX"));
        w.Write(Utility.ICAOToDword("EG"));
        w.Write(0u);
        w.Write(new byte[12]);

        // Name.
        w.Write((ushort)0x19);
        // The size counts the 2-byte type, the 4-byte size and the text.
        w.Write(6 + name.Length);
        w.Write(name);

        // Runway 09L/27R.
        w.Write((ushort)0xCE);
        // The record is 2+4+2+4+4+4+4+4+4+4+4+4+4+2+46 = 96 bytes.
        w.Write(96);
        w.Write((ushort)0);
        w.Write(new byte[] { 9, (byte)FSRunwayDesignator.LEFT, 27, (byte)FSRunwayDesignator.RIGHT });
        w.Write(0u);
        w.Write(0u);
        w.Write(PackLongitude(-0.5));
        w.Write(PackLatitude(51.5));
        // This is read back as −5.0.
        w.Write(-5000);
        w.Write(2000f);
        w.Write(45f);
        w.Write(90f);
        w.Write(1000f);
        w.Write((ushort)0);
        w.Write(new byte[2 + 44]);

        // Start on runway 09L.
        w.Write((ushort)0x11);
        // The record is 2+4+1+1+4+4+4+4 = 24 bytes.
        w.Write(24);
        w.Write((byte)9);
        // The designator shares this byte with the 0x10 flag, and the reader still recovers LEFT
        // from it.
        w.Write((byte)(0x10 | (byte)FSRunwayDesignator.LEFT));
        w.Write(PackLongitude(-0.51));
        w.Write(PackLatitude(51.5));
        w.Write(25000);
        w.Write(90f);

        // Parking: name Gate B (13), type gate medium (9), number 12, no airlines.
        w.Write((ushort)0xE7);
        // The record is 2+4+2+4+4+4+16+4+4+20 = 64 bytes.
        w.Write(64);
        w.Write((short)1);
        // The number sits from bit 12 upward, the type in bits 8 and above, and the name in the
        // low bits. For example, 12 << 12 = 49152.
        w.Write((uint)((12 << 12) | ((int)FsGateType.GATE_MEDIUM << 8) | (int)TaxiwayParkingName.GATE_B));
        w.Write(20f);
        w.Write(180f);
        w.Write(new byte[16]);
        w.Write(PackLongitude(-0.49));
        w.Write(PackLatitude(51.501));
        w.Write(new byte[20]);

        return path;
    }

    [Fact]
    public void ReadsAirportRunwayStartAndGate()
    {
        var path = WriteBgl();
        try
        {
            // The simulator may hold the file open while it is read.
            using var simulator = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BglReader(path);

            var section = Assert.Single(reader.Sections);
            Assert.Equal(SectionType.Airport, section.BglType);
            var airport = Assert.IsType<AirportRecord>(Assert.Single(Assert.Single(section.SubSections).Records));

            Assert.Equal("EGXX", airport.Icao);
            Assert.Equal("Test Field", airport.Name);
            Assert.Equal(51.5, airport.Latitude, 3);
            Assert.Equal(-0.5, airport.Longitude, 3);
            Assert.Equal(25.0, airport.Altitude, 3);

            var runway = Assert.Single(airport.Runways);
            Assert.Equal(9, runway.PrimaryNumber);
            Assert.Equal(FSRunwayDesignator.LEFT, runway.PrimaryDesignator);
            Assert.Equal(27, runway.SecondaryNumber);
            Assert.Equal(FSRunwayDesignator.RIGHT, runway.SecondaryDesignator);
            Assert.Equal("09L", runway.PrimaryName);
            Assert.Equal("27R", runway.SecondaryName);
            Assert.Equal(2000.0, runway.Length);
            Assert.Equal(-5.0, runway.Altitude, 3);

            var start = Assert.IsType<SubRecordAirportStart>(Assert.Single(airport.SubRecords));
            Assert.Equal(9, start.RunwayNumber);
            Assert.Equal(FSRunwayDesignator.LEFT, start.StartDesignator);

            var gate = Assert.Single(airport.Parking);
            Assert.Equal(12, gate.Number);
            Assert.Equal(FsGateType.GATE_MEDIUM, gate.ParkingType);
            Assert.Equal(TaxiwayParkingName.GATE_B, gate.ParkingName);
            Assert.Equal(51.501, gate.Latitude, 3);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void LocalizedStringsAreReadWhileTheSimulatorHoldsThePack()
    {
        var folder = Path.Combine(Path.GetTempPath(), $"fs-base-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        var pack = Path.Combine(folder, "en-US.locPak");
        File.WriteAllText(pack, "{\"LocalisationPackage\":{\"Strings\":{\"TT:AIRPORT.EGXX\":\"Test Field\"}}}");

        using var simulator = new FileStream(pack, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The string is looked up by its key in en-US.locPak in the given folder.
        Assert.Equal("Test Field", new LocalizedStrings(folder).GetStringValue("TT:AIRPORT.EGXX"));
    }

    [Fact]
    public void CoordinatesAndPagesAreFormattedAsShown()
    {
        // The format is static, so it is restored in finally for the other tests.
        BglData.CoordinatesFormattage = BglData.CoordinatesFormat.MinuteDecimal;
        try
        {
            // Between 0 and -1 degree the whole degrees are 0; the hemisphere still follows the sign.
            Assert.StartsWith("W000 ", BglData.Longitude(-0.5));
            Assert.StartsWith("S00 ", BglData.Latitude(-0.5));
        }
        finally
        {
            BglData.CoordinatesFormattage = BglData.CoordinatesFormat.Decimal;
        }
        // Seconds that round up to 60 carry into 24 degrees, which stays 24.
        Assert.Equal(24, BglData.DegToParts(23.999999, out _, out _));

        var page = new PageData();
        page.AddChild(new PageData());
        page.AddChildren(new List<PageData> { new(), new() });
        // ChildIndex follows the order of adding, across AddChild and AddChildren alike.
        Assert.Equal(new[] { 0, 1, 2 }, page.ChildrenPages.Select(p => p.ChildIndex));
    }
}
