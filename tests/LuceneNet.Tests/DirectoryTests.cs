/*
 * Exercises SurrogateNCacheDirectory through an IndexHost. Its commands are invoked by name and
 * overload the way the server invokes them. The tests cover where bucket folders are placed for
 * each topology and what the file commands read from the lead bucket. They also check the
 * before/after notices a single registered listener receives, and that DisposeDirectory disposes
 * another registered directory found by uid.
 */
using Alachisoft.NCache.Common.Enum;
using Lucene.Net.Store;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class DirectoryTests
{
    /// <summary>
    /// Records delete notices in the order they arrive, so the full sequence can be compared.
    /// </summary>
    class RecordingListener : IDirectoryEventListener
    {
        public readonly List<string> Events = new List<string>();
        public void OnBeforeDirectoryDelete(string name) => Events.Add("before " + name);
        public void OnAfterDirectoryDelete(string name) => Events.Add("after " + name);
    }

    /// <summary>
    /// A local cache puts bucket folders straight under the index folder. A replicated one nests
    /// them under "main", or under "replica" when the context starts as a mirror.
    /// </summary>
    [Theory]
    [InlineData(CacheTopology.Local, false, "")]
    [InlineData(CacheTopology.Replicated, false, "main")]
    [InlineData(CacheTopology.Replicated, true, "replica")]
    public void EachBucketKeepsItsFilesInItsOwnFolder(CacheTopology topology, bool mirror, string subfolder)
    {
        // setUp runs on the context before IndexHost builds the directory, so the mirror flag is
        // already set when folders are chosen.
        using var host = new IndexHost(topology, context => context.IsStartedAsMirror = mirror);
        host.Call("Commit", 0);

        string indexFolder = Path.Combine(host.Root, "docs", subfolder);
        // GetDirectories does not guarantee an order, so names are sorted before comparing with
        // docs-0 to docs-3.
        Assert.Equal(new[] { "docs-0", "docs-1", "docs-2", "docs-3" }, System.IO.Directory.GetDirectories(indexFolder).Select(Path.GetFileName).OrderBy(name => name));
    }

    [Fact]
    public void FileCommandsAnswerFromTheLeadBucketsFiles()
    {
        using var host = new IndexHost();
        // The document goes to bucket 0 and is committed, so the lead bucket's folder contains
        // real segment files.
        host.Call("AddDocument", 1, IndexHost.Doc(host.KeyIn(0), "lead"), host.Analyzer);
        host.Call("Commit", 0);
        string leadFolder = host.BucketFolder(0);
        object Call(string method, params object[] arguments) => host.IndexDirectory.InvokeMethod(method, 0, arguments, null).Response;

        // Both listings are sorted: ListAll must return exactly the files on disk in bucket 0's
        // folder.
        Assert.Equal(System.IO.Directory.GetFiles(leadFolder).Select(Path.GetFileName).OrderBy(name => name), ((string[])Call("ListAll")).OrderBy(name => name));
        // Lucene names the first commit's segments file segments_1.
        Assert.Equal(true, Call("FileExists", "segments_1"));
        Assert.Equal(false, Call("FileExists", "missing"));
        Assert.Equal(new FileInfo(Path.Combine(leadFolder, "segments_1")).Length, Call("FileLength", "segments_1"));
        Assert.True(host.IndexDirectory.InvokeMethod("Sync", 0, new object[] { new List<string> { "segments_1" } }, null).Success);
        // The lock id is compared with the one from an FSDirectory opened on the same folder.
        using (var lead = FSDirectory.Open(leadFolder))
            Assert.Equal(lead.GetLockID(), Call("GetLockID"));
        Assert.Contains("docs-0", (string)Call("NDToString"));
    }

    [Fact]
    public void DeletesTellTheListenerBeforeAndAfter()
    {
        using var host = new IndexHost();
        host.Call("Commit", 0);
        var listener = new RecordingListener();
        host.IndexDirectory.RegisterEventListener(listener);
        // Only one listener may be registered; a second registration throws.
        Assert.Throws<Exception>(() => host.IndexDirectory.RegisterEventListener(new RecordingListener()));

        host.IndexDirectory.InvokeMethod("DeleteFile", 0, new object[] { "segments.gen" }, null);
        // The search covers every folder under the root, so no bucket may still hold segments.gen.
        Assert.Empty(System.IO.Directory.GetFiles(host.Root, "segments.gen", SearchOption.AllDirectories));

        // Deleting an index under a name other than the directory's own throws. The listener still
        // gets "before other" but no "after other", and the docs folder survives.
        Assert.Throws<Exception>(() => host.IndexDirectory.InvokeMethod("DeleteIndex", 0, new object[] { "other" }, null));
        Assert.True(System.IO.Directory.Exists(Path.Combine(host.Root, "docs")));

        // Deleting under the directory's own name removes the whole docs folder.
        host.IndexDirectory.InvokeMethod("DeleteIndex", 0, new object[] { "docs" }, null);
        Assert.False(System.IO.Directory.Exists(Path.Combine(host.Root, "docs")));
        Assert.Equal(new[] { "before segments.gen", "after segments.gen", "before other", "before docs", "after docs" }, listener.Events);
    }

    [Fact]
    public void DisposeDirectoryRemovesTheNamedServerObject()
    {
        using var host = new IndexHost();
        // The second directory has uid "directory-2" and is registered with the caching module, so
        // DisposeDirectory can find it by that uid.
        var other = host.OtherDirectory("other");
        host.Context.CachingModule.RegisterServerObject(other);

        Assert.True(host.IndexDirectory.InvokeMethod("DisposeDirectory", 0, new object[] { "directory-2" }, null).Success);

        // Only the named directory is disposed; the directory that received the call stays alive.
        Assert.True(other.Disposed);
        Assert.False(host.IndexDirectory.Disposed);
    }
}
