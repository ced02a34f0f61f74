using System;
using System.Collections.Generic;
using System.IO;
using AcarsLib.SimObjects.BglReader.Utils;

namespace AcarsLib.SimObjects.BglReader
{
    /// <summary>
    /// Signifies a single section of a bgl file. Is a container for subsections which are containers of records
    /// </summary>
    public class Section : NodeData
    {
        /// <summary>
        /// The sections offset in the file
        /// </summary>
        public long SectionFileOffset { get; private set; }

        /// <summary>
        /// The type of the section
        /// </summary>
        public SectionType BglType { get; private set; }

        /// <summary>
        /// The section size
        /// </summary>
        public uint SectionSize { get; private set; }

        /// <summary>
        /// Seed for the size of all subsections within the section
        /// </summary>
        public uint SubSectionSizeSeed { get; private set; }

        /// <summary>
        /// The number of subsections within the section
        /// </summary>
        public int NbSubSections { get; private set; }

        /// <summary>
        /// The offset of the first subsection
        /// </summary>
        public long FirstSubSectionFileOffset { get; private set; }

        /// <summary>
        /// List of the subsections within the section
        /// </summary>
        public List<SubSection> SubSections { get; private set; }

        public override IReadOnlyList<NodeData> ChildNodes => SubSections;

        /// <summary>
        /// Initializes a new instance of the <see cref="Section"/> class.
        /// </summary>
        public Section()
        {
            SubSections = new List<SubSection>();
        }

        /// <summary>
        /// Cleans up and disposes all the data
        /// </summary>
        protected override void disposeData()
        {
            foreach (SubSection subSection in SubSections)
            {
                subSection.Dispose();
            }
            SubSections.Clear();
        }

        /// <summary>
        /// Reads this section from a file
        /// </summary>
        /// <param name="fileReader"></param>
        public void Read(BinaryReader fileReader)
        {
            SectionFileOffset = fileReader.BaseStream.Position;
            uint tempType = fileReader.ReadUInt32();
            if (Enum.GetName(typeof(SectionType), tempType) == null)
            {
                throw new IOException("Invalid section type.");
            }

            BglType = (SectionType)tempType;
            SubSectionSizeSeed = fileReader.ReadUInt32();
            NbSubSections = fileReader.ReadInt32();
            FirstSubSectionFileOffset = fileReader.ReadUInt32();
            SectionSize = fileReader.ReadUInt32();
            // Bit 16 of the seed decides entry size: set gives (0x50000 >> 14) = 20 bytes, clear
            // gives 0x40000 >> 14 = 16 bytes.
            uint tempSubSectionSize = (SubSectionSizeSeed & 0x10000 | 0x40000) >> 14;
            // The section size must equal entry count times entry size, e.g. 3 entries of 16 bytes
            // need SectionSize 48.
            if (NbSubSections * tempSubSectionSize != SectionSize)
            {
                throw new IOException("Section size discrepency");
            }
        }

        /// <summary>
        /// Reads all the subsections within the file too
        /// </summary>
        /// <param name="fileReader"></param>
        public void ReadSubSections(BinaryReader fileReader)
        {
            // Jumps to the subsection table; the stream position left by section reading does not
            // matter.
            fileReader.BaseStream.Position = FirstSubSectionFileOffset;
            for (int i = 0; i < NbSubSections; i++)
            {
                // Stops adding entries once the position passes SectionSize past the table start;
                // the loop still runs NbSubSections times.
                if (fileReader.BaseStream.Position - FirstSubSectionFileOffset <= SectionSize)
                {
                    SubSection s = new SubSection
                    {
                        ParentSection = this
                    };
                    s.Read(fileReader);
                    SubSections.Add(s);
                }
            }
        }
    }
}
