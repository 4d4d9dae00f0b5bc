/*
 * Base exception derived from ApplicationException; IndexLockedException and InvalidDateException
 * extend it and hand their messages to it.
 */
namespace Lucene.Net.Util
{
	using System;
	
	/// <summary> Used to indicate lucene RuntimeExceptions</summary>
	public class LuceneException : System.ApplicationException
	{
		public LuceneException(System.String msg) : base(msg)
		{
		}
        /// <summary>
        /// Keeps the causing exception as InnerException.
        /// </summary>
        public LuceneException(System.String msg, System.Exception inner) : base(msg, inner)
        {
        }
    }
}
