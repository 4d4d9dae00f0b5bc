/*
 * Round-trips 3,900 bytes of repeated text through DeflateAdapter. The result must be under 390
 * bytes, must decompress to the same bytes and must not begin with a zlib header.
 */
using Lucene.Linq.Azure;
using System.Linq;
using System.Text;
using Xunit;

public class DeflateAdapterTests
{
    [Fact]
    public void RepetitiveTextCompressesAndComesBackEqual()
    {
        byte[] text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("the index keeps one folder per bucket; ", 100)));
        var adapter = new DeflateAdapter();

        byte[] compressed = adapter.Compress(text);

        Assert.True(compressed.Length < text.Length / 10);
        Assert.Equal(text, adapter.Uncompress(compressed));
        // Raw Deflate: no zlib header (0x78) in front of the data.
        Assert.NotEqual(0x78, compressed[0]);
    }
}
