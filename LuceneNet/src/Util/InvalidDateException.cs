using System;

namespace Lucene.Net.Util
{
	/// <summary> An exception thrown when DateField's date validation fails</summary>
	public class InvalidDateException:LuceneException
	{
		/// <summary>
		/// Caught by any LuceneException handler, unlike DateFieldException.
		/// </summary>
		public InvalidDateException(System.String msg):base(msg)
		{
		}
	}
}
