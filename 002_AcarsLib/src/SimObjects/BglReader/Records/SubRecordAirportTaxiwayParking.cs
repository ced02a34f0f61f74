/*
 * Reads a parking sub-record: a 16-bit count followed by that many parking spots, read one after
 * another by AirportTaxiWayParking because the spots carry no size of their own. The spots become
 * ChildNodes, and the stream is finally set to the body end given by the caller.
 */
using System.Collections.Generic;
using System.IO;
using AcarsLib.SimObjects.BglReader.Utils;

namespace AcarsLib.SimObjects.BglReader.Records
{
    public class SubRecordAirportTaxiwayParking : AirportSubRecord
    {
        #region Properties
        public int NbTaxiwayParking { get; private set; }
        public List<AirportTaxiWayParking> TaxiwayParkings { get; private set; }
        public override IReadOnlyList<NodeData> ChildNodes => TaxiwayParkings;
        #endregion

        #region Constructor
        public SubRecordAirportTaxiwayParking(AirportRecord parent, ushort id, int size, long fileOffset) :
            base(parent, id, size, fileOffset)
        {
            _subRecordName = "Taxiway Parking";
            this.TaxiwayParkings = new List<AirportTaxiWayParking>();
        }
        #endregion

        #region Methods
        public void Read(BinaryReader fileReader, int nbToRead)
        {
            var pos = fileReader.BaseStream.Position + nbToRead;

            // A count of zero or a negative value reads no spots.
            NbTaxiwayParking = (int)fileReader.ReadInt16();
            for(int i = 0; i < NbTaxiwayParking; i++)
            {
                var taxiWayParking = new AirportTaxiWayParking(this);
                taxiWayParking.Read(fileReader);

                TaxiwayParkings.Add(taxiWayParking);
            }

            fileReader.BaseStream.Position = pos;
        }
        #endregion
    }
}
