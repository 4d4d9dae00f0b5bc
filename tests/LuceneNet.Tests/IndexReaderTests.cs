/*
 * Checks SurrogateIndexReader against committed bucketed documents. It covers document counts,
 * stored fields, term statistics and reference counting. It also checks how the configured node
 * list and this node's ShardOrder follow bucket ownership and address rendering. Further tests
 * cover SurrogateMultiReader counts, release of sub-readers that the multi-reader does not close,
 * and AddIndexes copying an index from a directory or from a reader.
 */
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.Net;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

public class IndexReaderTests
{
    [Fact]
    public void TheReaderAnswersFromEveryLocalBucket()
    {
        using var host = new IndexHost();
        // Two keys in bucket 0 and one in bucket 2.
        string[] keys = { host.KeyIn(0), host.KeyIn(0, 1), host.KeyIn(2) };
        host.Call("AddDocuments", 2, new List<Document> { IndexHost.Doc(keys[0], "red apple"), IndexHost.Doc(keys[1], "green apple"), IndexHost.Doc(keys[2], "red cherry") }, host.Analyzer);
        // Deleting keys[1] leaves 2 live documents out of a max of 3 in the committed reader.
        host.Call("DeleteDocuments", 1, new Term(ModuleUtil.DocumentKey, keys[1]));
        host.Call("Commit", 0);

        var reader = host.Reader();
        object Get(string property) => reader.InvokePropertyGetter(property).Response;
        object Call(string method, int overload, params object[] arguments) => reader.InvokeMethod(method, overload, arguments, null).Response;

        Assert.Equal(2, Get("GetNumDocs"));
        Assert.Equal(3, Get("GetMaxDoc"));
        Assert.Equal(true, Get("HasDeletions"));
        Assert.Equal(1, Get("GetNumDeletedDocs"));
        // A freshly obtained reader holds one reference.
        Assert.Equal(1, Get("GetRefCount"));

        var searcher = new IndexSearcher((IndexReader)reader.WrappedInstance);
        // EnglishAnalyzer stems "cherry" to "cherri", so the term query must use the stemmed form.
        int red = searcher.Search(new TermQuery(new Term("body", "cherri")), 1).ScoreDocs.Single().Doc;
        // Overload 1 returns every stored field; overload 2 returns only the named fields, so the
        // key is missing.
        Assert.Equal(keys[2], ((Document)Call("Document", 1, red)).Get(ModuleUtil.DocumentKey));
        var bodyOnly = (Document)Call("Document", 2, red, new HashSet<string> { "body" });
        Assert.Equal("red cherry", bodyOnly.Get("body"));
        Assert.Null(bodyOnly.Get(ModuleUtil.DocumentKey));

        // "red" is in "red apple" and "red cherry" once each: docFreq 2 and total frequency 2.
        Assert.Equal(2, Call("DocFreq", 0, new Term("body", "red")));
        Assert.Equal(2L, Call("TotalTermFreq", 0, new Term("body", "red")));
        // Stats still count the deleted document. Terms red 2, appl 2, green 1 and cherri 1 give a
        // sum of 6, and all 3 documents have a body field.
        Assert.Equal(6L, Call("GetSumDocFreq", 0, "body"));
        Assert.Equal(3, Call("GetDocCount", 0, "body"));
        Assert.Equal(6L, Call("GetSumTotalTermFreq", 0, "body"));
        Assert.Contains("MultiReader", (string)Call("SDRToString", 0));

        Call("IncRef", 0);
        Assert.Equal(2, Get("GetRefCount"));
        Call("DecRef", 0);
        Assert.Equal(1, Get("GetRefCount"));

        // The dispose response carries the reader's uid, and the wrapped reader's reference count
        // drops to 0.
        var disposed = reader.InvokeMethod("DisposeReader", 0, new object[0], null);
        Assert.True(disposed.Dispose);
        Assert.Equal("reader-1", disposed.Response);
        Assert.Equal(0, ((IndexReader)reader.WrappedInstance).RefCount);
    }

    [Fact]
    public void NodesAreListedSortedAndShardOrderIsThisNodesPlace()
    {
        // Handing bucket 3 to OtherNode before the directory exists gives the index two owning
        // nodes.
        using var host = new IndexHost(setUp: context => context.CachingModule.DistributionMgr.BucketOwners[3] = IndexHost.OtherNode);
        using var reader = host.Reader();

        // The list is [OtherNode, LocalNode], so this node's place is 1. Reading the list again
        // leaves ShardOrder unchanged.
        Assert.Equal(1, reader.ShardOrder);
        Assert.Equal(new[] { IndexHost.OtherNode, IndexHost.LocalNode }, (List<Address>)reader.InvokeMethod("GetConfiguredNodesList", 0, new object[0], null).Response);
        Assert.Equal(1, reader.ShardOrder);

        // A node that clients see under another address is listed, and found, under that one.
        var rendered = new Address("127.0.0.0", 0);
        // The listed address takes the renderer's IP but keeps the node's port. It then sorts
        // first, so ShardOrder becomes 0.
        host.Context.ClusterInfo.Renderers[IndexHost.LocalNode] = rendered;
        Assert.Equal(new[] { "127.0.0.0:9800", "127.0.0.1:9700" }, reader.IndexList.Select(address => address.ToString()));
        Assert.Equal(0, reader.ShardOrder);

        // A cache without cluster information lists every node under its own address.
        host.Context.ClusterInfo = null;
        Assert.Equal(new[] { IndexHost.OtherNode, IndexHost.LocalNode }, reader.IndexList);
        Assert.Equal(1, reader.ShardOrder);
    }

    [Fact]
    public void AMultiReaderCountsTheDocumentsOfBothReaders()
    {
        using var first = new IndexHost();
        using var second = new IndexHost();
        first.Call("AddDocument", 1, IndexHost.Doc(first.KeyIn(0), "one"), first.Analyzer);
        first.Call("Commit", 0);
        second.Call("AddDocuments", 1, new List<Document> { IndexHost.Doc(second.KeyIn(1), "two"), IndexHost.Doc(second.KeyIn(2), "three") }, second.Analyzer);
        second.Call("Commit", 0);

        // The two hosts hold 1 and 2 committed documents; the multi-reader reports their sum, 3.
        using var multi = new SurrogateMultiReader("multi", new List<SurrogateIndexReader> { first.Reader(), second.Reader() }, false, first.Context, null, typeof(MultiReader));

        Assert.Equal(3, multi.InvokePropertyGetter("GetNumDocs").Response);
    }

    [Fact]
    public void AMultiReaderThatDoesNotCloseItsSubReadersLeavesThemOpenAndReleased()
    {
        using var host = new IndexHost();
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(0), "one"), host.Analyzer);
        using var first = host.Reader("first");
        using var second = host.Reader("second");

        // The false flag is the multi-reader's do-not-close-sub-readers case, so disposing it must
        // leave the sub-readers usable.
        new SurrogateMultiReader("multi", new List<SurrogateIndexReader> { first, second }, false, host.Context, null, typeof(MultiReader)).Dispose();

        Assert.Equal(1, new IndexSearcher((IndexReader)first.WrappedInstance).Search(new MatchAllDocsQuery(), 10).TotalHits);
        // Reflection reads the private dependants map on the second reader; "multi" must no longer
        // be listed there after disposal.
        var dependants = typeof(ServerSurrogateObject).GetField("_instancesOpened", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.DoesNotContain("multi", ((IDictionary<string, ServerSurrogateObject>)dependants.GetValue(second)).Keys);
    }

    [Fact]
    public void AddIndexesCopiesAnotherIndexBucketByBucket()
    {
        using var source = new IndexHost();
        // The source's documents are in buckets 1 and 3.
        source.Call("AddDocuments", 1, new List<Document> { IndexHost.Doc(source.KeyIn(1), "one"), IndexHost.Doc(source.KeyIn(3), "three") }, source.Analyzer);
        source.Call("Commit", 0);
        using var fromDirectories = new IndexHost();
        using var fromReaders = new IndexHost();

        // Overload 1 copies from a directory and overload 2 from a reader; both copies are
        // committed.
        fromDirectories.Call("AddIndexes", 1, 1, source.IndexDirectory);
        fromDirectories.Call("Commit", 0);
        fromReaders.Call("AddIndexes", 2, 1, source.Reader());
        fromReaders.Call("Commit", 0);

        foreach (var copy in new[] { fromDirectories, fromReaders })
        {
            Assert.Equal(source.AllKeys(), copy.AllKeys());
            // Each copy has the same keys, and its documents land again in buckets 1 and 3.
            Assert.Equal(new[] { 0, 1, 0, 1 }, Enumerable.Range(0, 4).Select(bucket => copy.DocsInBucketFolder(bucket)));
        }
    }
}
