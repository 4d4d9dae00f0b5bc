// The host's part for the search program's libraries: it does what the cache server and the
// client would do, and prints what the parts answer.
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Extensibility.Module;
using Lucene.Linq.Azure;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Documents;
using Lucene.Net.Facet;
using Lucene.Net.Facet.Taxonomy.Directory;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Spatial;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Spatial4n.Core.Shapes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

class Program
{
    static void Main(string[] args)
    {
        // Uses the first argument as the folder, else a fresh unique folder under temp, so that
        // separate runs never share an index.
        string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "search-example-" + Guid.NewGuid().ToString("N"));
        Compression();
        Analyzers();
        IndexModule(root);
    }

    static void Compression()
    {
        var adapter = new DeflateAdapter();
        byte[] text = Encoding.UTF8.GetBytes("The quick brown fox jumps over the lazy dog, and the lazy dog sleeps on.");
        byte[] compressed = adapter.Compress(text);
        Console.WriteLine("Deflate: {0} bytes compressed to {1} bytes", text.Length, compressed.Length);
        Console.WriteLine("Deflate: back again: " + Encoding.UTF8.GetString(adapter.Uncompress(compressed)));
    }

    static void Analyzers()
    {
        // Each analyzer uses LUCENE_48 and is paired with a sentence in its language. The terms
        // printed show what that analyzer's chain leaves, such as stemmed words with the stop
        // words removed.
        var sentences = new (Analyzer, string)[]
        {
            (new Lucene.Net.Analysis.En.EnglishAnalyzer(LuceneVersion.LUCENE_48), "The foxes are running into the woods"),
            (new Lucene.Net.Analysis.Es.SpanishAnalyzer(LuceneVersion.LUCENE_48), "Los niños juegan en el parque con sus amigos"),
            (new Lucene.Net.Analysis.Fi.FinnishAnalyzer(LuceneVersion.LUCENE_48), "Kissat ja koirat ovat talossa"),
            (new Lucene.Net.Analysis.Eu.BasqueAnalyzer(LuceneVersion.LUCENE_48), "Etxeak eta mendiak ederrak dira"),
            (new Lucene.Net.Analysis.Fa.PersianAnalyzer(LuceneVersion.LUCENE_48), "کتاب‌ها در کتابخانه است"),
            (new Lucene.Net.Analysis.Ckb.SoraniAnalyzer(LuceneVersion.LUCENE_48), "کتابەکان لە ماڵەوەن"),
            (new Lucene.Net.Analysis.Cjk.CJKAnalyzer(LuceneVersion.LUCENE_48), "我的中文书 と 東京の大学"),
        };
        foreach (var (analyzer, sentence) in sentences)
            Console.WriteLine("{0}: {1}", analyzer.GetType().Name, string.Join(" ", Terms(analyzer, sentence)));
    }

    static List<string> Terms(Analyzer analyzer, string text)
    {
        var terms = new List<string>();
        // The token stream contract: AddAttribute, then Reset before the first IncrementToken,
        // then End after the last token, then dispose. If Reset is skipped, the stream throws.
        using (TokenStream stream = analyzer.GetTokenStream("body", text))
        {
            // The same attribute instance is refilled for each token, so ToString copies the text
            // before the next token overwrites it.
            var term = stream.AddAttribute<ICharTermAttribute>();
            stream.Reset();
            while (stream.IncrementToken())
                terms.Add(term.ToString());
            stream.End();
        }
        return terms;
    }

    /// <summary>
    /// A null key leaves out the key field; this is used below to try a document without one.
    /// </summary>
    static Document KeyedDocument(string key, string body)
    {
        var document = new Document();
        if (key != null)
            document.Add(new StringField(ModuleUtil.DocumentKey, key, Field.Store.YES));
        document.Add(new TextField("body", body, Field.Store.YES));
        return document;
    }

    static void IndexModule(string root)
    {
        // The cache server's part: one node on 127.0.0.1 that owns four buckets.
        var context = new CacheContext(CacheTopology.Local, new Address("127.0.0.1", 9800), 4);
        var analyzer = new Lucene.Net.Analysis.En.EnglishAnalyzer(LuceneVersion.LUCENE_48);
        // NoLockFactory takes no locks.
        var directory = new SurrogateNCacheDirectory("directory-1", root, "docs", "client-1", NoLockFactory.GetNoLockFactory(), context, null);
        var writer = new SurrogateIndexWriter("writer-1", directory, new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer), context, null, null);
        writer.InitializeAsync();

        // Overload 1 takes the document and the analyzer.
        writer.InvokeMethod("AddDocument", 1, new object[] { KeyedDocument("doc-1", "Searching the distributed index"), analyzer }, null);
        writer.InvokeMethod("AddDocument", 1, new object[] { KeyedDocument("doc-2", "A cache keeps the index close"), analyzer }, null);
        writer.InvokeMethod("AddDocument", 1, new object[] { KeyedDocument("doc-3", "Each bucket searches its own index"), analyzer }, null);
        writer.InvokeMethod("Commit", 0, new object[0], null);

        // GetReader takes the new reader's object id, and the surrogate reader comes back in
        // Response.
        var reader = (SurrogateIndexReader)writer.InvokeMethod("GetReader", 0, new object[] { "reader-1" }, null).Response;
        Console.WriteLine("Index: folder " + root);
        Console.WriteLine("Index: documents: " + reader.InvokePropertyGetter("GetNumDocs").Response);
        var searcher = new IndexSearcher((IndexReader)reader.WrappedInstance);
        // TermQuery is not analyzed, so it must use the stemmed term: the English stemmer reduces
        // "Searching" and "searches" to "search".
        var hits = searcher.Search(new TermQuery(new Term("body", "search")), 10).ScoreDocs;
        // The keys are sorted because the hits come back in score order.
        Console.WriteLine("Index: 'search' finds: " + string.Join(", ", hits.Select(hit => searcher.Doc(hit.Doc).Get(ModuleUtil.DocumentKey)).OrderBy(key => key)));

        // If the writer rejects the keyless document, its message is printed and the run goes on.
        try
        {
            writer.InvokeMethod("AddDocument", 1, new object[] { KeyedDocument(null, "A document without a key"), analyzer }, null);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Index: a document without a key: " + ex.Message);
        }
        // This reader is released before Spatial and Facets open readers of their own.
        reader.Dispose();

        Spatial(writer, analyzer);
        Facets(writer, analyzer, context, root);
        // Spatial and Facets add to the same index, so the writer is disposed only after both have
        // run.
        writer.Dispose();
    }

    static void Facets(SurrogateIndexWriter writer, Analyzer analyzer, CacheContext context, string root)
    {
        var config = new FacetsConfig();
        // The taxonomy lives in its own folder under root. The using var disposes it when the
        // method ends, after the reader and taxonomy reader declared later.
        using var taxonomyWriter = new DirectoryTaxonomyWriter(FSDirectory.Open(Path.Combine(root, "taxonomy")));
        foreach (var (key, category) in new[] { ("book-1", "Books"), ("book-2", "Books"), ("film-1", "Films") })
        {
            Document document = KeyedDocument(key, "product");
            document.Add(new FacetField("Category", category));
            // Overload 3 passes the document, the FacetsConfig and the taxonomy writer in the same
            // order as arguments 0 to 2 of FacetCommandProcessor.
            writer.InvokeMethod("AddDocument", 3, new object[] { document, config, taxonomyWriter, analyzer }, null);
        }
        writer.InvokeMethod("Commit", 0, new object[0], null);
        // The taxonomy reader below is opened from the writer after this commit.
        taxonomyWriter.Commit();

        using var reader = (SurrogateIndexReader)writer.InvokeMethod("GetReader", 0, new object[] { "reader-3" }, null).Response;
        var searcher = new SurrogateIndexSearcher("searcher-1", reader);
        var collector = new SurrogateFacetsCollector("collector-1", false, context);
        SurrogateFacetsCollector.Search(new object[] { searcher, new TermQuery(new Term("body", "product")), 10, collector }, 1);
        using var taxonomyReader = new DirectoryTaxonomyReader(taxonomyWriter);
        // The facets use the collector's NCacheFacetsCollector, which holds all the hits and each
        // bucket's hits.
        var facets = new SurrogateFastTaxonomyFacetCounts("facets-1", collector.NCacheFacetsCollector, taxonomyReader, config);
        Console.Write("Facets: " + facets.InvokeMethod("GetTopChildren", 0, new object[] { 10, "Category", new string[0] }, null).Response);
        // book-1 and book-2 are in Books and all three documents match "product", so the expected
        // count is 2.
        Console.WriteLine("Facets: Books: " + facets.InvokeMethod("GetSpecificValue", 0, new object[] { "Category", new[] { "Books" } }, null).Response);
    }

    static SpatialDocument Place(string key, double x, double y)
    {
        return new SpatialDocument() { Document = KeyedDocument(key, "place"), Shapes = new IShape[] { new Point(x, y) } };
    }

    static void Spatial(SurrogateIndexWriter writer, Analyzer analyzer)
    {
        // "place" is the field prefix, which is why the x and y values are read back from place_x
        // and place_y.
        var strategy = new PointStrategy("place");
        writer.InvokeMethod("WriteSpatialDocumentToIndex", 1, new object[] { Place("oslo", 10.75, 59.91), strategy, analyzer }, null);
        writer.InvokeMethod("WriteSpatialDocumentToIndex", 1, new object[] { Place("madrid", -3.70, 40.42), strategy, analyzer }, null);
        // The plural method takes an array of places in a single call.
        writer.InvokeMethod("WriteSpatialDocumentsToIndex", 1, new object[] { new[] { Place("lima", -77.04, -12.05), Place("tokyo", 139.69, 35.69) }, strategy, analyzer }, null);
        writer.InvokeMethod("Commit", 0, new object[0], null);

        using (var reader = (SurrogateIndexReader)writer.InvokeMethod("GetReader", 0, new object[] { "reader-2" }, null).Response)
        {
            var searcher = new IndexSearcher((IndexReader)reader.WrappedInstance);
            // Documents are ordered by key so the output does not depend on scores.
            foreach (var document in searcher.Search(new TermQuery(new Term("body", "place")), 10).ScoreDocs.Select(hit => searcher.Doc(hit.Doc)).OrderBy(doc => doc.Get(ModuleUtil.DocumentKey)))
                Console.WriteLine("Spatial: {0} at ({1}, {2})", document.Get(ModuleUtil.DocumentKey), document.GetField("place_x").GetDoubleValue(), document.GetField("place_y").GetDoubleValue());
        }
    }
}
