/*
 * Compresses byte arrays with raw Deflate and restores them through in-memory streams, so
 * Uncompress reverses Compress.
 */
using System;
using System.IO;
using System.IO.Compression;
namespace Lucene.Linq.Azure
{
	public class DeflateAdapter
	{
		public byte[] Compress(byte[] input)
		{
			MemoryStream mem = new MemoryStream();
			DeflateStream deflate = new DeflateStream(mem, CompressionMode.Compress);
			deflate.Write(input, 0, input.Length);
			// Closing flushes the final compressed block into mem, so ToArray must come after it
			// or the output is truncated.
			deflate.Close();
			return mem.ToArray();
		}

		public byte[] Uncompress(byte[] input)
		{
			MemoryStream mem = new MemoryStream();
			DeflateStream deflate = new DeflateStream(new MemoryStream(input), CompressionMode.Decompress);
			deflate.CopyTo(mem);
			deflate.Close();
			return mem.ToArray();
		}
	}

}
