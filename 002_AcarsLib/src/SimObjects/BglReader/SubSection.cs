/*
 * Reads one entry of a BGL section's subsection table, then the records that entry points to.
 * Section.ReadSubSections sets ParentSection and places the stream at each entry before calling
 * Read, and BglReader calls ReadRecords only after every section's entries are read. ReadRecords
 * therefore seeks back to DataFileOffset itself. The parent's BglType decides whether the entry
 * carries a record count and which records are built. The parent's SubSectionSizeSeed fixes the
 * entry length. Records are exposed as ChildNodes, and disposal disposes each record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AcarsLib.SimObjects.BglReader.Records;
using AcarsLib.SimObjects.BglReader.Utils;
using NLog;

namespace AcarsLib.SimObjects.BglReader
{
    /// <summary>
    /// Represents a subsection of the bgl file. A container for records within a section
    /// </summary>
    public class SubSection : NodeData, ISubSection
    {
        /// <summary>
        /// An unknown data member
        /// </summary>
        private uint m_unknownData;

        /// <summary>
        /// The file offset to this subsection in the file
        /// </summary>
        public long DataFileOffset { get; protected set; }

        /// <summary>
        /// The file offset to the end of this subsection within the file
        /// </summary>
        public long SubSectionFileOffset { get; protected set; }

        /// <summary>
        /// The QMID of the subsection
        /// </summary>
        public Qmid Qmid { get; protected set; }

        /// <summary>
        /// The number of records within this subsection
        /// </summary>
        public int NbRecords { get; protected set; }

        /// <summary>
        /// The size of the data containe within this subsection
        /// </summary>
        public uint SubSectionSize { get; protected set; }

        /// <summary>
        /// The section that this subsection belongs to
        /// </summary>
        public Section ParentSection { get; set; }

        /// <summary>
        /// A secondary QMID (yep not sure usage)
        /// </summary>
        public Qmid SubSectionQmid
        {
            // SubSectionQmid and Qmid are one stored value; setting either changes both.
            get => Qmid;
            set => Qmid = value;
        }

        /// <summary>
        /// Bgl section type of the subsection
        /// </summary>
        public SectionType SectionBglType => ParentSection.BglType;

        
        public List<Record> Records { get; set; }

        /// <summary>
        /// Child nodes are the same list as Records, so records added in ReadRecords appear here
        /// too.
        /// </summary>
        public override IReadOnlyList<NodeData> ChildNodes => Records;

        /// <summary>
        /// Creates a new instance of this class
        /// </summary>
        public SubSection()
        {
            Records = new List<Record>();
        }

        /// <summary>
        /// Disposes the class
        /// </summary>
        protected override void disposeData()
        {
            // Each record is disposed but stays in the list; only Section.disposeData clears its
            // own list of subsections.
            foreach (Record r in Records)
            {
                r.Dispose();
            }
        }

        /// <summary>
        /// Reads this subsection from a file
        /// </summary>
        /// <param name="fileReader"></param>
        public void Read(BinaryReader fileReader)
        {
            // The entry's start is kept so the stream can be moved to the next entry at the end,
            // whatever number of fields was read.
            SubSectionFileOffset = fileReader.BaseStream.Position;
            m_unknownData = fileReader.ReadUInt32(); // studio build 86530, probably divider until subsection real size

            // These terrain, seasonal and photo types read no count here, so NbRecords starts at
            // zero; unless the 20-byte case below reads one, ReadRecords returns without reading
            // data.
            if (ParentSection.BglType == SectionType.TerrainIndex ||
                ParentSection.BglType == SectionType.TerrainElevation ||
                ParentSection.BglType == SectionType.TerrainLandClass ||
                ParentSection.BglType == SectionType.TerrainWaterClass ||
                ParentSection.BglType == SectionType.PopulationDensity ||
                ParentSection.BglType == SectionType.TerrainRegion ||
                ParentSection.BglType == SectionType.TerrainSeasonJan ||
                ParentSection.BglType == SectionType.TerrainSeasonFeb ||
                ParentSection.BglType == SectionType.TerrainSeasonMar ||
                ParentSection.BglType == SectionType.TerrainSeasonApr ||
                ParentSection.BglType == SectionType.TerrainSeasonMay ||
                ParentSection.BglType == SectionType.TerrainSeasonJun ||
                ParentSection.BglType == SectionType.TerrainSeasonJul ||
                ParentSection.BglType == SectionType.TerrainSeasonAug ||
                ParentSection.BglType == SectionType.TerrainSeasonSep ||
                ParentSection.BglType == SectionType.TerrainSeasonOct ||
                ParentSection.BglType == SectionType.TerrainSeasonNov ||
                ParentSection.BglType == SectionType.TerrainSeasonDec ||
                ParentSection.BglType == SectionType.TerrainPhotoJan ||
                ParentSection.BglType == SectionType.TerrainPhotoFeb ||
                ParentSection.BglType == SectionType.TerrainPhotoMar ||
                ParentSection.BglType == SectionType.TerrainPhotoApr ||
                ParentSection.BglType == SectionType.TerrainPhotoMay ||
                ParentSection.BglType == SectionType.TerrainPhotoJun ||
                ParentSection.BglType == SectionType.TerrainPhotoJul ||
                ParentSection.BglType == SectionType.TerrainPhotoAug ||
                ParentSection.BglType == SectionType.TerrainPhotoSep ||
                ParentSection.BglType == SectionType.TerrainPhotoOct ||
                ParentSection.BglType == SectionType.TerrainPhotoNov ||
                ParentSection.BglType == SectionType.TerrainPhotoDec ||
                ParentSection.BglType == SectionType.TerrainPhotoNight)
            {
                NbRecords = 0;
            }
            else
            {
                NbRecords = fileReader.ReadInt32();
            }

            // & binds before |, so this is ((seed & 0x10000) | 0x40000) >> 14. That gives 16 when
            // bit 0x10000 is clear (0x40000 >> 14) and 20 when it is set (0x50000 >> 14).
            // Section.Read uses the same formula to check SectionSize.
            uint tempSubSectionSize = (ParentSection.SubSectionSizeSeed & 0x10000 | 0x40000) >> 14;
            if (tempSubSectionSize == 20)
            {
                // A 20-byte entry holds one more int, and it replaces any count read above. For a
                // terrain type this is the only count read, so such a subsection can end up with
                // records to read.
                NbRecords = fileReader.ReadInt32(); // study build 72390
            }

            // Where this subsection's record data begins; ReadRecords seeks here later.
            DataFileOffset = fileReader.ReadUInt32();
            SubSectionSize = fileReader.ReadUInt32();

            // Moves to the next entry at a fixed stride. A terrain entry in a 16-byte table has
            // read 12 bytes, so 4 are skipped; a non-terrain 16-byte entry has read all 16, and
            // the position stays put.
            fileReader.BaseStream.Position = SubSectionFileOffset + tempSubSectionSize;
        }

        /// <summary>
        /// Once all files are located, all the data is read
        /// </summary>
        /// <param name="fileReader"></param>
        public void ReadRecords(BinaryReader fileReader)
        {
            Record record = null;

            // The stream was last left at the end of some other table or record, so it must be
            // placed at this subsection's data first.
            fileReader.BaseStream.Position = DataFileOffset;
            // With a zero count nothing is read for any section type; each type check below
            // returns the same way.
            if (NbRecords == 0)
            {
                if (ParentSection.BglType == SectionType.TerrainVectorDb)
                {
                    return;
                }

                if (ParentSection.BglType == SectionType.TerrainIndex ||
                    ParentSection.BglType == SectionType.TerrainElevation ||
                    ParentSection.BglType == SectionType.TerrainLandClass ||
                    ParentSection.BglType == SectionType.TerrainWaterClass ||
                    ParentSection.BglType == SectionType.PopulationDensity ||
                    ParentSection.BglType == SectionType.TerrainRegion ||
                    ParentSection.BglType == SectionType.TerrainSeasonJan ||
                    ParentSection.BglType == SectionType.TerrainSeasonFeb ||
                    ParentSection.BglType == SectionType.TerrainSeasonMar ||
                    ParentSection.BglType == SectionType.TerrainSeasonApr ||
                    ParentSection.BglType == SectionType.TerrainSeasonMay ||
                    ParentSection.BglType == SectionType.TerrainSeasonJun ||
                    ParentSection.BglType == SectionType.TerrainSeasonJul ||
                    ParentSection.BglType == SectionType.TerrainSeasonAug ||
                    ParentSection.BglType == SectionType.TerrainSeasonSep ||
                    ParentSection.BglType == SectionType.TerrainSeasonOct ||
                    ParentSection.BglType == SectionType.TerrainSeasonNov ||
                    ParentSection.BglType == SectionType.TerrainSeasonDec ||
                    ParentSection.BglType == SectionType.TerrainPhotoJan ||
                    ParentSection.BglType == SectionType.TerrainPhotoFeb ||
                    ParentSection.BglType == SectionType.TerrainPhotoMar ||
                    ParentSection.BglType == SectionType.TerrainPhotoApr ||
                    ParentSection.BglType == SectionType.TerrainPhotoMay ||
                    ParentSection.BglType == SectionType.TerrainPhotoJun ||
                    ParentSection.BglType == SectionType.TerrainPhotoJul ||
                    ParentSection.BglType == SectionType.TerrainPhotoAug ||
                    ParentSection.BglType == SectionType.TerrainPhotoSep ||
                    ParentSection.BglType == SectionType.TerrainPhotoOct ||
                    ParentSection.BglType == SectionType.TerrainPhotoNov ||
                    ParentSection.BglType == SectionType.TerrainPhotoDec ||
                    ParentSection.BglType == SectionType.TerrainPhotoNight)
                {
                    return;
                }

                if (ParentSection.BglType == SectionType.Exclusion)
                {
                    return;
                }
                
                return;
            }

            for (int i = 0; i < NbRecords; i++)
            {
                // Only an Airport section builds a record, a new one on each pass. No other branch
                // assigns record, so it stays null for every other type. SceneryObject still
                // consumes its 2-byte type tag each pass.
                switch (ParentSection.BglType)
                {
                    case SectionType.Airport:
                    case SectionType.Nav:
                    case SectionType.NDB:
                    case SectionType.Marker:
                    case SectionType.Waypoint:
                    case SectionType.NameList:
                    case SectionType.VORIndex:
                    case SectionType.NDBIndex:
                    case SectionType.WaypointIndex:
                    case SectionType.AirportSummary:
                    case SectionType.Exclusion:
                    case SectionType.Tacan:
                    case SectionType.TacanIndex:
                        if (ParentSection.BglType == SectionType.Airport)
                        {
                            record = new AirportRecord(this);
                        }
                        break;
                    case SectionType.SceneryObject:
                        fileReader.ReadUInt16(); // 2 byte record type
                        break;
                }

                // Only Airport, SceneryObject and NameList reach a read, and only when a record
                // exists. Other types, and null records, just count through the loop.
                switch (ParentSection.BglType)
                {
                    case SectionType.Airport:
                    case SectionType.SceneryObject:
                    case SectionType.NameList:
                        if (record != null)
                        {
                            try
                            {
                                // Each record is read from the current stream position, so
                                // consecutive Airport records are read one after another from
                                // where the previous one stopped.
                                record.Read(fileReader);
                                Records.Add(record);
                                // A NameList subsection stops after its first record is added.
                                if (ParentSection.BglType == SectionType.NameList)
                                {
                                    return;
                                }
                            }
                            catch (Exception exLocal)
                            {
                                // A failing record is logged and not added, and the loop goes on
                                // from wherever the stream stopped.
                                Logger.Error("Subsection Error: " + exLocal.Message);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// A single NLog logger named after this class, shared by every instance.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
