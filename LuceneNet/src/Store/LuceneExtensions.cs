/*
 * Attaches module state to library objects without changing their types. Two ConditionalWeakTables
 * map each Directory to a status latch and a bucket id, and each IndexWriter to a dirty flag; an
 * entry lives only as long as its key object. The FSDirectory.Open overload records the bucket id,
 * and MultiReader.GetReader later reads it to find the sub-reader of a bucket. UnsafeAccessor
 * externs give by-reference access to private fields of library types.
 */
using Alachisoft.NCache.Common.Threading;
using Lucene.Net.Index;
using Lucene.Net.Util;
using System.IO;
using System.Runtime.CompilerServices;

namespace Lucene.Net.Store
{
    /// <summary>
    /// Members that the module uses on the library's types: the bucket a directory holds and its
    /// status, the writer's dirty flag, and internal fields of the library.
    /// </summary>
    public static class LuceneExtensions
    {
        /// <summary>
        /// BucketId stays -1 until the bucket-aware Open records one. The status latch starts at
        /// DirectoryStatus.None.
        /// </summary>
        private class DirectoryState
        {
            public readonly Latch StatusLatch = new Latch(DirectoryStatus.None);
            public int BucketId = -1;
        }

        private class WriterState
        {
            public bool IsDirty;
        }

        /// <summary>
        /// GetOrCreateValue adds a default state on first use, so reading StatusLatch or IsDirty on
        /// an object never seen before still works: the dirty flag reads false and the latch reads
        /// None.
        /// </summary>
        private static readonly ConditionalWeakTable<Directory, DirectoryState> _directories = new ConditionalWeakTable<Directory, DirectoryState>();
        private static readonly ConditionalWeakTable<IndexWriter, WriterState> _writers = new ConditionalWeakTable<IndexWriter, WriterState>();

        /// <summary>
        /// Each accessor returns a ref to the library's private field of exactly this name. If the
        /// library renames the field, the call fails at run time instead of at compile time.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "matchVersion")]
        private static extern ref LuceneVersion MatchVersion(LiveIndexWriterConfig config);

        [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "lf")]
        private static extern ref LockFactory VerifiedLockFactory(VerifyingLockFactory factory);

        [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "stream")]
        private static extern ref Stream VerifierStream(VerifyingLockFactory factory);

        extension(Directory directory)
        {
            public Latch StatusLatch => _directories.GetOrCreateValue(directory).StatusLatch;

            /// <summary>
            /// Disposes the directory unless its DoNotDispose bit is set.
            /// </summary>
            public void DisposeOnRemoval()
            {
                // Only the DoNotDispose bit is tested here. A directory still used elsewhere
                // survives removal, whatever Functional or Remove says.
                if (!directory.StatusLatch.IsAnyBitsSet(DirectoryStatus.DoNotDispose))
                    directory.Dispose();
            }
        }

        extension(FSDirectory)
        {
            /// <summary>
            /// Opens the folder and remembers which bucket the directory holds.
            /// </summary>
            public static FSDirectory Open(string path, LockFactory lockFactory, int bucketId)
            {
                FSDirectory directory = FSDirectory.Open(path, lockFactory);
                // FSDirectory.Open yields a new instance, so the bucket id is recorded on that
                // instance only. Another directory over the same folder keeps its own state.
                _directories.GetOrCreateValue(directory).BucketId = bucketId;
                return directory;
            }
        }

        extension(MultiReader multiReader)
        {
            /// <summary>
            /// The sub-reader whose directory holds the bucket, or null.
            /// </summary>
            public IndexReader GetReader(int bucketId)
            {
                // Only the direct children are checked. TryGetValue skips directories that have no
                // state without adding entries for them. For example, with children over buckets 2
                // and 5, GetReader(5) returns the second child.
                foreach (IndexReaderContext child in multiReader.Context.Children)
                {
                    Directory directory = (child.Reader as DirectoryReader)?.Directory;
                    if (directory != null && _directories.TryGetValue(directory, out DirectoryState state) && state.BucketId == bucketId)
                        return child.Reader;
                }
                return null;
            }
        }

        extension(IndexWriter writer)
        {
            public bool IsDirty
            {
                get => _writers.GetOrCreateValue(writer).IsDirty;
                set => _writers.GetOrCreateValue(writer).IsDirty = value;
            }
        }

        extension(IndexWriterConfig config)
        {
            // Reads the private matchVersion of the config. IndexWriterConfig derives from
            // LiveIndexWriterConfig, which is the type the accessor takes.
            public LuceneVersion matchVersion => MatchVersion(config);
        }

        extension(VerifyingLockFactory factory)
        {
            // lf exposes the lock factory that the verifying factory wraps, and stream exposes the
            // stream it verifies through.
            public LockFactory lf => VerifiedLockFactory(factory);
            public Stream stream => VerifierStream(factory);
        }
    }
}
