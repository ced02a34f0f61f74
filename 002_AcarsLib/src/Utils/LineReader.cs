using System.IO;

namespace AcarsLib.Utils
{
    /// <summary>
    /// A file reader that can step back one line, so a parser can peek at a line and push it back.
    /// </summary>
    public class LineReader : StreamReader
    {
        private bool _readPreviousLine;
        /// <summary>
        /// Before any read, a rewind makes ReadLine return this empty string.
        /// </summary>
        private string _previousLine = "";

        public LineReader(string path) : base(path)
        {
        }

        public override string ReadLine()
        {
            if (_readPreviousLine)
            {
                _readPreviousLine = false;
                return _previousLine;
            }

            var line = base.ReadLine();
            _previousLine = line;
            return line;
        }

        public void RewindLine()
        {
            // Only one line can be stepped back; calling this twice still returns the same line
            // once.
            _readPreviousLine = true;
        }
    }
}
