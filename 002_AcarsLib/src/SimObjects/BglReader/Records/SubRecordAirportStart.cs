/*
 * Reads a runway start-position sub-record: runway number, a flags byte, position, altitude and
 * heading, and derives the start's designator, type and display name from them. The stream is then
 * set to the body end passed in by the caller.
 */
using System;
using System.IO;
using AcarsLib.Enums.Extensions;
using AcarsLib.SimObjects.BglReader.Utils;

namespace AcarsLib.SimObjects.BglReader.Records
{
    public class SubRecordAirportStart : AirportSubRecord
    {
        #region Enumerations
        public enum RunwayStartType
        {
            Runway = 1, Water = 2, Helipad = 3
        }
        #endregion
        #region Fields
        /// <summary>
        /// Public field rather than property; Read sets it from the low nibble of Flags.
        /// </summary>
        public FSRunwayDesignator StartDesignator;
        #endregion
        #region Properties
        public int RunwayNumber { get; private set; }
        public byte Flags { get; private set; }
        public double StartLongitude { get; private set; }
        public double StartLatitude { get; private set; }
        public double StartAltitude { get; private set; }
        public double StartHeading { get; private set; }
        public RunwayStartType StartType { get; private set; }

        /// <summary>
        /// The runway end the start is on, named like SubRecordAirportRunway.PrimaryName ("09L").
        /// </summary>
        public string DisplayLabel => $"{RunwayNumber:D2}{StartDesignator.Description()}";
        #endregion

        #region Constructor
        public SubRecordAirportStart(AirportRecord parent, ushort id, int size, long fileOffset) :
            base(parent, id, size, fileOffset)
        {
            _subRecordName = "Start";
        }
        #endregion

        #region Methods
        public void Read(BinaryReader fileReader, int nbToRead)
        {
            // The fixed body read below is 18 bytes; anything beyond it up to nbToRead is skipped
            // by the final seek.
            var pos = fileReader.BaseStream.Position + nbToRead;

            RunwayNumber = (int)fileReader.ReadByte();
            Flags = fileReader.ReadByte();
            StartLongitude = Utility.IntToLongitude(fileReader.ReadUInt32());
            StartLatitude = Utility.IntToLatitude(fileReader.ReadUInt32());
            StartAltitude = fileReader.ReadInt32() / 1000.0;
            StartHeading = fileReader.ReadSingle();

            // Flags packs two nibbles: the low one is the designator, the high one the start type,
            // so 0x12 gives designator 2 and type 1, Runway.
            StartDesignator = (FSRunwayDesignator)(Flags & 0x0f);
            StartType = (RunwayStartType)((Flags & 0xf0) >> 4);
            _subRecordName = "Start " + RunwayNumber.ToString("D2") + StartDesignator.Description();
            fileReader.BaseStream.Position = pos;
        }
        #endregion
    }
}
