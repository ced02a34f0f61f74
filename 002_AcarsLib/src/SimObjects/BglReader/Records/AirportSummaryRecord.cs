/*
 * Parses a compact airport summary record: a flags word, position, ICAO and region identifiers,
 * magnetic variation, a maximum runway length and a runway heading. Unlike AirportRecord it reads
 * no sub-records and marks itself as unable to have children. After the fixed fields the stream is
 * moved to the declared record end, so any trailing bytes are skipped.
 */
using System.Collections.Generic;
using System.IO;
using AcarsLib.SimObjects.BglReader.Utils;

namespace AcarsLib.SimObjects.BglReader.Records
{
    public class AirportSummaryRecord : Record
    {
        #region Properties
        public ushort Id { get; set; }
        public int Size { get; set; }
        public double Longitude { get; private set; }
        public double Latitude { get; private set; }
        public double Altitude { get; private set; }
        public string Icao { get; private set; }
        public string RegionIdent { get; private set; }
        public double MagneticVariation { get; private set; }
        public double MaxRunwayLength { get; private set; }
        public double RunwayHeading { get; private set; }
        public ushort Flags { get; set; }
        public Dictionary<string, AirportRecord.FuelAvailabilityEnum> FuelAvailability { get; private set; }
        #endregion

        #region Constructor
        public AirportSummaryRecord(ISubSection parent) : base(parent)
        {
            FuelAvailability = new Dictionary<string, AirportRecord.FuelAvailabilityEnum>();
            CannotHaveChildren = true;
        }
        #endregion

        #region Methods
        public override void Read(BinaryReader fileReader)
        {
            this.RecordFileOffset = fileReader.BaseStream.Position;

            this.Id = fileReader.ReadUInt16();
            this.Size = fileReader.ReadInt32();

            // Size includes the 6-byte header already read, so the end is the record start plus
            // Size.
            var recordEnd = fileReader.BaseStream.Position + this.Size - 6;

            this.Flags = fileReader.ReadUInt16();

            this.Longitude = Utility.IntToLongitude(fileReader.ReadUInt32());
            this.Latitude = Utility.IntToLatitude(fileReader.ReadUInt32());
            this.Altitude = fileReader.ReadInt32() / 1000.0;

            this.Icao = Utility.DwordToICAO(fileReader.ReadUInt32(), true);
            Name = Icao;
            this.RegionIdent = Utility.DwordToICAO(fileReader.ReadUInt32(), true);
            MagneticVariation = fileReader.ReadSingle();
            // Folds values above 180 down by 360, so 350 becomes -10.
            if (MagneticVariation > 180)
                MagneticVariation -= 360;

            this.MaxRunwayLength = fileReader.ReadSingle();
            this.RunwayHeading = fileReader.ReadSingle();
            
            fileReader.ReadUInt32(); //unknown

            // Moves to the declared end, so bytes after the 46 read here are skipped.
            fileReader.BaseStream.Position = recordEnd;
        }
        #endregion
    }
}
