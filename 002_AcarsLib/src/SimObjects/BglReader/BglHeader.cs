using System.Collections.Generic;
using System.IO;
using AcarsLib.SimObjects.BglReader.Utils;

namespace AcarsLib.SimObjects.BglReader
{
    /// <summary>
    /// Used to read the header of a BGL file
    /// </summary>
    public class BglHeader
    {
        private uint[] m_unknownData;
        private ulong m_unknownData2;

        /// <summary>
        /// The signature of the BGL file
        /// </summary>
        public uint Signature { get; private set; }

        /// <summary>
        /// The second header delimiter
        /// </summary>
        public uint Signature2 { get; private set; }

        /// <summary>
        /// List of QMIDs
        /// </summary>
        public List<Qmid> QmidList { get; private set; }

        /// <summary>
        /// The total number of sections the header says the file has
        /// </summary>
        public int NbSections { get; private set; }

        /// <summary>
        /// The size of the header
        /// </summary>
        public int HeaderSize { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BglHeader"/> class.
        /// </summary>
        public BglHeader()
        {
            QmidList = new List<Qmid>();
        }

        /// <summary>
        /// Read the specified BGL file
        /// </summary>
        public void Read(BinaryReader fileReader)
        {
            Signature = fileReader.ReadUInt32();
            // Rejects the file before reading anything else, so a non-BGL file throws IOException
            // rather than returning junk sections.
            if (Signature != 0x19920201)
                throw new IOException("Not a BGL file.");

            HeaderSize = fileReader.ReadInt32();

            // Eight bytes kept but not interpreted; they must still be read to reach the second
            // signature.
            m_unknownData2 = fileReader.ReadUInt64();

            Signature2 = fileReader.ReadUInt32();
            if (Signature2 != 0x08051803)
                throw new IOException("Invalid FS file version.");

            NbSections = fileReader.ReadInt32();

            // Eight uints read so the stream is left at the end of the header, where the first
            // section entry starts.
            m_unknownData = new uint[8];
            for (int index = 0; index < m_unknownData.Length; index++)
            {
                m_unknownData[index] = fileReader.ReadUInt32();
            }
        }
    }
}
