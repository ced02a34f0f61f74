namespace AcarsLib.SimObjects.BglReader.Records
{
    /// <summary>
    /// Delete sub-record (id 0x33): the airport deletes parts of the default airport, so it is an
    /// add-on. Its body is not needed.
    /// </summary>
    public class SubRecordAirportDelete : AirportSubRecord
    {
        public SubRecordAirportDelete(AirportRecord parent, ushort id, int size, long fileOffset) :
            base(parent, id, size, fileOffset)
        {
            _subRecordName = "Delete";
        }
    }
}
