using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Extensibility.Module;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.En;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using System;
using System.Linq;
using Xunit;

/// <summary>
/// Does the cache server's part for a test: a context, a directory under a temporary root and a
/// writer on it, called as the server calls them.
/// </summary>
sealed class IndexHost : IDisposable
{
    public static readonly Address LocalNode = new Address("127.0.0.1", 9800);
    public static readonly Address OtherNode = new Address("127.0.0.1", 9700);

    public readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lucenenet-tests-" + Guid.NewGuid().ToString("N"));
    public readonly Analyzer Analyzer = new EnglishAnalyzer(LuceneVersion.LUCENE_48);
    public readonly CacheContext Context;
    public readonly SurrogateNCacheDirectory IndexDirectory;
    public readonly SurrogateIndexWriter Writer;

    public IndexHost(CacheTopology topology = CacheTopology.Local, Action<CacheContext> setUp = null, string indexName = "docs")
    {
        Context = new CacheContext(topology, LocalNode, 4);
        setUp?.Invoke(Context);
        IndexDirectory = new SurrogateNCacheDirectory("directory-1", Root, indexName, "client-1", NoLockFactory.GetNoLockFactory(), Context, null);
        Writer = new SurrogateIndexWriter("writer-1", IndexDirectory, new IndexWriterConfig(LuceneVersion.LUCENE_48, Analyzer), Context, null, null);
        Writer.InitializeAsync();
        Assert.True(Writer.IsInitialized(TimeSpan.FromSeconds(30)));
    }

    public static Document Doc(string key, string body)
    {
        var document = new Document();
        if (key != null)
            document.Add(new StringField(ModuleUtil.DocumentKey, key, Field.Store.YES));
        document.Add(new TextField("body", body, Field.Store.YES));
        return document;
    }

    /// <summary>A second directory of the same cache, under the same root.</summary>
    public SurrogateNCacheDirectory OtherDirectory(string indexName)
    {
        return new SurrogateNCacheDirectory("directory-2", Root, indexName, "client-1", NoLockFactory.GetNoLockFactory(), Context, null);
    }

    /// <summary>Moves the writer to the directory as "writer-2"; returns the writer's previous uid.</summary>
    public string ReInitializeWriter(SurrogateNCacheDirectory directory)
    {
        return Writer.ReInitialize("writer-2", directory, new IndexWriterConfig(LuceneVersion.LUCENE_48, Analyzer), Context, null);
    }

    /// <summary>A key whose bucket is the given one.</summary>
    public string KeyIn(int bucket, int skip = 0)
    {
        return Enumerable.Range(0, 1000).Select(i => "key-" + i).Where(key => Context.CachingModule.GetBucketId(key) == bucket).Skip(skip).First();
    }

    public SurrogateResponse Call(string method, int overload, params object[] arguments)
    {
        return Writer.InvokeMethod(method, overload, arguments, null);
    }

    public SurrogateIndexReader Reader(string uid = "reader-1")
    {
        return (SurrogateIndexReader)Call("GetReader", 0, uid).Response;
    }

    /// <summary>The keys of the documents that a committed reader finds for the query.</summary>
    public string[] Keys(Query query)
    {
        using (var reader = Reader("keys-reader"))
        {
            var searcher = new IndexSearcher((IndexReader)reader.WrappedInstance);
            return searcher.Search(query, 100).ScoreDocs.Select(hit => searcher.Doc(hit.Doc).Get(ModuleUtil.DocumentKey)).OrderBy(key => key).ToArray();
        }
    }

    public string[] AllKeys()
    {
        return Keys(new MatchAllDocsQuery());
    }

    /// <summary>The folder in which a bucket of a local index keeps its files.</summary>
    public string BucketFolder(int bucket, string indexName = "docs")
    {
        return System.IO.Path.Combine(Root, indexName, indexName + "-" + bucket);
    }

    /// <summary>The number of documents committed in the folder of one bucket.</summary>
    public int DocsInBucketFolder(int bucket, string indexName = "docs")
    {
        using (var folder = FSDirectory.Open(BucketFolder(bucket, indexName)))
        using (var reader = DirectoryReader.Open(folder))
            return reader.NumDocs;
    }

    public void Dispose()
    {
        Writer.Dispose();
        try { System.IO.Directory.Delete(Root, true); } catch (System.IO.IOException) { }
    }
}
