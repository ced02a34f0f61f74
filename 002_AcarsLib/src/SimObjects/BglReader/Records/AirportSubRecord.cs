/*
 * Common base for airport sub-records: keeps the owning AirportRecord, the id, size and file
 * offset from the sub-record header, and a display name that derived readers set.
 */
using AcarsLib.SimObjects.BglReader.Utils;

namespace AcarsLib.SimObjects.BglReader.Records
{
    public class AirportSubRecord : NodeData
    {
        #region Fields
        protected AirportRecord _parent;
        protected string _subRecordName;
        #endregion

        #region Properties
        public long SubRecordFileOffset { get; protected set; }
        public ushort Id { get; private set; }
        /// <summary>
        /// Includes the 6-byte header, so the body length is Size - 6.
        /// </summary>
        public int Size { get; private set; }
        #endregion

        #region Constructor
        public AirportSubRecord(AirportRecord parent, ushort id, int size, long fileOffset)
        {
            _parent = parent;
            Id = id;
            Size = size;
            SubRecordFileOffset = fileOffset;
            _subRecordName = string.Empty;
        }
        #endregion
    }
}
