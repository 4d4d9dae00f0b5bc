using System;

namespace Lucene.Net.Util
{
    /// <summary> An exception thrown when an index is lock but should not be (e.g. unlocked/created)</summary>
    public class IndexLockedException:LuceneException
    {
        /// <summary>
        /// Also a LuceneException; catch it first to tell lock errors apart.
        /// </summary>
        public IndexLockedException(System.String msg):base(msg)
        {
        }
    }
}
