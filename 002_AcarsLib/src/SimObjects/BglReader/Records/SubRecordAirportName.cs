/*
 * Reads an airport's name sub-record as UTF-8 text with NUL bytes removed and copies it into the
 * owning record's Name and AirportName.
 */
using System;
using System.IO;
using System.Text;

namespace AcarsLib.SimObjects.BglReader.Records
{
    public class SubRecordAirportName : AirportSubRecord
    {
        public string Name { get; private set; }
        public SubRecordAirportName(AirportRecord parent, ushort id, int size, long fileOffset) :
            base(parent, id, size, fileOffset)
        {
            _subRecordName = "Name";
        }
        public void Read(BinaryReader fileReader, int nbToRead)
        {

            var pos = fileReader.BaseStream.Position + nbToRead;

            // Reads Size - 6 bytes, the same count AirportRecord passes as nbToRead, and the final
            // seek still lands on the body end.
            var val = fileReader.ReadBytes(Size -6);
            Name = System.Text.Encoding.UTF8.GetString(val).Replace("\0","");
            _parent.Name = Name;
            _parent.AirportName = Name;

            fileReader.BaseStream.Position = pos;
        }
    }
}
