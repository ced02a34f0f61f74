using System;
using System.Collections.Generic;

namespace AcarsLib.SimObjects.BglReader.Utils
{
    /// <summary>
    /// Page in a tree of decoded fields. Parent, sibling and ChildIndex links stay consistent only
    /// when children are added through AddChild or AddChildren.
    /// </summary>
    public class PageData
    {
        public string Title { get; set; }
        public List<BglData> PageFields { get; set; }
        public List<PageData> ChildrenPages { get; set; }
        public PageData ParentPage { get; set; }

        /// <summary>
        /// The next sibling node
        /// </summary>
        public PageData NextSibling { get; set; }

        /// <summary>
        /// The previous sibling node
        /// </summary>
        public PageData PreviousSibling { get; set; }

        public int ChildIndex { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public PageData()
        {
            PageFields = new List<BglData>();
            ChildrenPages = new List<PageData>();
            Title = null;
            ParentPage = null;
        }

        #region Public methods

        /// <summary>
        /// Adds a range of childnodes and correctly sets ChildIndex, ParentNode,
        /// NextSibling and PreviousSibling properties
        /// </summary>
        /// <param name="children"></param>
        public void AddChildren(List<PageData> children)
        {
            // A null or empty list is ignored, leaving the existing links as they are.
            if (children == null || children.Count == 0) return;

            // Links the first new child to the current last child so the sibling chain runs across
            // both batches.
            if (ChildrenPages.Count > 0)
            {
                children[0].PreviousSibling = ChildrenPages[ChildrenPages.Count - 1];
                children[0].PreviousSibling.NextSibling = children[0];
            }

            for(int i=0;i<children.Count;i++)
            {            
                children[i].ParentPage = this;
                // ChildrenPages grows only after the loop, so each new child adds its place in
                // the batch to the old count. Example: with 3 existing children, they get 3, 4, 5.
                children[i].ChildIndex = ChildrenPages.Count + i;

                if (i == 0)
                {
                    if (ChildrenPages.Count > 0)
                    {
                        children[0].PreviousSibling = ChildrenPages[ChildrenPages.Count - 1];
                        children[0].PreviousSibling.NextSibling = children[0];
                    }
                }
                else
                {
                    children[i - 1].NextSibling = children[i];
                    children[i].PreviousSibling = children[i - 1];
                }

                // Cleared on every child; the next iteration then sets it on the previous child,
                // so only the last one keeps null.
                children[i].NextSibling = null;
            }

            ChildrenPages.AddRange(children);
        }

        /// <summary>
        /// Adds a single childnode and correctly sets ChildIndex, ParentNode,
        /// NextSibling and PreviousSibling properties
        /// </summary>
        /// <param name="child"></param>
        public void AddChild(PageData child)
        {
            // All links are reset first so a page reused from another parent does not keep its old
            // siblings.
            child.ParentPage = this;
            child.ChildIndex = ChildrenPages.Count;
            child.NextSibling = null;
            child.PreviousSibling = null;

            if (ChildrenPages.Count > 0)
            {
                child.PreviousSibling = ChildrenPages[ChildrenPages.Count - 1];
                child.PreviousSibling.NextSibling = child;
            }

            ChildrenPages.Add(child);
        }

        /// <summary>
        /// AddField (single line)
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="fieldName"></param>
        /// <param name="singleLine"></param>
        public void AddField(long offset, int size, string fieldName, string singleLine)
        {
            PageFields.Add( new BglData()
                {
                    FileOffset = offset,
                    DataSize = size,
                    FieldName = fieldName,
                    InterpretedData = new List<string>( new string[] { singleLine } )
                } );
        }

        /// <summary>
        /// AddField (raw data to convert to hex lines)
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="fieldName"></param>
        /// <param name="rawData"></param>
        public void AddField(long offset, int size, string fieldName, byte[] rawData)
        {
            // Hex dump with 16 bytes per line, each shown as two uppercase digits separated by
            // spaces. Example: 20 bytes give one line of 16 and one of 4. An empty array gives no
            // lines.
            List<string> Lines = new List<string>();

            int i = 0;
            while(i < rawData.Length)
            {
                string line = String.Empty;
                for( int linePos = 0; linePos < 16 && i < rawData.Length; linePos++,i++ )
                {
                    line += String.Format( "{0:X2} ", rawData[i] );
                }

                // Drops the trailing space left after the last byte.
                Lines.Add( line.TrimEnd() );
            }

            PageFields.Add( new BglData()
            {
                FileOffset = offset,
                DataSize = size,
                FieldName = fieldName,
                InterpretedData = Lines
            } );
        }
        #endregion
    }
}
