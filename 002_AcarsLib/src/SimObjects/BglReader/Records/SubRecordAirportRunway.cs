/*
 * Reads one runway sub-record: surface, number and designator of each end, ILS idents, center
 * position, dimensions, heading, pattern altitude and marking flags, then nested records until the
 * body end. Primary and secondary offset-threshold records are parsed into AirportOffsetThreshold
 * objects; other nested ids are skipped by their size. The caller passes the body length and the
 * method finishes by seeking to that end, which keeps the parent's sub-record loop aligned. Names
 * built from the end numbers serve as the display name and as PrimaryName and SecondaryName.
 */
using System;
using System.IO;
using System.Collections.Generic;
using AcarsLib.Enums.Extensions;
using AcarsLib.SimObjects.BglReader.Utils;
using NLog;

namespace AcarsLib.SimObjects.BglReader.Records
{
    public class SubRecordAirportRunway : AirportSubRecord
    {
        #region Fields
        /// <summary>
        /// Every offset threshold read, primary and secondary, in file order.
        /// </summary>
        private readonly List<object> _offsetRecords;
        #endregion

        #region Enumerations
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Values as stored in the 16-bit surface field; a stored value not listed here still
        /// casts, giving an unnamed enum value.
        /// </summary>
        public enum RunwaySurface
        {
            Concrete = 0,
            Grass = 1,
            Water = 2,
            Asphalt = 4,
            Clay = 7,
            Snow = 8,
            Ice = 9,
            Dirt = 12,
            Coral = 13,
            Gravel = 14,
            OilTreated = 15,
            SteelMats = 16,
            Bituminous = 17,
            Brick = 18,
            Macadam = 19,
            Planks = 20,
            Sand = 21,
            Shale = 22,
            Tarmac = 23,
            Unknown = 254
        }

        [Flags]
        public enum RunwayLightFlags
        {
            EdgeNone = 0x0001,									// if none, ignore edge lights
            EdgeLow = 0x0002, EdgeMedium = 0x0004, EdgeHigh = 0x0008,
            CenterNone = 0x0010, CenterLow = 0x0020, CenterMedium = 0x0040, CenterHigh = 0x0080,
            CenterRed = 0x0100,									// if none, ignore centerline lights
            AlternatePrecision = 0x0200,							// precision markings on alternate threshold
            LeadingZeroIdent = 0x0400,							// Runway number markings have leading zero
            NoThreshHoldEndArrows = 0x0800
        }
        [Flags]
        public enum RunwayMarkingFlags
        {
            Edges = 0x0001,			   // Display edges
            Threshold = 0x0002,			   // Displayed displaced threshold
            FixedDistance = 0x0004,		   // Fixed-distance markings at 500', 1000', 1500', 2000', 2500'
            TouchDown = 0x0008,			   // Touchdown zone markings
            Dashes = 0x0010,			   // Dashed extension of centerline
            Ident = 0x0020,				   // Runway number
            Precision = 0x0040,			   // Precision markings
            EdgePavement = 0x0080,		   // Paved edges on non-hard surface runway
            SingleEnd = 0x0100,			   // Single-Ended runway
            PrimaryClosed = 0x0200,		   // Primary end is closed
            SecondaryClosed = 0x0400,	   // Secondary end is closed
            PrimaryStol = 0x0800,		   // Primary end is STOL-approved
            SecondaryStol = 0x1000,		   // Secondary end is STOL-approved
            AlternateThreshHold = 0x2000,  // Displayed alternate displaced threshold
            AlternateFixedDistance = 0x4000, // Displayed alternate fixed-distance markings
            AlternateTouchDown = 0x8000	// Displayed alternate touch-down zone markings
        }

        [Flags]
        public enum RunwayPatternFlags
        {
            PrimaryTakeOff = 0x0001,
            PrimaryLanding = 0x0002,
            PrimaryPatternLeft = 0x0004,	// Left downwind for runway pointing north-south
            PrimaryPatternRight = 0x0008,	// Right downwind for runway pointing north-south
            SecondaryTakeOff = 0x0010,
            SecondaryLanding = 0x0020,
            SecondaryPatternLeft = 0x0040,	// Left downwind for runway pointing north-south
            SecondaryPatternRight = 0x0080	// Right downwind for runway pointing north-south
        }
        #endregion

        #region Properties
        public string FullName { get; private set; }
        public string PrimaryName { get; private set; }
        public string SecondaryName { get; private set; }
        public RunwaySurface SurfaceType { get; private set; }
        public int PrimaryNumber { get; private set; }
        public FSRunwayDesignator PrimaryDesignator { get; private set; }
        public int SecondaryNumber { get; private set; }
        public FSRunwayDesignator SecondaryDesignator { get; private set; }
        public string PrimaryILSIdent { get; private set; }
        public string SecondaryILSIdent { get; private set; }
        public double Longitude { get; private set; }
        public double Latitude { get; private set; }
        public double Altitude { get; private set; }
        public double Length { get; private set; }
        public double Width { get; private set; }
        public double Heading { get; private set; }
        public double PatternAltitude { get; private set; }
        public RunwayMarkingFlags MarkingFlags { get; private set; }
        public RunwayLightFlags LightFlags { get; private set; }
        public RunwayPatternFlags PatternFlags { get; private set; }

        public AirportOffsetThreshold Threshold { get; private set; }
        public AirportOffsetThreshold PrimaryThreshold { get; private set; }
        public AirportOffsetThreshold SecondaryThreshold {  get; private set; }

        #endregion

        #region Constructor
        public SubRecordAirportRunway(AirportRecord parent, ushort id, int size, long fileOffset) :
            base(parent, id, size, fileOffset)
        {
            _subRecordName = "Runway";
            _offsetRecords = new List<object>();
        }
        #endregion

        #region Methods
        public void Read(BinaryReader fileReader, int nbToRead)
        {
            // End of this sub-record's body: the caller has already consumed the 6-byte header and
            // passes Size - 6.
            var pos = fileReader.BaseStream.Position + nbToRead;

            // The reads below follow the on-disk field order; moving any of them shifts every
            // later field.
            SurfaceType = (RunwaySurface)fileReader.ReadUInt16();

            PrimaryNumber = (int)fileReader.ReadByte();
            PrimaryDesignator = (FSRunwayDesignator)fileReader.ReadByte();
            SecondaryNumber = (int)fileReader.ReadByte();
            SecondaryDesignator = (FSRunwayDesignator)fileReader.ReadByte();

            var designPriamry = PrimaryDesignator.Description();

            // PrimaryNumber 9 formats as "09" with D2, followed by the designator's Description();
            // the full name joins both ends with " - ".
            _subRecordName = $"Runway {PrimaryNumber:D2}{PrimaryDesignator.Description()} - {SecondaryNumber:D2}{SecondaryDesignator.Description()}";
            FullName = _subRecordName;
            PrimaryName = $"{PrimaryNumber:D2}{designPriamry}";
            SecondaryName = $"{SecondaryNumber:D2}{SecondaryDesignator.Description()}";

            // ILS idents are decoded unshifted, unlike the airport ICAO codes.
            PrimaryILSIdent = Utility.DwordToICAO(fileReader.ReadUInt32(), false);
            SecondaryILSIdent = Utility.DwordToICAO(fileReader.ReadUInt32(), false);

            Longitude = Utility.IntToLongitude(fileReader.ReadUInt32());
            Latitude = Utility.IntToLatitude(fileReader.ReadUInt32());
            // Thousandths to whole units, as in the airport header.
            Altitude = fileReader.ReadInt32() / 1000.0;

            
            Length = fileReader.ReadSingle();
            Width = fileReader.ReadSingle();
            Heading = fileReader.ReadSingle();
            PatternAltitude = fileReader.ReadSingle();
            MarkingFlags = (RunwayMarkingFlags)fileReader.ReadUInt16();

            var secUnknown = fileReader.ReadByte();
            var secHasApproach = fileReader.ReadByte();

            fileReader.ReadBytes(24); //unknown

            fileReader.ReadBytes(16); //NAVAIDs

            // The fixed part of the body ends here, 90 bytes after the header.
            fileReader.ReadBytes(4);

            // Nested records share the 6-byte id-and-size header; the loop reads it here and each
            // case consumes the rest.
            while (fileReader.BaseStream.Position < pos)
            {
                var recordId = (RunwayRecordType)fileReader.ReadUInt16();
                var recordSize = fileReader.ReadInt32();
                switch (recordId)
                {
                    case RunwayRecordType.OffsetThresholdPrim:
                        try
                        {
                            var threshold = new AirportOffsetThreshold(this);
                            // Rewinds to the nested header, because AirportOffsetThreshold.Read
                            // seeks to this offset, reads id and size itself and ends at offset
                            // plus size.
                            threshold.OffsetThresholdFileOffset = fileReader.BaseStream.Position - 6;
                            threshold.Read(fileReader);
                            _offsetRecords.Add(threshold);
                            // With several primary threshold records the last one read is kept
                            // here, while _offsetRecords keeps them all.
                            this.PrimaryThreshold = threshold;
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    case RunwayRecordType.OffsetThresholdSec:
                        try
                        {
                            var threshold = new AirportOffsetThreshold(this);
                            threshold.OffsetThresholdFileOffset = fileReader.BaseStream.Position - 6;
                            threshold.Read(fileReader);
                            _offsetRecords.Add(threshold);
                            this.SecondaryThreshold = threshold;
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    default:
                        // Skips the body of any other nested record by its declared size, which
                        // includes the 6 header bytes already read.
                        fileReader.ReadBytes(recordSize - 6);
                        break;
                }
            }

            // Leaves the stream at the body end even when a nested record ran past it.
            fileReader.BaseStream.Position = pos;
        }
        #endregion
    }
}
