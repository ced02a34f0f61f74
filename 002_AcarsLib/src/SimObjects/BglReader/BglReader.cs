using System;
using System.Collections.Generic;
using System.IO;
using NLog;

namespace AcarsLib.SimObjects.BglReader
{
    /// <summary>
    /// Master class to read an entire BGL file
    /// </summary>
    public class BglReader : IDisposable
    {
        /// <summary>
        /// The file stream
        /// </summary>
        private readonly Stream _stream;

        /// <summary>
        /// The file reader
        /// </summary>
        private readonly BinaryReader _reader;

        /// <summary>
        /// The header of the file
        /// </summary>
        private readonly BglHeader _header;

        /// <summary>
        /// The array of sections within the file
        /// </summary>
        public List<Section> Sections { get; private set; }

        /// <summary>
        /// Reads the specified file
        /// </summary>
        public BglReader(string filePath)
        {
            // Opened for reading only, letting the simulator keep it open too; Dispose releases it.
            _stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            _reader = new BinaryReader(_stream);

            _header = new BglHeader();
            try
            {
                _header.Read(_reader);
            }
            catch
            {
                // A file that is not a BGL leaves no reader to dispose, so it is closed here.
                Dispose();
                throw;
            }

            Sections = new List<Section>();
            // First pass reads every section entry in header order, because entries follow one
            // another directly after the header.
            for (int i = 0; i < _header.NbSections; i++)
            {
                Section s = new Section();
                try
                {
                    // A new Section always has an empty list, so this always calls Read.
                    if (s.SubSections.Count == 0)
                    {
                        s.Read(_reader);
                    }
                }
                catch (IOException) { }
                Sections.Add(s);
            }

            // Second pass seeks by file offsets, so it must run only after all section entries are
            // read sequentially.
            foreach (Section s in Sections)
            {
                s.ReadSubSections(_reader);

                foreach (SubSection subSection in s.SubSections)
                {
                    subSection.ReadRecords(_reader);
                }
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Disposes the stream before the reader; disposing the reader closes the same stream
            // again.
            _stream?.Dispose();
            _reader?.Dispose();
        }
    }
}
