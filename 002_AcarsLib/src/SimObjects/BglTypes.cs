/*
 * BGL scenery-file vocabulary: empty marker types for section parents and grid indices, and enums
 * numbered like the raw ids and bit fields in the file, so a value read from the file can be cast
 * straight to its enum. The [Description] texts are what EnumExtensions.Description returns for
 * display.
 */
using System.ComponentModel;

namespace AcarsLib.SimObjects
{
    /// <summary>
    /// A subsection of a BGL section, as the records see their parent.
    /// </summary>
    public interface ISubSection
    {
    }

    /// <summary>
    /// Quad meridian index of a BGL header or subsection.
    /// </summary>
    public class Qmid
    {
    }

    /// <summary>
    /// BGL section ids, as stored in a section entry's type field.
    /// </summary>
    public enum SectionType : uint
    {
        /// <summary>
        /// Values are the raw ids. An id not listed, such as 0x4, still casts to SectionType but
        /// has no name, so ToString gives the number and Enum.IsDefined returns false.
        /// </summary>
        None = 0x0,
        Copyright = 0x1,
        Guid = 0x2,
        Airport = 0x3,
        Nav = 0x13,
        NDB = 0x17,
        Marker = 0x18,
        Boundary = 0x20,
        Waypoint = 0x22,
        Geopol = 0x23,
        SceneryObject = 0x25,
        NameList = 0x27,
        VORIndex = 0x28,
        NDBIndex = 0x29,
        WaypointIndex = 0x2A,
        ModelData = 0x2B,
        AirportSummary = 0x2C,
        Exclusion = 0x2E,
        TimeZone = 0x2F,
        TerrainVectorDb = 0x65,
        TerrainElevation = 0x67,
        TerrainLandClass = 0x68,
        TerrainWaterClass = 0x69,
        TerrainRegion = 0x6A,
        PopulationDensity = 0x6C,
        AutogenAnnotation = 0x6D,
        TerrainIndex = 0x6E,
        TerrainTextureLookup = 0x6F,
        /// <summary>
        /// The twelve season months are consecutive, 0x78 for January to 0x83 for December, so
        /// month m is 0x77 + m. The photo months likewise run from 0x8C to 0x97, with night after
        /// them at 0x98.
        /// </summary>
        TerrainSeasonJan = 0x78,
        TerrainSeasonFeb = 0x79,
        TerrainSeasonMar = 0x7A,
        TerrainSeasonApr = 0x7B,
        TerrainSeasonMay = 0x7C,
        TerrainSeasonJun = 0x7D,
        TerrainSeasonJul = 0x7E,
        TerrainSeasonAug = 0x7F,
        TerrainSeasonSep = 0x80,
        TerrainSeasonOct = 0x81,
        TerrainSeasonNov = 0x82,
        TerrainSeasonDec = 0x83,
        TerrainPhotoJan = 0x8C,
        TerrainPhotoFeb = 0x8D,
        TerrainPhotoMar = 0x8E,
        TerrainPhotoApr = 0x8F,
        TerrainPhotoMay = 0x90,
        TerrainPhotoJun = 0x91,
        TerrainPhotoJul = 0x92,
        TerrainPhotoAug = 0x93,
        TerrainPhotoSep = 0x94,
        TerrainPhotoOct = 0x95,
        TerrainPhotoNov = 0x96,
        TerrainPhotoDec = 0x97,
        TerrainPhotoNight = 0x98,
        Tacan = 0xA0,
        TacanIndex = 0xA1
    }

    /// <summary>
    /// Child record ids inside a runway sub-record.
    /// </summary>
    public enum RunwayRecordType : ushort
    {
        /// <summary>
        /// The enum is ushort, the width of a sub-record id, so a read id casts without loss.
        /// </summary>
        OffsetThresholdPrim = 0x05,
        OffsetThresholdSec = 0x06
    }

    /// <summary>
    /// Runway designator, numbered like the BGL designator byte.
    /// </summary>
    public enum FSRunwayDesignator : byte
    {
        /// <summary>
        /// NONE carries an empty Description, so Description() gives an empty string for a runway
        /// without a designator rather than the name NONE.
        /// </summary>
        [Description("")] NONE = 0,
        [Description("L")] LEFT = 1,
        /// <summary>
        /// Left and Right alias LEFT and RIGHT, and Description() still finds the attribute on the
        /// upper-case name, giving L or R.
        /// </summary>
        Left = LEFT,
        [Description("R")] RIGHT = 2,
        Right = RIGHT,
        [Description("C")] CENTRE = 3,
        [Description("W")] WATER = 4,
        /// <summary>
        /// The combined designators carry no Description, so Description() gives their name, such
        /// as LEFT_RIGHT; the value 5 has no name at all.
        /// </summary>
        LEFT_RIGHT = 6,
        LEFT_CENTRE = 7,
        RIGHT_CENTRE = 8
    }

    /// <summary>
    /// Parking type, numbered like bits 8-11 of a BGL parking entry.
    /// </summary>
    public enum FsGateType : byte
    {
        /// <summary>
        /// Every type has a Description with spaces, so RAMP_MIL_CARGO displays as Ramp Military
        /// Cargo and the enum name is never shown.
        /// </summary>
        [Description("None")] NONE = 0,
        [Description("Ramp GA")] RAMP_GA = 1,
        [Description("Ramp GA Small")] RAMP_GA_SMALL = 2,
        [Description("Ramp GA Medium")] RAMP_GA_MEDIUM = 3,
        [Description("Ramp GA Large")] RAMP_GA_LARGE = 4,
        [Description("Ramp Cargo")] RAMP_CARGO = 5,
        [Description("Ramp Military Cargo")] RAMP_MIL_CARGO = 6,
        [Description("Ramp Military Combat")] RAMP_MIL_COMBAT = 7,
        [Description("Gate Small")] GATE_SMALL = 8,
        [Description("Gate Medium")] GATE_MEDIUM = 9,
        [Description("Gate Large")] GATE_LARGE = 10,
        [Description("Dock GA")] DOCK_GA = 11,
        [Description("Fuel")] FUEL = 12,
        [Description("Vehicles")] VEHICLES = 13,
        [Description("Counter")] COUNTER = 14,
        [Description("Hangar")] HANGAR = 15,
        [Description("Water")] WATER = 16,
        [Description("Jetway")] RAMP_JETWAY = 17,
        [Description("Unknown")] Unknown = 255
    }

    /// <summary>
    /// Parking name, numbered like bits 0-5 of a BGL parking entry.
    /// </summary>
    public enum TaxiwayParkingName : byte
    {
        /// <summary>
        /// Members after NONE take consecutive values: PARKING is 1, GATE 10, DOCK 11, GATE_A 12
        /// and GATE_Z 37. All of these lie within the 0 to 63 that six bits hold.
        /// </summary>
        [Description("")] NONE = 0,
        [Description("Parking")] PARKING,
        [Description("N Parking")] N_PARKING,
        [Description("NE Parking")] NE_PARKING,
        [Description("E Parking")] E_PARKING,
        [Description("SE Parking")] SE_PARKING,
        [Description("S Parking")] S_PARKING,
        [Description("SW Parking")] SW_PARKING,
        [Description("W Parking")] W_PARKING,
        [Description("NW Parking")] NW_PARKING,
        [Description("Gate")] GATE,
        [Description("Dock")] DOCK,
        /// <summary>
        /// Gate letters follow the alphabet, so GATE_A plus n is the n-th letter after A; for
        /// example, 12 + 2 = 14 is GATE_C.
        /// </summary>
        [Description("Gate A")] GATE_A,
        [Description("Gate B")] GATE_B,
        [Description("Gate C")] GATE_C,
        [Description("Gate D")] GATE_D,
        [Description("Gate E")] GATE_E,
        [Description("Gate F")] GATE_F,
        [Description("Gate G")] GATE_G,
        [Description("Gate H")] GATE_H,
        [Description("Gate I")] GATE_I,
        [Description("Gate J")] GATE_J,
        [Description("Gate K")] GATE_K,
        [Description("Gate L")] GATE_L,
        [Description("Gate M")] GATE_M,
        [Description("Gate N")] GATE_N,
        [Description("Gate O")] GATE_O,
        [Description("Gate P")] GATE_P,
        [Description("Gate Q")] GATE_Q,
        [Description("Gate R")] GATE_R,
        [Description("Gate S")] GATE_S,
        [Description("Gate T")] GATE_T,
        [Description("Gate U")] GATE_U,
        [Description("Gate V")] GATE_V,
        [Description("Gate W")] GATE_W,
        [Description("Gate X")] GATE_X,
        [Description("Gate Y")] GATE_Y,
        [Description("Gate Z")] GATE_Z
    }
}
