/*
 * Reads one parking spot from a parking sub-record: a packed 32-bit flags word, radius, heading,
 * four tee offsets, position, a variable list of 4-byte airline codes and 20 trailing bytes. The
 * spot has no size field, so the stream is left right after it and the caller reads the next spot
 * from there; each spot spans 56 bytes plus 4 per airline code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AcarsLib.SimObjects.BglReader.Utils;

namespace AcarsLib.SimObjects.BglReader.Records
{
	public class AirportTaxiWayParking : NodeData
	{
		#region Fields
		private SubRecordAirportTaxiwayParking _parent;
		#endregion
		#region Properties
		public long TaxiParkingOffset { get; private set; }
		public uint Flags { get; private set; }
		public int Number { get; private set; }
		public FsGateType ParkingType { get; private set; }
		public TaxiwayParkingName ParkingName { get; private set; }
		public double Radius { get; private set; }
		public double Heading { get; private set; }
		public double TeeOffset1 { get; private set; }
		public double TeeOffset2 { get; private set; }
		public double TeeOffset3 { get; private set; }
		public double TeeOffset4 { get; private set; }
		public double Longitude { get; private set; }
		public double Latitude { get; private set; }
		public List<string> AirlineCodes { get; private set; }
		#endregion
		
		#region Constructor
		public AirportTaxiWayParking(SubRecordAirportTaxiwayParking parent)
		{
			_parent = parent;
		}
		#endregion

		#region Methods
		public void Read(BinaryReader fileReader)
		{
			this.TaxiParkingOffset = fileReader.BaseStream.Position;

			AirlineCodes = new List<string>();
			Flags = fileReader.ReadUInt32();
			// Flags layout: bits 24-31 airline count, 12-23 number, 8-11 type, 0-5 name;
			// 0x01005203 gives 1 airline, number 5, type 2, name 3.
			var nbAirlines = (Flags >> 24) & 0xff;
			Number = (int)(Flags >> 12) & 0xfff;
			ParkingType = (FsGateType)((Flags >> 8) & 0x000f);
			ParkingName = (TaxiwayParkingName)(Flags & 0x003f);

			Radius = fileReader.ReadSingle();
			Heading = fileReader.ReadSingle();
			TeeOffset1 = fileReader.ReadSingle();
			TeeOffset2 = fileReader.ReadSingle();
			TeeOffset3 = fileReader.ReadSingle();
			TeeOffset4 = fileReader.ReadSingle();
			Longitude = Utility.IntToLongitude(fileReader.ReadUInt32());
			Latitude = Utility.IntToLatitude(fileReader.ReadUInt32());

			for (var i = 0; i < nbAirlines; i++)
			{
				var airline = System.Text.Encoding.ASCII.GetString(fileReader.ReadBytes(4));
				// Codes shorter than four characters are NUL-padded; the padding is cut off here.
				var nul = airline.IndexOf('\0');
				if (nul >= 0)
					airline = airline.Substring(0, nul);

				AirlineCodes.Add(airline);
			}
			fileReader.ReadBytes(20);

		}
		#endregion
	}
}
