using System;
using System.Collections.Generic;

namespace AcarsLib.SimObjects.BglReader.Utils
{
    /// <summary>
    /// Tree node that holds a page of display data; subclasses fill Data in BuildDisplayData and
    /// release resources in disposeData.
    /// </summary>
    public class NodeData : IDisposable
    {
        #region public properties

        public PageData Data { get; set; }

        public bool CannotHaveChildren { get; set; }

        /// <summary>
        /// The nodes below this one in the file (subsections, records, sub-records); null for none.
        /// </summary>
        public virtual IReadOnlyList<NodeData> ChildNodes => null;

        #endregion

        public NodeData()
        {
            CannotHaveChildren = false;
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose only forwards to disposeData, so subclasses override that, not this method.
        /// </summary>
        public void Dispose()
        {
            disposeData();
        }

        #endregion

        protected virtual void disposeData()
        {
        }

        public virtual void BuildDisplayData()
        {
        }
    }
}
