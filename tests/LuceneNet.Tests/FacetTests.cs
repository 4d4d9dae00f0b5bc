/*
 * Counts facets over a bucketed index and compares them with the same six documents in one plain
 * in-memory index. The bucketed documents go in through the surrogate writer, and both indexes
 * share one taxonomy writer and one FacetsConfig, so ordinals agree. The bucketed path searches
 * with SurrogateFacetsCollector, which is then handed to SurrogateFastTaxonomyFacetCounts; the
 * plain path uses Lucene's FacetsCollector and FastTaxonomyFacetCounts. xUnit builds a new
 * instance for each test, so each test starts from a fresh host, and Dispose removes it.
 */
using Alachisoft.NCache.Common.Net;
using Lucene.Net.Documents;
using Lucene.Net.Facet;
using Lucene.Net.Facet.Taxonomy;
using Lucene.Net.Facet.Taxonomy.Directory;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public sealed class FacetTests : IDisposable
{
    /// <summary>
    /// Expected counts: red 3, blue 2, green 1.
    /// </summary>
    static readonly string[] Colors = { "red", "red", "blue", "red", "green", "blue" };

    readonly IndexHost _host = new IndexHost();
    readonly FacetsConfig _config = new FacetsConfig();
    readonly DirectoryTaxonomyWriter _taxonomyWriter = new DirectoryTaxonomyWriter(new RAMDirectory());
    readonly TaxonomyReader _taxonomyReader;
    readonly SurrogateFacetsCollector _collector;
    readonly SurrogateFastTaxonomyFacetCounts _facets;
    /// <summary>The same documents counted in one plain index.</summary>
    readonly Facets _plainFacets;

    Document ColorDocument(int i, bool keyed)
    {
        // For i = 0 to 5 the keys fall in buckets 0, 1, 2, 0, 1, 2, with skip 0 for the first
        // three and 1 for the rest, so no key repeats. Plain documents carry no key.
        var document = keyed ? IndexHost.Doc(_host.KeyIn(i % 3, i / 3), "item") : new Document();
        document.Add(new FacetField("Color", Colors[i]));
        return document;
    }

    public FacetTests()
    {
        // Three documents one at a time, the others as one batch: they land in buckets 0, 1 and 2.
        for (int i = 0; i < 3; i++)
            _host.Call("AddDocument", 3, ColorDocument(i, true), _config, _taxonomyWriter, _host.Analyzer);
        // Overload 4 takes the remaining three documents as one list.
        _host.Call("AddDocument", 4, Enumerable.Range(3, 3).Select(i => ColorDocument(i, true)).ToList(), _config, _taxonomyWriter, _host.Analyzer);
        _host.Call("Commit", 0);
        _taxonomyWriter.Commit();
        _taxonomyReader = new DirectoryTaxonomyReader(_taxonomyWriter);

        _collector = new SurrogateFacetsCollector("collector-1", false, _host.Context);
        var searcher = new SurrogateIndexSearcher("searcher-1", _host.Reader());
        // Search overload 1 fills the surrogate collector with hits from every bucket.
        SurrogateFacetsCollector.Search(new object[] { searcher, new MatchAllDocsQuery(), 10, _collector }, 1);
        _facets = new SurrogateFastTaxonomyFacetCounts("facets-1", _collector.NCacheFacetsCollector, _taxonomyReader, _config);

        var plain = new RAMDirectory();
        using (var writer = new IndexWriter(plain, new IndexWriterConfig(LuceneVersion.LUCENE_48, _host.Analyzer)))
            for (int i = 0; i < Colors.Length; i++)
                writer.AddDocument(_config.Build(_taxonomyWriter, ColorDocument(i, false)));
        var plainCollector = new FacetsCollector();
        FacetsCollector.Search(new IndexSearcher(DirectoryReader.Open(plain)), new MatchAllDocsQuery(), 10, plainCollector);
        _plainFacets = new FastTaxonomyFacetCounts(_taxonomyReader, _config, plainCollector);
    }

    /// <summary>
    /// Calls overload 0 of a facets method and returns only its response.
    /// </summary>
    object Call(string method, params object[] arguments) => _facets.InvokeMethod(method, 0, arguments, null).Response;

    [Fact]
    public void CountsOverTheBucketsEqualThoseOfOnePlainIndex()
    {
        // An empty path asks for the children of the Color dimension itself.
        var counts = (FacetResult)Call("GetTopChildren", 10, "Color", new string[0]);

        Assert.Equal(_plainFacets.GetTopChildren(10, "Color").ToString(), counts.ToString());
        // Labels come back sorted by count, highest first.
        Assert.Equal(new[] { ("red", 3), ("blue", 2), ("green", 1) }, counts.LabelValues.Select(label => (label.Label, (int)label.Value)));
        // Color is the only dimension, so GetAllDims returns a single result equal to
        // GetTopChildren.
        Assert.Equal(counts.ToString(), ((FacetResult[])Call("GetAllDims", 10)).Single().ToString());
        Assert.Equal(2f, Call("GetSpecificValue", "Color", new[] { "blue" }));
    }

    [Fact]
    public void EachBucketWithHitsGetsItsOwnFacets()
    {
        var perBucket = _facets.PopulateFacets();

        // Only buckets 0, 1 and 2 received documents, so bucket 3 gets no collector.
        Assert.Equal(new[] { 0, 1, 2 }, _collector.FacetCollectors.Keys.OrderBy(bucket => bucket));
        Assert.Equal(3, perBucket.Count);
        // Red is at i = 0, 1 and 3, which is buckets 0, 1 and 0; the per-bucket counts sum to 3.
        Assert.Equal(3, perBucket.Sum(facets => (int)facets.GetSpecificValue("Color", "red")));
    }

    [Fact]
    public void SearchTakesOnlyAFacetsCollectorAndOverloadOne()
    {
        var searcher = new SurrogateIndexSearcher("searcher-2", _host.Reader("reader-2"));

        // Overload 1 rejects a plain FacetsCollector, and overload 2 returns null.
        Assert.Throws<NotImplementedException>(() => SurrogateFacetsCollector.Search(new object[] { searcher, new MatchAllDocsQuery(), 10, new FacetsCollector() }, 1));
        Assert.Null(SurrogateFacetsCollector.Search(new object[] { searcher, new MatchAllDocsQuery(), 10, _collector }, 2));
    }

    [Fact]
    public void ConfiguredNodesAreTheMapsNodesWithAnIpSorted()
    {
        // The entry whose address has no IP is left out of the result. The other two come back in
        // the asserted order.
        var map = new System.Collections.Hashtable() { ["b"] = IndexHost.LocalNode, ["a"] = IndexHost.OtherNode, ["c"] = new Address((System.Net.IPAddress)null, 9600) };
        _facets.ClusterIPMap = map;

        Assert.Equal(new[] { IndexHost.OtherNode, IndexHost.LocalNode }, (List<Address>)_facets.InvokeMethod("GetConfiguredNodesList", 0, new object[0], null).Response);
    }

    [Fact]
    public void DisposeFacetsConfigDisposesTheCollector()
    {
        var response = _collector.InvokeMethod("DisposeFacetsConfig", 0, new object[0], null);

        // The response asks the server both to dispose the collector and to replicate the
        // operation.
        Assert.True(response.Dispose && response.ReplicateOperation);
        Assert.True(_collector.Disposed);
        Assert.Empty(_collector.FacetCollectors);
    }

    public void Dispose()
    {
        _host.Dispose();
    }
}
