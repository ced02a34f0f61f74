/*
 * Parses one airport record of a BGL file: a fixed header with counts, airport and tower
 * positions, magnetic variation and identifiers, followed by sub-records read until the declared
 * record end. Each sub-record is dispatched by its id to a class that reads its own body. The
 * stream is then forced to that sub-record's end, so unknown ids are skipped and a body that reads
 * too few bytes does not shift the next header. Runways go to Runways, starts to SubRecords, the
 * name to Name and parking to Parking, and every recognized sub-record is also appended to
 * ChildNodes in file order.
 */
using System.Collections.Generic;
using System.IO;
using NLog;
using AcarsLib.SimObjects.BglReader.Utils;

namespace AcarsLib.SimObjects.BglReader.Records
{
    public class AirportRecord : Record
    {
		public enum FuelAvailabilityEnum
		{
            No = 0,
            Unknown,
            PriorRequest,
            Yes
        }

        #region Fields
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private bool _isEx1;
        /// <summary>
        /// Appended to by Read and never cleared, so Read is meant to run once per instance; a
        /// second call would list every sub-record again.
        /// </summary>
        private readonly List<NodeData> _childNodes = new List<NodeData>();
        
        #endregion

        #region Properties
        public ushort Id { get; set; }
        public int Size { get; set; }
        public int NbRunways { get; set; }
        public int NbComs { get; set; }
        public int NbStarts { get; set; }
        public int NbApproaches { get; set; }
        public int NbAprons { get; set; }
        public int NbHelipads { get; set; }
        public double Longitude { get; private set; }
        public double Latitude { get; private set; }
        public double Altitude { get; private set; }
        public double TowerLongitude { get; private set; }
        public double TowerLatitude { get; private set; }
        public double TowerAltitude { get; private set; }
        public string Icao { get; private set; }
        public string RegionIdent { get; private set; }
        public double TrafficScalar { get; private set; }
        public double MagneticVariation { get; private set; }
        public bool HasJetFuel { get; private set; }
        public bool HasAvGas { get; private set; }
        public string AirportName { get; set; }
        public List<AirportSubRecord> SubRecords { get; private set; }
        public List<SubRecordAirportRunway> Runways { get; private set; }
        /// <summary>
        /// Assigned only in Read when a parking sub-record is found, so it is null for an airport
        /// without one.
        /// </summary>
        public List<AirportTaxiWayParking> Parking { get; private set; }
        public Dictionary<string, FuelAvailabilityEnum> FuelAvailability { get; private set; }

        /// <summary>
        /// Every sub-record read, in file order: name, runways, starts, parking groups, delete.
        /// </summary>
        public override IReadOnlyList<NodeData> ChildNodes => _childNodes;
        #endregion

        #region Constructor
        public AirportRecord(ISubSection parent) : base(parent)
        {
            _isEx1 = true;
            FuelAvailability = new Dictionary<string, FuelAvailabilityEnum>();

            SubRecords = new List<AirportSubRecord>();
            Runways = new List<SubRecordAirportRunway>();

        }
        #endregion

        #region Methods
        public override void Read(BinaryReader fileReader)
        {
            this.RecordFileOffset = fileReader.BaseStream.Position;

            this.Id = fileReader.ReadUInt16();
            this.Size = fileReader.ReadInt32();

            // Size counts the whole record including the 6-byte id and size header already
            // consumed; a record at 5000 with Size 400 is at 5006 here and ends at 5400.
            var recordEnd = fileReader.BaseStream.Position + this.Size - 6;
            this.NbRunways = fileReader.ReadByte();
            this.NbComs = fileReader.ReadByte();
            this.NbStarts = fileReader.ReadByte();
            this.NbApproaches = fileReader.ReadByte();
            this.NbAprons = fileReader.ReadByte();
            this.NbHelipads = fileReader.ReadByte();
            this.Longitude = Utility.IntToLongitude(fileReader.ReadUInt32());
            this.Latitude = Utility.IntToLatitude(fileReader.ReadUInt32());
            // Altitudes are stored as signed integers in thousandths, so 152400 becomes 152.4.
            this.Altitude = fileReader.ReadInt32() / 1000.0;

            this.TowerLongitude = Utility.IntToLongitude(fileReader.ReadUInt32());
            this.TowerLatitude = Utility.IntToLatitude(fileReader.ReadUInt32());
            this.TowerAltitude = fileReader.ReadInt32() / 1000.0;

            MagneticVariation = fileReader.ReadSingle();
            // Folds values above 180 down by 360, so a stored 355 becomes -5 while 10 stays 10.
            if (MagneticVariation > 180)
                MagneticVariation -= 360;

            this.Icao = Utility.DwordToICAO(fileReader.ReadUInt32(), true);
            // Name starts as the ICAO code and is replaced if a name sub-record follows.
            Name = Icao;
            this.RegionIdent = Utility.DwordToICAO(fileReader.ReadUInt32(), true);

            fileReader.ReadUInt32(); //something about fuel and runway

            // Probes for an extended header: a nonzero second byte keeps these 4 bytes consumed;
            // otherwise the stream is rewound so the next 12 bytes are read from where the probe
            // began.
            var extendedHeader = fileReader.ReadBytes(4);

            _isEx1 = false;
            if (extendedHeader[1] != 0)
                _isEx1 = true;
            else
                fileReader.BaseStream.Position -= 4;

            fileReader.ReadBytes(12); //4 velocity, 4 rating, 4 unknown

            // Driven by byte position, not by the header counts, so it stops at recordEnd whatever
            // the counts say.
            while (fileReader.BaseStream.Position < recordEnd)
            {
                var subRecordOffset = fileReader.BaseStream.Position;
                var subRecordId = fileReader.ReadUInt16();
                var subRecordSize = fileReader.ReadInt32();
                // Sub-record sizes also include their 6-byte header, so this equals
                // subRecordOffset plus subRecordSize; each reader is given subRecordSize - 6 as
                // its body length.
                long subRecordEnd = fileReader.BaseStream.Position + subRecordSize - 6;

                switch (subRecordId)
                {
                    case 4:
                    case 62:
                    case 206:
                        var runwaySubRecord = new SubRecordAirportRunway(this, subRecordId, subRecordSize, subRecordOffset);
                        runwaySubRecord.Read(fileReader, subRecordSize - 6);
                        Runways.Add(runwaySubRecord);
                        _childNodes.Add(runwaySubRecord);
                        break;
                    case 17:
                        var startSubRecord = new SubRecordAirportStart(this, subRecordId, subRecordSize, subRecordOffset);
                        startSubRecord.Read(fileReader, subRecordSize - 6);
                        SubRecords.Add(startSubRecord);
                        _childNodes.Add(startSubRecord);
                        break;
                    case 25:
                        var nameSubRecord = new SubRecordAirportName(this, subRecordId, subRecordSize, subRecordOffset);
                        nameSubRecord.Read(fileReader, subRecordSize - 6);
                        this.Name = nameSubRecord.Name;
                        _childNodes.Add(nameSubRecord);
                        break;

                    case 61:
                    case 231:
                        var parkingSubRecord = new SubRecordAirportTaxiwayParking(this, subRecordId, subRecordSize, subRecordOffset);
                        parkingSubRecord.Read(fileReader, subRecordSize - 6);
                        // Each parking sub-record replaces the list, so Parking holds only the
                        // last one read while ChildNodes keeps every one.
                        Parking = parkingSubRecord.TaxiwayParkings;
                        _childNodes.Add(parkingSubRecord);
                        break;
                    case 51:
                        // A delete record: the airport replaces the default one.
                        _childNodes.Add(new SubRecordAirportDelete(this, subRecordId, subRecordSize, subRecordOffset));
                        break;
                }
                // Moves to the declared boundary whatever the case consumed; ids with no case are
                // skipped here.
                fileReader.BaseStream.Position = subRecordEnd;
            }
            // Leaves the stream exactly at the record end for the caller, even when the last
            // sub-record's boundary lay past it.
            fileReader.BaseStream.Position = recordEnd;

        }
        #endregion
    }
}
