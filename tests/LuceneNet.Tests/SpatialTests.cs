/*
 * Checks that spatial documents get their point coordinates as stored fields, and that shapes
 * which are all null add no field. It also checks that the spatial command processor is one shared
 * instance. Each write test calls the write methods on the host, commits, then reads back through
 * Coordinates. Coordinates opens a reader, collects up to 100 documents and maps each document key
 * to its x and y values. A missing field becomes null in its half of the pair.
 */
using Alachisoft.NCache.Common.Module;
using Lucene.Net.Documents;
using Lucene.Net.Extensibility;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Spatial;
using Lucene.Net.Support;
using Spatial4n.Core.Shapes;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class SpatialTests
{
    /// <summary>
    /// The assertions read fields named place_x and place_y, which follow this strategy's field
    /// name "place".
    /// </summary>
    static readonly SpatialStrategy Strategy = new PointStrategy("place");

    /// <summary>Each committed document's key with the coordinates stored for it.</summary>
    static Dictionary<string, (double?, double?)> Coordinates(IndexHost host)
    {
        using var reader = host.Reader("spatial-reader");
        var searcher = new IndexSearcher((IndexReader)reader.WrappedInstance);
        // ToDictionary throws on a duplicate key, so each key must be written once. The
        // null-conditional turns an absent coordinate field into null rather than an exception.
        return searcher.Search(new MatchAllDocsQuery(), 100).ScoreDocs.Select(hit => searcher.Doc(hit.Doc))
            .ToDictionary(doc => doc.Get(ModuleUtil.DocumentKey), doc => (doc.GetField("place_x")?.GetDoubleValue(), doc.GetField("place_y")?.GetDoubleValue()));
    }

    [Fact]
    public void SpatialDocumentsAreWrittenWithTheirCoordinates()
    {
        using var host = new IndexHost();
        // One document is a Document and the other a bare field list, so both container kinds the
        // writer accepts are covered.
        var single = new SpatialDocument() { Document = IndexHost.Doc(host.KeyIn(0), "harbour"), Shapes = new IShape[] { new Point(10.5, 59.9) } };
        var fields = new List<IIndexableField> { new StringField(ModuleUtil.DocumentKey, host.KeyIn(1), Field.Store.YES) };
        var batch = new[] { new SpatialDocument() { Document = fields, Shapes = new IShape[] { new Point(-3.7, 40.4) } } };

        host.Call("WriteSpatialDocumentToIndex", 1, single, Strategy, host.Analyzer);
        host.Call("WriteSpatialDocumentsToIndex", 2, batch, Strategy, host.Analyzer);
        // Coordinates reads through a newly opened reader, so the writes are committed first.
        host.Call("Commit", 0);

        var coordinates = Coordinates(host);
        Assert.Equal((10.5, 59.9), coordinates[host.KeyIn(0)]);
        Assert.Equal((-3.7, 40.4), coordinates[host.KeyIn(1)]);
        // A Document gets the fields in place; a plain field list is left as it was.
        Assert.NotNull(((Document)single.Document).GetField("place_x"));
        // The list still holds only its key field, although the write added coordinates to the
        // indexed copy.
        Assert.Single(fields);
    }

    [Fact]
    public void ADocumentWhoseShapesAreAllNullGetsNoSpatialField()
    {
        using var host = new IndexHost();
        var document = new SpatialDocument() { Document = IndexHost.Doc(host.KeyIn(2), "nowhere"), Shapes = new IShape[] { null, null } };

        host.Call("WriteSpatialDocumentToIndex", 2, document, Strategy, host.Analyzer);
        host.Call("Commit", 0);

        // Both null shapes are skipped: the key is indexed, but both coordinates read back as
        // null.
        Assert.Equal((null, null), Coordinates(host)[host.KeyIn(2)]);
    }

    [Fact]
    public void AnUnknownMethodGivesTheDefaultValue()
    {
        var processor = ExtensibleCommandManager.Instance.Get(ExtensibleCommand.Spatial);

        Assert.IsType<SpatialCommandProcessor>(processor);
        // A second Get returns the same processor object.
        Assert.Same(processor, ExtensibleCommandManager.Instance.Get(ExtensibleCommand.Spatial));
        // An unknown method name yields the default of the requested type, null for this reference
        // type, without throwing.
        Assert.Null(processor.ProcessOperation<IEnumerable<IIndexableField>>(new Operation() { Method = "Unknown", Arguments = new object[0] }));
    }
}
