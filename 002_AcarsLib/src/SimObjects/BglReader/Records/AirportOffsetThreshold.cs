/*
 * Reads an offset-threshold record nested inside a runway sub-record, starting from a file offset
 * that the runway reader sets beforehand.
 */
using System.IO;

namespace AcarsLib.SimObjects.BglReader.Records
{
	public class AirportOffsetThreshold
	{
		#region Fields
		private SubRecordAirportRunway _parent;
		#endregion
		#region Properties
		public int Id { get; set; }
		public int Size { get; set; }
		public long OffsetThresholdFileOffset { get; set; }
		public SubRecordAirportRunway.RunwaySurface SurfaceType { get; private set; }
		public double Length { get; private set; }
		public double Width { get; private set; }

		#endregion
		#region Constructor
		public AirportOffsetThreshold(SubRecordAirportRunway parent)
		{
			_parent = parent;
		}
		#endregion
		#region Methods
		public void Read(BinaryReader fileReader)
		{
			// Seeks to the record header itself, so OffsetThresholdFileOffset must point at the id
			// field, not past it.
			fileReader.BaseStream.Position = OffsetThresholdFileOffset;

			this.Id = fileReader.ReadUInt16();
			this.Size = fileReader.ReadInt32();

			this.SurfaceType = (SubRecordAirportRunway.RunwaySurface)fileReader.ReadUInt16();

			fileReader.ReadBytes(16); //unknown
			this.Length = fileReader.ReadSingle();
			this.Width = fileReader.ReadSingle();

			// Jumps by the declared Size, so any bytes after Width are skipped; offset 1000 with
			// Size 32 leaves the stream at 1032.
			fileReader.BaseStream.Position = OffsetThresholdFileOffset + this.Size;
		}
		#endregion
	}
}
