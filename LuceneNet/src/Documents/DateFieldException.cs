namespace Lucene.Net.Documents
{
	using System;
	
	/// <summary> Indicate wrong data being set to DateField
	/// </summary>
	public class DateFieldException : System.Exception
	{
		
		/// <summary>
		/// Derives from System.Exception, so a catch of LuceneException misses it.
		/// </summary>
		public DateFieldException() : base()
		{
		}
		
		public DateFieldException(System.String message) : base(message)
		{
		}
	}
}
