/*
 * Holds two test classes. WriterStateTests checks the writer's named property getters and setters,
 * its surrogate state, and disposal through ClearLock or DisposeWriter. It also covers a writer
 * being opened while the writers are disposed, and moving the writer to another directory.
 * ClusterTests sets up the cache context so that another node owns a bucket or the host runs as a
 * mirror. It then checks which writes are indexed locally, handed to another node as module
 * operations, or recorded as replicated.
 */
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Module;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class WriterStateTests
{
    [Fact]
    public void GettersAndSettersReportTheBucketWriters()
    {
        using var host = new IndexHost();
        // Three uncommitted documents: one in bucket 0 and two in bucket 1.
        host.Call("AddDocuments", 1, new List<Document> { IndexHost.Doc(host.KeyIn(0), "zero"), IndexHost.Doc(host.KeyIn(1), "one"), IndexHost.Doc(host.KeyIn(1, 1), "two") }, host.Analyzer);
        // Property calls return a response object; the helper unwraps its value.
        object Get(string property) => host.Writer.InvokePropertyGetter(property).Response;

        Assert.Equal(true, Get("GetIsWritingComplete"));
        Assert.Equal(false, Get("GetExecuteSync"));
        // GetMaxDoc counts all three buffered documents, while GetNumDocs reports 1.
        Assert.Equal(3, Get("GetMaxDoc"));
        Assert.Equal(1, Get("GetNumDocs"));
        Assert.True(host.Writer.InvokePropertySetter("SetKeepFullyDeletedSegments", true).Success);
        Assert.Equal(true, Get("GetKeepFullyDeletedSegments"));
        // An unknown property name reports failure instead of throwing.
        Assert.False(host.Writer.InvokePropertySetter("Unknown", true).Success);

        // The surrogate state exposes the client id, index name, active flag and type name, and
        // hands back the same analyzer instance.
        var state = host.Writer.GetSurrogateObjectState();
        Assert.Equal(("client-1", "docs", true, "SurrogateIndexWriter"), (state.ClientID, state.IndexName, state.Active, state.InstanceType));
        Assert.Same(host.Analyzer, state.Analyzer);
    }

    [Fact]
    public void ClearLockAndDisposeWriterDisposeTheWriter()
    {
        using var cleared = new IndexHost();
        // ClearLock, called through the directory, is marked for replication and disposes the
        // whole multi-bucket writer. Later writes and AddIndexes then throw
        // ObjectDisposedException.
        var response = cleared.IndexDirectory.InvokeMethod("ClearLock", 0, new object[] { "write.lock" }, null);
        Assert.True(response.ReplicateOperation);
        Assert.True(((MultiIndexWriter)cleared.Writer.WrappedInstance).IsDisposed);
        Assert.Throws<ObjectDisposedException>(() => cleared.Call("AddDocument", 1, IndexHost.Doc(cleared.KeyIn(0), "late"), cleared.Analyzer));
        Assert.Throws<ObjectDisposedException>(() => cleared.Call("AddIndexes", 1, 1, cleared.IndexDirectory));

        using var disposed = new IndexHost();
        // The writer is registered with the caching module before DisposeWriter is called with its
        // id "writer-1".
        disposed.Context.CachingModule.RegisterServerObject(disposed.Writer);
        disposed.Call("DisposeWriter", 1, "writer-1");
        Assert.True(disposed.Writer.Disposed);
        Assert.True(((MultiIndexWriter)disposed.Writer.WrappedInstance).IsDisposed);
    }

    /// <summary>Runs an action when a writer releases its write lock, as it does last when it is disposed.</summary>
    class ReleaseHookLockFactory : LockFactory
    {
        /// <summary>
        /// Set after the writer is open, so only lock releases during disposal run the action.
        /// </summary>
        public Action OnRelease;

        /// <summary>
        /// Each lock refers back to its factory, so an OnRelease assigned later still reaches locks
        /// that already exist.
        /// </summary>
        public override Lock MakeLock(string lockName) => new HookLock(this);

        public override void ClearLock(string lockName)
        {
        }

        class HookLock : Lock
        {
            private readonly ReleaseHookLockFactory _factory;

            public HookLock(ReleaseHookLockFactory factory)
            {
                _factory = factory;
            }

            /// <summary>
            /// Obtain always succeeds and IsLocked always reports false, so locking never blocks
            /// the writers.
            /// </summary>
            public override bool Obtain() => true;

            public override bool IsLocked() => false;

            /// <summary>
            /// Releasing the lock calls the hook, giving the test a point inside the writer's
            /// disposal.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                _factory.OnRelease?.Invoke();
            }
        }
    }

    [Fact]
    public void DisposingTheWritersWhileAnotherCallerOpensOneLeavesNoneOpen()
    {
        using var host = new IndexHost();
        var factory = new ReleaseHookLockFactory();
        var directory = host.OtherDirectory("opening");
        directory.SetLockFactory(factory);
        host.ReInitializeWriter(directory);
        var writers = (MultiIndexWriter)host.Writer.WrappedInstance;
        // Without this call, GetWriter with a second argument of true could not open bucket
        // writers in the new directory.
        writers.InitializeAfterStateTransfer();
        // Bucket 0's writer is opened, so disposal releases its lock and fires the hook.
        var first = writers.GetWriter(0, true);
        System.Threading.Tasks.Task<IndexWriter> opening = null;
        factory.OnRelease = () =>
        {
            // The first release starts one task that opens bucket 1's writer mid-disposal; ??=
            // keeps later releases from starting another. Wait(500) lets that task run for up to
            // half a second before disposal continues.
            opening ??= System.Threading.Tasks.Task.Run(() => writers.GetWriter(1, true));
            opening.Wait(500);
        };

        host.Writer.DisposeWriter();

        Assert.True(first.IsClosed);
        // The concurrent open returns null, so disposal leaves no writer behind.
        Assert.Null(opening.Result);
    }

    [Fact]
    public void ReInitializeMovesTheWriterToANewDirectory()
    {
        using var host = new IndexHost();
        var directory = host.OtherDirectory("moved");

        // Returns the previous object id "writer-1"; the writer continues as "writer-2".
        string previous = host.ReInitializeWriter(directory);
        host.Writer.InitializeAsync();
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(2), "moved"), host.Analyzer);
        host.Call("Commit", 0);

        Assert.Equal(("writer-1", "writer-2"), (previous, host.Writer.ObjectUID));
        // Only the new directory reports an open writer, and the written document lands in its
        // bucket 2 folder.
        Assert.False(host.IndexDirectory.HasWriterOpened);
        Assert.True(directory.HasWriterOpened);
        Assert.Same(directory, host.Writer.SurrogateNCacheDirectory);
        Assert.Equal(1, host.DocsInBucketFolder(2, "moved"));
    }
}

public class ClusterTests
{
    /// <summary>
    /// Bucket 3 gets another owner and leaves the permanent local buckets, so writes to it are
    /// treated as remote.
    /// </summary>
    static void OtherNodeOwnsBucketThree(Alachisoft.NCache.Extensibility.Module.CacheContext context)
    {
        context.CachingModule.DistributionMgr.BucketOwners[3] = IndexHost.OtherNode;
        context.CachingModule.DistributionMgr.PermanentLocalBucketIds.Remove(3);
    }

    [Fact]
    public void ADocumentOfAnotherNodesBucketIsHandedToThatNode()
    {
        using var host = new IndexHost(CacheTopology.Partitioned, OtherNodeOwnsBucketThree);
        // One context object is passed to every call, so the forwarded and replicated records can
        // be compared with it.
        var operation = new ModuleOperationContext();
        var remote = IndexHost.Doc(host.KeyIn(3), "remote");

        host.Writer.InvokeMethod("AddDocument", 1, new object[] { remote, host.Analyzer }, operation);
        // The batch mixes a remote bucket-3 document with a local bucket-0 one.
        host.Writer.InvokeMethod("AddDocuments", 1, new object[] { new List<Document> { IndexHost.Doc(host.KeyIn(3, 1), "remote"), IndexHost.Doc(host.KeyIn(0), "local") }, host.Analyzer }, operation);
        host.Writer.InvokeMethod("Commit", 0, new object[0], operation);

        // Only the local document is indexed here.
        Assert.Equal(new[] { host.KeyIn(0) }, host.AllKeys());
        var handed = host.Context.CachingModule.ModuleOperations;
        Assert.Equal(new[] { IndexHost.OtherNode, IndexHost.OtherNode }, handed.Select(call => call.Key));
        var single = (object[])handed[0].Value[3];
        // The forwarded single write carries 2, the method name, the writer id "writer-1", the
        // same document, the analyzer and the caller's context.
        Assert.Equal(new object[] { 2, "AddDocument", "writer-1", remote, host.Analyzer, operation }, single);
        var batch = (object[])handed[1].Value[3];
        Assert.Equal("AddDocuments", batch[1]);
        // The forwarded batch keeps only the remote document, identified through GetDocumentKey.
        Assert.Equal(host.KeyIn(3, 1), ((List<IEnumerable<IIndexableField>>)batch[3]).Select(SurrogateIndexWriter.GetDocumentKey).Single());
        // Every write, the forwarded ones too, is replicated from a node that is not a mirror.
        Assert.Equal(new[] { operation, operation, operation }, host.Context.CachingModule.ReplicatedOperations);
    }

    [Fact]
    public void AnUpdatedDocumentOfAnotherNodesBucketIsHandedToThatNode()
    {
        using var host = new IndexHost(CacheTopology.Partitioned, OtherNodeOwnsBucketThree);
        var single = IndexHost.Doc(host.KeyIn(3), "single");
        var inBatch = IndexHost.Doc(host.KeyIn(3, 1), "batch");

        // Both updates target a document in a bucket this node does not own.
        host.Call("UpdateDocument", 2, new Term(ModuleUtil.DocumentKey, host.KeyIn(3)), new List<Document> { single }, host.Analyzer);
        host.Call("UpdateDocuments", 2, new Term("body", "batch"), new List<Document> { inBatch, IndexHost.Doc(host.KeyIn(0), "batch") }, host.Analyzer);
        host.Call("Commit", 0);

        Assert.Equal(new[] { host.KeyIn(0) }, host.AllKeys());
        var handed = host.Context.CachingModule.ModuleOperations;
        Assert.Equal(new[] { IndexHost.OtherNode, IndexHost.OtherNode }, handed.Select(call => call.Key));
        // Each remote document of an update is forwarded as an AddDocument call of its own, with
        // null in the context slot.
        Assert.Equal(new object[] { 2, "AddDocument", "writer-1", single, host.Analyzer, null }, (object[])handed[0].Value[3]);
        Assert.Equal(new object[] { 2, "AddDocument", "writer-1", inBatch, host.Analyzer, null }, (object[])handed[1].Value[3]);
    }

    [Fact]
    public void AMirrorWritesTheDocumentsOfTheActiveNode()
    {
        // A mirror in replicated topology, where every bucket is owned by the other node and that
        // node is in the cluster address map.
        using var host = new IndexHost(CacheTopology.Replicated, context =>
        {
            context.IsStartedAsMirror = true;
            context.ClusterIPMap[IndexHost.OtherNode] = IndexHost.OtherNode;
            foreach (int bucket in context.CachingModule.DistributionMgr.BucketOwners.Keys.ToList())
                context.CachingModule.DistributionMgr.BucketOwners[bucket] = IndexHost.OtherNode;
        });

        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(1), "copy"), host.Analyzer);
        host.Call("Commit", 0);

        // Even though every bucket belongs to the other node, the mirror indexes the document
        // locally.
        Assert.Equal(new[] { host.KeyIn(1) }, host.AllKeys());
    }

    [Fact]
    public void AMirrorReplicatesNothing()
    {
        using var host = new IndexHost(CacheTopology.Replicated, context => context.IsStartedAsMirror = true);

        host.Call("AddDocuments", 1, new List<Document> { IndexHost.Doc(host.KeyIn(0), "copy") }, host.Analyzer);
        host.Call("Commit", 0);

        // The mirror records no replicated operation, yet still indexes the document.
        Assert.Empty(host.Context.CachingModule.ReplicatedOperations);
        Assert.Equal(new[] { host.KeyIn(0) }, host.AllKeys());
    }
}
