/*
 * Drives SurrogateIndexWriter by method name and overload through IndexHost, then checks the
 * results in committed bucket folders or through a reader. The tests cover: routing documents to
 * their key's bucket; updates and all four delete overloads; a commit where one bucket fails;
 * documents without keys; which thread runs a write; rollback, delete-all and clearing; and
 * flushing and force-merging segments.
 */
using Alachisoft.NCache.Common.Module;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

public class IndexWriterTests
{
    [Fact]
    public void EachDocumentLandsInTheBucketOfItsKey()
    {
        using var host = new IndexHost();
        // Both AddDocument overloads and both AddDocuments overloads route each document by its
        // key.
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(0), "apple"), host.Analyzer);
        host.Call("AddDocument", 2, IndexHost.Doc(host.KeyIn(1), "banana"), host.Analyzer);
        host.Call("AddDocuments", 1, new List<Document> { IndexHost.Doc(host.KeyIn(2), "cherry"), IndexHost.Doc(host.KeyIn(3), "date") }, host.Analyzer);
        host.Call("AddDocuments", 2, new List<Document> { IndexHost.Doc(host.KeyIn(3, 1), "elder") }, host.Analyzer);
        host.Call("Commit", 0);

        // Bucket 3 receives both "date" and "elder", so its count is 2.
        Assert.Equal(new[] { 1, 1, 1, 2 }, Enumerable.Range(0, 4).Select(bucket => host.DocsInBucketFolder(bucket)));
        Assert.Equal(new[] { host.KeyIn(1) }, host.Keys(new TermQuery(new Term("body", "banana"))));
    }

    [Fact]
    public void UpdatesAndTheFourDeleteOverloadsChangeTheIndex()
    {
        using var host = new IndexHost();
        // keys[4] is a second key in bucket 0.
        string[] keys = { host.KeyIn(0), host.KeyIn(1), host.KeyIn(2), host.KeyIn(3), host.KeyIn(0, 1) };
        host.Call("AddDocuments", 2, keys.Select(key => IndexHost.Doc(key, "fruit")).ToList(), host.Analyzer);
        Term KeyTerm(string key) => new Term(ModuleUtil.DocumentKey, key);

        // Updating by a key term replaces that document, so keys[0] now holds "pie" and keys[1]
        // "split" instead of "fruit".
        host.Call("UpdateDocument", 1, KeyTerm(keys[0]), new List<Document> { IndexHost.Doc(keys[0], "pie") }, host.Analyzer);
        host.Call("UpdateDocuments", 2, KeyTerm(keys[1]), new List<Document> { IndexHost.Doc(keys[1], "split") }, host.Analyzer);
        host.Call("DeleteDocuments", 1, KeyTerm(keys[2]));
        // The cast makes the Term[] a single argument. Without it, array covariance would let the
        // array itself become the params array.
        host.Call("DeleteDocuments", 2, (object)new[] { KeyTerm(keys[3]) });
        host.Call("Commit", 0);

        Assert.Equal(new[] { keys[0], keys[1], keys[4] }.OrderBy(key => key), host.AllKeys());
        Assert.Equal(new[] { keys[0] }, host.Keys(new TermQuery(new Term("body", "pie"))));
        // Only keys[4] still holds "fruit" after the updates and the two deletes.
        Assert.Equal(new[] { keys[4] }, host.Keys(new TermQuery(new Term("body", "fruit"))));

        // Overloads 3 and 4 delete by query instead of by term.
        host.Call("DeleteDocuments", 3, new TermQuery(KeyTerm(keys[0])));
        host.Call("DeleteDocuments", 4, (object)new Query[] { new TermQuery(KeyTerm(keys[1])) });
        host.Call("Commit", 0);

        Assert.Equal(new[] { keys[4] }, host.AllKeys());
    }

    [Fact]
    public void UpdateDocumentsReplacesTheTermsDocumentsWithTheWholeBlock()
    {
        using var host = new IndexHost();
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(0), "block"), host.Analyzer);
        string[] block = { host.KeyIn(1), host.KeyIn(1, 1), host.KeyIn(2) };

        // The term body:block matches the bucket-0 document, which is replaced by all three block
        // documents in buckets 1 and 2. The old key is gone.
        host.Call("UpdateDocuments", 2, new Term("body", "block"), block.Select(key => IndexHost.Doc(key, "block")).ToList(), host.Analyzer);
        host.Call("Commit", 0);

        Assert.Equal(block.OrderBy(key => key), host.AllKeys());
    }

    [Fact]
    public void ABucketThatCannotCommitFailsTheCommitAndTheOthersCommit()
    {
        using var host = new IndexHost();
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(0), "kept"), host.Analyzer);
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(1), "blocked"), host.Analyzer);
        string blocked = host.BucketFolder(1);
        if (System.IO.Directory.Exists(blocked))
            System.IO.Directory.Delete(blocked, true);
        // A file where bucket 1's folder should be makes that bucket's commit fail. The commit
        // then throws, yet bucket 0 is still committed.
        System.IO.File.WriteAllText(blocked, "a file where the bucket's folder should be");

        Assert.ThrowsAny<System.IO.IOException>(() => host.Call("Commit", 0));
        Assert.Equal(1, host.DocsInBucketFolder(0));
        // Puts a folder back where bucket 1 expects one before the host is disposed.
        System.IO.File.Delete(blocked);
        System.IO.Directory.CreateDirectory(blocked);
    }

    [Fact]
    public void ADocumentWithoutAKeyFailsTheCall()
    {
        using var host = new IndexHost();

        // A document with no key has no bucket; the call fails with "No target node available",
        // for adds and updates alike.
        var error = Assert.Throws<Exception>(() => host.Call("AddDocument", 1, IndexHost.Doc(null, "lost"), host.Analyzer));
        Assert.Contains("No target node available", error.Message);
        error = Assert.Throws<Exception>(() => host.Call("UpdateDocument", 1, new Term("body", "lost"), new List<Document> { IndexHost.Doc(null, "lost") }, host.Analyzer));
        Assert.Contains("No target node available", error.Message);
    }

    /// <summary>Tells which threads analyzed text.</summary>
    class ThreadRecordingAnalyzer : AnalyzerWrapper
    {
        public readonly ConcurrentBag<int> Threads = new ConcurrentBag<int>();
        private readonly Analyzer _analyzer;

        public ThreadRecordingAnalyzer(Analyzer analyzer) : base(PER_FIELD_REUSE_STRATEGY)
        {
            _analyzer = analyzer;
        }

        protected override Analyzer GetWrappedAnalyzer(string fieldName)
        {
            Threads.Add(Environment.CurrentManagedThreadId);
            return _analyzer;
        }
    }

    [Fact]
    public void WritesRunOnTheWritersThreadUnlessExecuteSyncIsSet()
    {
        using var host = new IndexHost();
        var queued = new ThreadRecordingAnalyzer(host.Analyzer);
        var sync = new ThreadRecordingAnalyzer(host.Analyzer);

        // By default the write runs on a thread other than the test's; after ExecuteSync is set,
        // analysis happens only on the calling thread.
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(0), "queued"), queued);
        Assert.True(host.Writer.InvokePropertySetter("SetExecuteSync", true).Success);
        Assert.Equal(true, host.Writer.InvokePropertyGetter("GetExecuteSync").Response);
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(1), "sync"), sync);
        host.Call("Commit", 0);

        Assert.DoesNotContain(Environment.CurrentManagedThreadId, queued.Threads);
        Assert.NotEmpty(queued.Threads);
        Assert.All(sync.Threads, thread => Assert.Equal(Environment.CurrentManagedThreadId, thread));
        Assert.Equal(2, host.AllKeys().Length);
    }

    [Fact]
    public void RollbackDeleteAllAndClearIndexDropDocuments()
    {
        using var host = new IndexHost();
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(0), "kept"), host.Analyzer);
        host.Call("Commit", 0);
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(0, 1), "rolled back"), host.Analyzer);
        // Rollback drops the uncommitted second document, so bucket 0 keeps only the committed
        // one.
        host.Call("Rollback", 0);
        Assert.Equal(1, host.DocsInBucketFolder(0));

        using var other = new IndexHost();
        other.Call("AddDocument", 1, IndexHost.Doc(other.KeyIn(1), "gone"), other.Analyzer);
        other.Call("Commit", 0);
        other.Call("DeleteAll", 0);
        other.Call("Commit", 0);
        Assert.Empty(other.AllKeys());

        other.Call("AddDocument", 1, IndexHost.Doc(other.KeyIn(2), "cleared"), other.Analyzer);
        other.Call("Commit", 0);
        // ClearIndex returns before writing finishes, so the test polls GetIsWritingComplete for
        // up to 10 seconds before checking the folder.
        other.Writer.ClearIndex();
        Assert.True(SpinWait.SpinUntil(() => (bool)other.Writer.InvokePropertyGetter("GetIsWritingComplete").Response, 10000));
        Assert.Equal(0, other.DocsInBucketFolder(2));
    }

    [Fact]
    public void FlushWritesSegmentsAndForceMergeJoinsThem()
    {
        using var host = new IndexHost();
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(0), "first"), host.Analyzer);
        // Before any flush no segment-info (.si) file exists; Flush writes one.
        Assert.DoesNotContain((string[])host.IndexDirectory.InvokeMethod("ListAll", 0, new object[0], null).Response, name => name.EndsWith(".si"));

        host.Call("Flush", 0, false, false);
        Assert.Contains((string[])host.IndexDirectory.InvokeMethod("ListAll", 0, new object[0], null).Response, name => name.EndsWith(".si"));

        host.Call("Commit", 0);
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(0, 1), "second"), host.Analyzer);
        host.Call("Commit", 0);
        // ForceMerge to 1 segment with waiting, then a commit, leaves bucket 0 with one leaf
        // holding both documents.
        host.Call("ForceMerge", 0, 1, true);
        host.Call("Commit", 0);
        using (var folder = Lucene.Net.Store.FSDirectory.Open(host.BucketFolder(0)))
        using (var reader = DirectoryReader.Open(folder))
        {
            Assert.Single(reader.Leaves);
            Assert.Equal(2, reader.NumDocs);
        }
    }
}
