/*
 * A named record node tied to the subsection that holds it; subclasses fill it through Read and
 * release resources through DisposeRecord, which NodeData.Dispose reaches via disposeData.
 */
using System.IO;

namespace AcarsLib.SimObjects.BglReader.Utils
{
    public class Record : NodeData
    {
        #region public and protected properties

        public string Name
        {
            get;
            set;
        }

        protected ISubSection _parent;

        public long RecordFileOffset { get; set; }

        #endregion

        public Record(ISubSection parent)
        {
            this._parent = parent;
        }

        #region public methods

        /// <summary>
        /// The base does nothing and leaves the reader position unchanged.
        /// </summary>
        public virtual void Read(BinaryReader fileReader)
        {
        }

        #endregion

        public ISubSection ParentSubSection
        {
            get { return _parent; }
        }

        protected override void disposeData()
        {
            DisposeRecord();
        }

        protected virtual void DisposeRecord()
        {
        }

        /// <summary>
        /// Returns null when Name was never set.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
