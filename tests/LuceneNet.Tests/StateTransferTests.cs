/*
 * Checks how the per-bucket writer and directory behave around a bucket state transfer. Buckets
 * marked to move or removed hide their directory and writer until reset. Deleting bucket data
 * closes the bucket and removes its folder. A writer reinitialized on another directory opens
 * bucket writers on demand after InitializeAfterStateTransfer. Writes to a halted bucket are
 * logged, then written or handed to the bucket's new owner once logging stops. Results are read
 * back through bucket folders, keys and document counts.
 */
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.LuceneCachingModule;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class StateTransferTests
{
    [Fact]
    public void AMovedOrRemovedBucketIsHiddenUntilItIsFunctionalAgain()
    {
        using var host = new IndexHost();
        // The wrapped MultiIndexWriter exposes bucket-level calls such as GetWriter that the
        // surrogate does not.
        var writers = (MultiIndexWriter)host.Writer.WrappedInstance;

        host.IndexDirectory.MarkBucketToMove(1);
        // While bucket 1 is marked to move, neither its directory nor its writer is returned, even
        // when GetWriter's second argument is true.
        Assert.Null(host.IndexDirectory.GetDirectory(1));
        Assert.Null(writers.GetWriter(1, true));

        host.IndexDirectory.ResetBucketToFunctional(1);
        Assert.NotNull(host.IndexDirectory.GetDirectory(1));
        Assert.NotNull(writers.GetWriter(1));

        host.IndexDirectory.MarkBucketRemoved(2);
        // A removed bucket yields null even from GetAndCreateDirectory, so writes cannot recreate
        // it.
        Assert.Null(host.IndexDirectory.GetAndCreateDirectory(2));
        Assert.Null(writers.GetWriter(2));
    }

    [Fact]
    public void DeleteBucketDataClosesTheBucketAndDeletesItsFolder()
    {
        using var host = new IndexHost();
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(3), "moved away"), host.Analyzer);
        // The commit makes the bucket 3 folder exist on disk before it is deleted.
        host.Call("Commit", 0);
        string folder = host.BucketFolder(3);

        host.Writer.DeleteBucketData(3, folder);

        Assert.False(System.IO.Directory.Exists(folder));
        Assert.Null(((MultiIndexWriter)host.Writer.WrappedInstance).GetWriter(3));
        // No remaining directory carries bucket 3's folder name "docs-3".
        Assert.DoesNotContain(host.IndexDirectory.GetAllDirectories(), directory => ((FSDirectory)directory).Directory.Name == "docs-3");
    }

    [Fact]
    public void AfterAStateTransferABatchOpensTheWritersOfItsBuckets()
    {
        using var host = new IndexHost();
        host.ReInitializeWriter(host.OtherDirectory("received"));
        ((MultiIndexWriter)host.Writer.WrappedInstance).InitializeAfterStateTransfer();

        host.Call("AddDocuments", 1, new List<Document> { IndexHost.Doc(host.KeyIn(0), "zero"), IndexHost.Doc(host.KeyIn(1), "one") }, host.Analyzer);
        host.Call("Commit", 0);

        // The two-document batch is split by bucket, leaving one document in each bucket folder.
        Assert.Equal(new[] { 1, 1 }, new[] { 0, 1 }.Select(bucket => host.DocsInBucketFolder(bucket, "received")));
    }

    static IndexHost HostLoggingBucket(int bucket)
    {
        var host = new IndexHost(CacheTopology.Partitioned);
        var transfer = new LockBucketInfo() { BucketId = bucket, IndexName = "docs" };
        // Sets the same status bit that CommitBeforeStateTransfer is later shown to set, so writes
        // to this bucket are logged instead of indexed.
        transfer.SetStatusBit(4, 0);
        host.Writer.HaltOperationForParticularBucket(transfer);
        return host;
    }

    [Fact]
    public void WritesToABucketUnderTransferAreLoggedAndWrittenOnceWhenLoggingStops()
    {
        using var host = HostLoggingBucket(0);

        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(0), "held"), host.Analyzer);
        host.Call("UpdateDocuments", 2, new Term("body", "block"), new List<Document> { IndexHost.Doc(host.KeyIn(0, 1), "block"), IndexHost.Doc(host.KeyIn(1), "block") }, host.Analyzer);
        host.Call("Commit", 0);
        // The AddDocument and the bucket-0 half of the update are held back; only the bucket-1
        // document reaches the commit.
        Assert.Equal(new[] { host.KeyIn(1) }, host.AllKeys());

        host.Writer.StopLoggingOperation(0);
        host.Call("Commit", 0);
        // Stopping the log replays the held writes, so all three keys appear and each appears
        // once.
        Assert.Equal(new[] { host.KeyIn(0), host.KeyIn(0, 1), host.KeyIn(1) }.OrderBy(key => key), host.AllKeys());
    }

    [Fact]
    public void ALoggedDocumentWhoseBucketHasMovedIsHandedToItsNewNode()
    {
        using var host = HostLoggingBucket(3);
        var moved = IndexHost.Doc(host.KeyIn(3), "moved");
        host.Call("AddDocument", 1, moved, host.Analyzer);

        // Bucket 3 changes owner while its writes are still logged, so the replay forwards them
        // instead of writing locally.
        host.Context.CachingModule.DistributionMgr.BucketOwners[3] = IndexHost.OtherNode;
        host.Writer.StopLoggingOperation(3);
        host.Call("Commit", 0);

        Assert.Empty(host.AllKeys());
        // Exactly one module operation is sent, keyed by the new owner. Slot 3 of its payload is
        // an object array whose slot 1 is the method name and slot 3 the same document instance.
        var handed = Assert.Single(host.Context.CachingModule.ModuleOperations);
        Assert.Equal(IndexHost.OtherNode, handed.Key);
        var call = (object[])handed.Value[3];
        Assert.Equal("AddDocument", call[1]);
        Assert.Same(moved, call[3]);
    }

    [Fact]
    public void FinalizingAStateTransferCommits()
    {
        using var host = new IndexHost(CacheTopology.Partitioned);
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(2), "two"), host.Analyzer);

        // No explicit Commit follows: finalizing alone makes the pending document land in bucket
        // 2's folder.
        host.Writer.FinalizeStateTransfer();

        Assert.Equal(1, host.DocsInBucketFolder(2));
    }

    [Fact]
    public void CommitsAndCountsBeforeATransferCoverOneBucket()
    {
        using var host = new IndexHost(CacheTopology.Partitioned);
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(1), "one"), host.Analyzer);
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(2), "two"), host.Analyzer);
        var transfer = new LockBucketInfo() { BucketId = 1, IndexName = "docs" };
        transfer.SetStatusBit(2, 0);
        host.Writer.HaltOperationForParticularBucket(transfer);

        // Only the bucket under transfer is committed; bucket 2's folder has no index yet. On the
        // latch, bit 4 becomes set and bit 2 is cleared.
        host.Writer.CommitBeforeStateTransfer(1);

        Assert.Equal(1, host.DocsInBucketFolder(1));
        using (var uncommitted = FSDirectory.Open(host.BucketFolder(2)))
            Assert.False(DirectoryReader.IndexExists(uncommitted));
        Assert.True(transfer.BucketTxfrLatch.IsAnyBitsSet(4));
        Assert.False(transfer.BucketTxfrLatch.IsAnyBitsSet(2));

        host.Writer.CommitActiveChanges(2);
        Assert.Equal(1, host.DocsInBucketFolder(2));

        // The total counts both buckets. Bucket 7, which never got a document, reports 0 rather
        // than failing.
        Assert.Equal(2, host.Writer.GetTotalNumDocs(true));
        Assert.Equal(1, host.Writer.GetNumDocs(2, true));
        Assert.Equal(0, host.Writer.GetNumDocs(7, true));
        // Bucket 2's writer still reports IsDirty after CommitActiveChanges.
        Assert.True(((MultiIndexWriter)host.Writer.WrappedInstance).GetWriter(2).IsDirty);
    }
}
