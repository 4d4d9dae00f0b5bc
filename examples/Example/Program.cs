// The host's part for the search program's libraries: it does what the cache server and the
// client would do, and prints what the parts answer.
using Lucene.Linq.Azure;
using System;
using System.Text;

class Program
{
    static void Main(string[] args)
    {
        Compression();
    }

    static void Compression()
    {
        var adapter = new DeflateAdapter();
        byte[] text = Encoding.UTF8.GetBytes("The quick brown fox jumps over the lazy dog, and the lazy dog sleeps on.");
        byte[] compressed = adapter.Compress(text);
        Console.WriteLine("Deflate: {0} bytes compressed to {1} bytes", text.Length, compressed.Length);
        Console.WriteLine("Deflate: back again: " + Encoding.UTF8.GetString(adapter.Uncompress(compressed)));
    }
}
