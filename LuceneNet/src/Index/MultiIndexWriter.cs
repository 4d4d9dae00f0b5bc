/*
 * Routes Lucene IndexWriter operations to one writer per local bucket. Writers are created on
 * demand and kept in a map guarded by _lockObject, and each call fans out over the bucket ids the
 * directory currently reports. A status latch gates the per-bucket operations: InitializeAsync or
 * InitializeAfterStateTransfer must run first, and until INITIALIZED or DISPOSED is set, calls
 * block in WaitForInitialization. Counting calls add up the per-bucket results, yes/no queries
 * stop at the first bucket that answers true, and Commit, Flush and GetReader work on buckets in
 * parallel. Dispose sets DISPOSED, then closes and clears every registered writer.
 */
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.Threading;
using Lucene.Net.Analysis;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Search.Similarities;
using Lucene.Net.Store;
using Lucene.Net.Support;
using Lucene.Net.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Lucene.Net.Index
{
    /// <summary>
    /// Holds no documents itself; each operation looks up or creates the writer for a bucket
    /// through GetWriter and forwards the call to it.
    /// </summary>
    public class MultiIndexWriter
    {
        /// <summary>
        /// Keyed by bucket id. Every read or write of this map happens under _lockObject.
        /// </summary>
        IDictionary<int, IndexWriter> IndexWriters;
        /// <summary>
        /// Used only to name the instance in the ObjectDisposedException message.
        /// </summary>
        string _indexName;
        SurrogateNCacheDirectory _directory;
        /// <summary>
        /// Only its match version is reused when a new bucket writer is built; the analyzer comes
        /// from the Analyzer property.
        /// </summary>
        IndexWriterConfig _conf;
        /// <summary>
        /// Taken from the config at construction and handed to the config of every writer that
        /// GetWriter creates.
        /// </summary>
        public Analyzer Analyzer { get; internal set; }
        /// <summary>
        /// Guards the writer map, and also serializes the GetReader calls made while building
        /// combined readers.
        /// </summary>
        object _lockObject = new object();
        /// <summary>
        /// Starts at UNINITIALIZED (no bits set); the Status constants are combined as bit flags on
        /// it.
        /// </summary>
        private Latch _statusLatch = new Latch(Status.UNINITIALIZED);

        /// <summary>
        /// No writer is opened here; writers appear only when GetWriter runs with needToCreate
        /// true, first in InitializeAsync.
        /// </summary>
        public MultiIndexWriter(SurrogateNCacheDirectory directory, IndexWriterConfig conf)
        {
            _directory = directory;
            _conf = conf;
            Analyzer = conf.Analyzer;
            IndexWriters = new Dictionary<int, IndexWriter>();
            _indexName = _directory.IndexName;
        }

        /// <summary>
        /// Both properties return the directory's PermanentLocalBucketIds. The loops below read
        /// Count and the element at each step, so they follow the directory's live list.
        /// </summary>
        internal IList<int> LocalBucketIds
        {
            get { return _directory.PermanentLocalBucketIds; }
        }

        internal IList<int> PermanentLocalBucketIds
        {
            get { return _directory.PermanentLocalBucketIds; }
        }

        /// <summary>
        /// Returns as soon as either bit is set, and throws when the wait ended on DISPOSED, so an
        /// operation does not go on against a disposed instance.
        /// </summary>
        void WaitForInitialization()
        {
            _statusLatch.WaitForAny(Status.INITIALIZED | Status.DISPOSED);
            CheckIfDisposed();
        }

        /// <summary>
        /// Reads the DISPOSED bit without waiting, so it can be polled inside parallel loops.
        /// </summary>
        public bool IsDisposed { get { return _statusLatch.IsAnyBitsSet(Status.DISPOSED); } }

        /// <summary>
        /// Fails fast before any wait; WaitForInitialization calls it again after waking, to catch
        /// a disposal that happened while blocked.
        /// </summary>
        void CheckIfDisposed()
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException("MultiIndexWriter(" + _indexName + ")");
            }
        }

        #region Internal Methods
        /// <summary>
        /// Under the lock, clears any Lucene write lock left on the bucket's directory, then closes
        /// and drops the bucket in the directory. The map entry is removed in the finally even if
        /// closing throws. The files at path are deleted whether or not a writer was registered.
        /// </summary>
        internal void DeleteWriterForBucket(int bucketId, string path)
        {
            try
            {
                IndexWriter writer = null;
                lock (_lockObject)
                {
                    if (IndexWriters.ContainsKey(bucketId))
                    {
                        writer = IndexWriters[bucketId];
                        if (writer != null)
                        {
                            try
                            {
                                if (IndexWriter.IsLocked(writer.Directory))
                                {
                                    IndexWriter.Unlock(writer.Directory);
                                }

                                _directory.CloseBucket(bucketId);
                                _directory.RemoveSubDirectory(bucketId);
                            }
                            finally
                            {
                                IndexWriters.Remove(bucketId);
                            }
                        }
                    }

                    // RemoveBucketFiles takes the same lock again; Monitor locks are reentrant, so
                    // the thread already holding it does not block here.
                    RemoveBucketFiles(path);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Deletes the folder recursively; a missing folder is a no-op, and any I/O error is
        /// logged, not thrown.
        /// </summary>
        internal void RemoveBucketFiles(string path)
        {
            lock (_lockObject)
            {
                try
                {
                    System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(path);
                    if (dir.Exists)
                        dir.Delete(true);
                }
                catch (Exception ex)
                {
                    _directory.CacheContext.NCacheLog.Error("RemoveBucketFiles", path + " " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Returns null when the bucket's directory is not Functional, even though a writer exists.
        /// Callers treat null as "skip this bucket". A new writer is created only when needToCreate
        /// is true and no writer was registered. Its config is built from the shared match version
        /// and analyzer, not a copy of _conf.
        /// </summary>
        public IndexWriter GetWriter(int bucketId, bool needToCreate = false)
        {
            IndexWriter indexWriter = null;
            lock (_lockObject)
            {
                Lucene.Net.Store.Directory directory = null;
                if (IndexWriters.ContainsKey(bucketId))
                {
                    indexWriter = IndexWriters[bucketId];
                    // A writer whose Directory is null skips the Functional check and is returned
                    // as is.
                    Lucene.Net.Store.Directory dir = (indexWriter != null) ? indexWriter.Directory : null;
                    if (dir != null)
                    {
                        // The directory's Functional bit must be set for the writer to be handed
                        // out. Otherwise the call returns early, before any creation is tried.
                        if (!dir.StatusLatch.IsAnyBitsSet(DirectoryStatus.Functional))
                        {
                            return null;
                        }
                    }
                }
                // A registered null entry also counts as missing. Add would then throw on the
                // duplicate key, so null is never stored here. Once disposed, nothing is created.
                if (needToCreate && indexWriter == null && !IsDisposed)
                {
                    // The directory may fail to produce a bucket directory; then no writer is
                    // built and null is returned with nothing registered.
                    directory = _directory.GetAndCreateDirectory(bucketId);
                    if (directory != null)
                    {
                        indexWriter = new IndexWriter(directory, new IndexWriterConfig(_conf.matchVersion, Analyzer));
                     }

                    if (indexWriter != null)
                    {
                        // Registration happens inside the same lock as the lookup, so two threads
                        // asking for the same bucket cannot both create a writer.
                        IndexWriters.Add(bucketId, indexWriter);
                    }
                }
            }

            return indexWriter;
        }

        /// <summary>
        /// Only forgets the map entry; the writer is neither disposed nor unlocked here.
        /// </summary>
        internal void RemoveWriter(int bucketId)
        {
            lock (_lockObject)
            {
                if (IndexWriters.ContainsKey(bucketId))
                {
                    IndexWriters.Remove(bucketId);
                }
            }
        }

        /// <summary>
        /// The reader is treated as a MultiReader and searched by bucket id. The delete is tried
        /// bucket by bucket in list order, stopping at the first bucket whose writer reports
        /// success, so at most one bucket is changed.
        /// </summary>
        internal bool TryDeleteDocument(IndexReader indexReader, int docId)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            MultiReader multiReader = indexReader as MultiReader;
            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                int bucketId = LocalBucketIds[i];
                // needToCreate is true, so a bucket without a writer gets one before the delete is
                // tried.
                IndexWriter writer = GetWriter(bucketId, true);
                if (writer != null)
                {
                    IndexReader reader = multiReader.GetReader(bucketId);
                    if (reader != null)
                    {
                        var isDeleted = writer.TryDeleteDocument(reader, docId);
                        if (isDeleted)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Commits buckets in parallel, and only those with uncommitted changes. A bucket's failure
        /// does not stop the others; it is thrown once the loop ends. The counter latch bit and
        /// the commit count are updated even if the loop throws.
        /// </summary>
        internal void Commit()
        {
            this.CheckIfDisposed();
            this.WaitForInitialization();

            // The count is read once; if the live list shrinks during the loop, later indexes can
            // fall outside it.
            int k = this.LocalBucketIds.Count;
            Exception failure = null;
            {
                try
                {
                 // Each iteration only reads writers that already exist (no needToCreate), so a
                 // bucket without a writer is skipped rather than created just to commit.
                 Parallel.For(0, k, delegate (int i)
                  {
                      try
                      {
                          if (this.IsDisposed == false)
                          {
                              IndexWriter writer = null;
                              try
                              {
                                  // Indexing the live list may throw ArgumentOutOfRangeException
                                  // if it shrank since k was read; that bucket is then treated as
                                  // having no writer.
                                  writer = this.GetWriter(this.LocalBucketIds[i]);
                              }
                              catch (ArgumentOutOfRangeException)
                              {
                              }
                              if (writer != null && writer.HasUncommittedChanges())
                              {
                                  writer.Commit();
                              }
                          }
                      }
                      catch (Exception ex)
                      {
                          // Every failing bucket writes this one variable, so when several fail,
                          // the exception thrown afterwards is whichever was stored last.
                          failure = ex;
                      }
                  });
                 if (failure != null)
                     throw failure;

                }
                finally
                {
                    // Runs on both success and failure, so the counter latch and the commit count
                    // are touched on every call that got past the wait.
                    _directory.CacheContext.CachingModule.CounterLatch.SetStatusBit(2, 1);
                    _directory.CacheContext.ModulePerfStatsColl.IncrementCommitsOpCount();
                }
            }
        }

        /// <summary>
        /// The term's bucket is not known here, so the update is sent to every local bucket's
        /// writer, creating writers that are missing. The timing sample covers the whole loop, not
        /// one bucket.
        /// </summary>
        internal void UpdateNumericDocValue(Term term, string field, long value)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            _directory.CacheContext.ModulePerfStatsColl.MsecPerUpdateBeginSample();
            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null)
                {
                    w.UpdateNumericDocValue(term, field, value);
                }
            }

            _directory.CacheContext.ModulePerfStatsColl.MsecPerUpdateEndSample();
            _directory.CacheContext.ModulePerfStatsColl.IncrementUpdatesPerSec();
        }

        /// <summary>
        /// Same fan-out as the numeric case: every bucket's writer receives the update, and one
        /// timing sample spans the loop.
        /// </summary>
        internal void UpdateBinaryDocValue(Term term, string field, BytesRef bytesRef)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            _directory.CacheContext.ModulePerfStatsColl.MsecPerUpdateBeginSample();
            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null)
                {
                    w.UpdateBinaryDocValue(term, field, bytesRef);
                }
            }
            _directory.CacheContext.ModulePerfStatsColl.MsecPerUpdateEndSample();
            _directory.CacheContext.ModulePerfStatsColl.IncrementUpdatesPerSec();
        }

        /// <summary>
        /// Each bucket's writer is merged on its own, so num limits segments per bucket; with 3
        /// buckets and num 1, up to 3 segments remain overall.
        /// </summary>
        internal void ForceMerge(int num, bool doWait)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null)
                {
                    w.ForceMerge(num, doWait);
                }
            }
        }

        /// <summary>
        /// Returns at once and does the work on a background task. Any call after the first one
        /// sees INITIALIZING, INITIALIZED or DISPOSED set and returns.
        /// </summary>
        internal void InitializeAsync()
        {
            if (_statusLatch.IsAnyBitsSet(Status.INITIALIZING | Status.INITIALIZED | Status.DISPOSED))
            {
                return;
            }

            //we are starting the writer
            _statusLatch.SetStatusBit(Status.INITIALIZING, Status.UNINITIALIZED);
            Stopwatch watch = null;
            // The stopwatch exists only when info logging is on; the finally block checks it for
            // null before reporting.
            if (_directory.CacheContext.NCacheLog.IsInfoEnabled)
            {
                watch = Stopwatch.StartNew();
                _directory.CacheContext.NCacheLog.Info("MultiWriter.InitializeAsync", "Initializing writer...");

            }
            System.Threading.Tasks.Task.Run(() =>
            {

                try
                {
                    // Writers are opened in parallel, one per bucket. A bucket that fails is
                    // logged and left without a writer, and the others carry on.
                    Parallel.ForEach(LocalBucketIds, bucket =>
                    {
                        // Stops opening writers once disposal begins, so Dispose is not racing new
                        // writers into the map.
                        if (_statusLatch.IsAnyBitsSet(Status.DISPOSED))
                        {
                            return;
                        }

                        try
                        {
                            GetWriter(bucket, true);
                        }
                        catch (Exception ex)
                        {
                            if (this._directory.CacheContext.NCacheLog != null && this._directory.CacheContext.NCacheLog.IsErrorEnabled)
                            {
                                this._directory.CacheContext.NCacheLog.Error("MultiWriter.InitializeAsync", string.Format("bucket:{0} {1}", bucket, ex.ToString()));
                            }
                        }
                    }
                    );
                }
                finally
                {
                    // INITIALIZED is set even if some buckets failed, so blocked operations
                    // proceed; a bucket left without a writer gets one later from any call that
                    // passes needToCreate true.
                    _statusLatch.SetStatusBit(Status.INITIALIZED, Status.INITIALIZING);
                    if (_directory.CacheContext.NCacheLog.IsInfoEnabled && watch != null)
                    {
                        _directory.CacheContext.NCacheLog.Info("MultiWriter.InitializeAsync", string.Format("Initialized writer in {0} ms.", watch.Elapsed.TotalMilliseconds));
                        watch.Stop();
                    }


                }
            });
        }

        /// <summary>
        /// Marks the instance INITIALIZED without opening any writer; each bucket's writer is then
        /// created on first use. Does nothing if initialization has started, finished or disposal
        /// has happened.
        /// </summary>
        public void InitializeAfterStateTransfer()
        {
            if (_statusLatch.IsAnyBitsSet(Status.INITIALIZING | Status.INITIALIZED | Status.DISPOSED))
            {
                return;
            }
            _statusLatch.SetStatusBit(Status.INITIALIZED, Status.INITIALIZING);
        }

        /// <summary>
        /// Blocks on the latch for INITIALIZED or DISPOSED, then returns true only if INITIALIZED
        /// is the bit that is set.
        /// </summary>
        public bool IsInitialized(TimeSpan timeout)
        {
            _statusLatch.WaitForAnyUpdated(Status.INITIALIZED | Status.DISPOSED);
            return _statusLatch.IsAnyBitsSet(Status.INITIALIZED);
        }

        /// <summary>
        /// Runs on every bucket in turn, creating missing writers, and forwards doWait to each.
        /// </summary>
        internal void ForceMergeDeletes(bool doWait)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            
            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null)
                {
                    w.ForceMergeDeletes(doWait);
                }
            }
        }

        /// <summary>
        /// Asks each bucket's writer in turn to run any merges its policy selects.
        /// </summary>
        internal void MaybeMerge()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null)
                {
                    w.MaybeMerge();
                }
            }
        }

        /// <summary>
        /// Runs sequentially and only on writers that already exist and hold uncommitted changes;
        /// clean buckets are left untouched.
        /// </summary>
        internal void Rollback()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            int k = this.LocalBucketIds.Count;
            for (int i = 0; i < k; i++)
            {
                IndexWriter writer = this.GetWriter(this.LocalBucketIds[i]);
                if (writer != null && writer.HasUncommittedChanges())
                {
                    writer.Rollback();
                }
            }
        }

        /// <summary>
        /// Clears every local bucket's writer; the deletes counter is incremented once per call,
        /// not once per bucket.
        /// </summary>
        internal void DeleteAll()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null)
                {
                    w.DeleteAll();
                }
            }

            _directory.CacheContext.ModulePerfStatsColl.IncrementDeletesPerSec();
        }

        /// <summary>
        /// Waits on existing writers one after another, so the total wait is the sum across
        /// buckets.
        /// </summary>
        internal void WaitForMerges()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i]);
                if (w != null)
                {
                    w.WaitForMerges();
                }
            }
        }

        /// <summary>
        /// Touches only writers that already exist; buckets without a writer take no part in the
        /// prepared commit.
        /// </summary>
        internal void PrepareCommit()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i]);
                if (w != null)
                {
                    w.PrepareCommit();
                }
            }
        }

        /// <summary>
        /// The same commit data map is handed to every existing writer.
        /// </summary>
        internal void SetCommitData(IDictionary<string, string> commitUserData)
        {
            this.CheckIfDisposed();
            this.WaitForInitialization();

            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i]);
                if (w != null)
                {
                    w.SetCommitData(commitUserData);
                }
            }
        }

        /// <summary>
        /// Same parallel pattern as Commit: a bucket's failure is thrown once the loop ends. A
        /// bucket whose writer is missing or unavailable is skipped without flushing.
        /// </summary>
        internal void Flush(bool triggerMerge, bool applyAllDeletes)
        {
            // Same live-list indexing and ArgumentOutOfRangeException handling as Commit; the
            // flags are passed through unchanged to each writer.
            this.CheckIfDisposed();
            this.WaitForInitialization();

            int k = this.LocalBucketIds.Count;
            Exception failure = null;
            Parallel.For(0, k, delegate (int i)
            {
                try
                {
                    if (this.IsDisposed == false)
                    {
                        IndexWriter writer = null;
                        try
                        {
                            writer = this.GetWriter(this.LocalBucketIds[i]);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                        }
                        if (writer != null)
                        {
                            writer.Flush(triggerMerge, applyAllDeletes);
                        }
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            if (failure != null)
                throw failure;
        }

        /// <summary>
        /// Sums each bucket's figure, creating missing writers; for example buckets using 1,048,576
        /// and 2,097,152 bytes give 3,145,728.
        /// </summary>
        internal long RamSizeInBytes()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            long totalRamSizeInBytes = 0L;
            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter writer = this.GetWriter(this.LocalBucketIds[i], true);
                if (writer != null)
                {
                    totalRamSizeInBytes = totalRamSizeInBytes + writer.RamSizeInBytes();
                }
            }
            return totalRamSizeInBytes;
        }

        /// <summary>
        /// The single OneMerge is passed to every bucket's writer.
        /// </summary>
        internal void Merge(MergePolicy.OneMerge oneMerge)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null)
                {
                    w.Merge(oneMerge);
                }
            }
        }

        #region Wrapper methods

        /// <summary>
        /// The delete timing sample and counter cover the whole loop across buckets.
        /// </summary>
        internal void DeleteUnusedFiles()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            _directory.CacheContext.ModulePerfStatsColl.MsecPerDeleteBeginSample();
            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null)
                {
                    w.DeleteUnusedFiles();
                }
            }

            _directory.CacheContext.ModulePerfStatsColl.MsecPerDeleteEndSample();
            _directory.CacheContext.ModulePerfStatsColl.IncrementDeletesPerSec();
        }

        /// <summary>
        /// Acts only when the bucket's directory is still locked: it force-unlocks it and removes
        /// the bucket's subdirectory from the directory, but leaves the writer registered in the
        /// map.
        /// </summary>
        internal void UnlockWriter(int bucketId)
        {
            IndexWriter writer = null;
            lock (_lockObject)
            {
                if (IndexWriters.ContainsKey(bucketId))
                {
                     writer = IndexWriters[bucketId];
                     if (writer != null && IndexWriter.IsLocked(writer.Directory))
                    {
                        IndexWriter.Unlock(writer.Directory);
                        _directory.RemoveSubDirectory(bucketId);
                    }
                }
             }
        }

        /// <summary>
        /// Sent only to writers that already exist.
        /// </summary>
        internal void MergeFinish(MergePolicy.OneMerge oneMerge)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i]);
                if (w != null)
                {
                    w.MergeFinish(oneMerge);
                }
            }
        }
        #endregion

        /// <summary>
        /// overload selects the argument type: 1 is a Term, 2 Term[], 3 Query, 4 Query[]. Any other
        /// value deletes nothing, but writers are still created and the timing and counter still
        /// recorded. A mismatched arg becomes null through the as cast.
        /// </summary>
        public void DeleteDocument(object arg, int overload)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            _directory.CacheContext.ModulePerfStatsColl.MsecPerDeleteBeginSample();

            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                switch (overload)
                {
                    case 1:
                        if (w != null)
                        {
                            w.DeleteDocuments(arg as Term);
                        }
                        break;
                    case 2:
                        if (w != null)
                        {
                            w.DeleteDocuments(arg as Term[]);
                        }
                        break;
                    case 3:
                        if (w != null)
                        {
                            w.DeleteDocuments(arg as Query);
                        }
                        break;
                    case 4:
                        if (w != null)
                        {
                            w.DeleteDocuments(arg as Query[]);
                        }
                        break;
                }
            }
            _directory.CacheContext.ModulePerfStatsColl.MsecPerDeleteEndSample();
            _directory.CacheContext.ModulePerfStatsColl.IncrementDeletesPerSec();
        }

        /// <summary>
        /// Builds a near-real-time view over all local buckets in parallel. Buckets under state
        /// transfer are left out, and a bucket that throws is logged and left out, so the result
        /// can cover fewer buckets than LocalBucketIds.
        /// </summary>
        internal IndexReader GetReader()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            int k = this.LocalBucketIds.Count;
            
            // Not thread-safe on its own; every Add below happens under _lockObject.
            List<IndexReader> readers = new List<IndexReader>();

            Parallel.For(0, k, delegate (int i)
            {
                try
                {
                    if (this.IsDisposed)
                    {
                        return;
                    }
                    IndexWriter writer = null;
                    try
                    {
                        var localAddress = this._directory.CacheContext.LocalAddress;
                        // A bucket being moved by state transfer is not opened, so its writer is
                        // neither created nor read during the move.
                        bool isBucketUnderStateTransfer = this._directory.CacheContext.CachingModule.DistributionMgr.IsBucketUnderStateTransfer(localAddress, this.LocalBucketIds[i]);
                        if (!isBucketUnderStateTransfer)
                        {
                            writer = GetWriter(this.LocalBucketIds[i], true);
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }
                    if (writer != null)
                    {
                        lock (_lockObject)
                        {
                            IndexReader reader = writer.GetReader(true);
                            if (reader != null)
                            {
                                readers.Add(reader);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Errors are logged only while the instance is alive; once disposed, failures
                    // from closed writers are dropped without a log.
                    if (!this.IsDisposed)
                        this._directory.CacheContext.NCacheLog.Error("MultiIndexWriter.GetReader", ex.ToString());
                }
            });


            // Sub-readers are in the order the parallel iterations finished, not in bucket order.
            return new MultiReader(readers.Where(x => x != null).ToArray());
        }

        /// <summary>
        /// The same segment info is asked of every bucket's writer, and the counts are added
        /// together.
        /// </summary>
        internal int NumDeletedDocs(SegmentCommitInfo segmentCommitInfo)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            int totalNumDocsDeleted = 0;
            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null)
                {
                    totalNumDocsDeleted = totalNumDocsDeleted + w.NumDeletedDocs(segmentCommitInfo);
                }
            }
            return totalNumDocsDeleted;
        }

        /// <summary>
        /// Stops at the first bucket that reports deletions; a false result means every bucket was
        /// checked.
        /// </summary>
        internal bool HasDeletions()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();


            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null && w.HasDeletions())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the first bucket's writer is asked; the result is null when there are no buckets or
        /// that bucket has no writer.
        /// </summary>
        internal MergePolicy.OneMerge NextMerge()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            if (this.LocalBucketIds.Count > 0)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[0]);
                return w?.GetNextMerge();
            }
            return null;
        }

        /// <summary>
        /// Stops at the first bucket with pending merges, creating writers for buckets it reaches.
        /// </summary>
        internal bool HasPendingMerges()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null && w.HasPendingMerges())
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Unlike HasPendingMerges, it creates no writers; buckets without one count as having no
        /// changes.
        /// </summary>
        internal bool HasUncommittedChanges()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();


            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i]);
                if (w != null && w.HasUncommittedChanges())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds up the buffered document counts; for example 5 and 12 give 17.
        /// </summary>
        internal int NumRamDocs()
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            int totalNumRAMDocuments = 0;
            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null)
                {
                    totalNumRAMDocuments = totalNumRAMDocuments + w.NumRamDocs();
                }
            }
            return totalNumRAMDocuments;
        }

        /// <summary>
        /// Only SetKeepFullyDeletedSegments is recognised; any other name returns a response whose
        /// Success is left at its default. value is cast to bool, so a non-bool throws
        /// InvalidCastException.
        /// </summary>
        internal SurrogateResponse SetProperty(string property, object value)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            SurrogateResponse result = new SurrogateResponse();
            if (property != null && property == "SetKeepFullyDeletedSegments")
            {
                for (int i = 0; i < this.LocalBucketIds.Count; i++)
                {
                    IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                    if (w != null)
                    {
                        w.KeepFullyDeletedSegments = (bool)value;
                    }
                }
                result.Success = true;
            }

            return result;
        }
 
        /// <summary>
        /// Most answers come from the first bucket's writer only. GetMaxDoc is the exception and
        /// sums MaxDoc over all buckets, so with MaxDoc 10 and 15 it returns 25 while GetNumDocs
        /// reports only the first bucket's count. With no buckets, no writer or an unknown name,
        /// Response stays unset.
        /// </summary>
        internal SurrogateResponse GetProperty(string property)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            SurrogateResponse result = new SurrogateResponse();
            IndexWriter writer = null;

            if (LocalBucketIds.Count > 0)
                writer = this.GetWriter(this.LocalBucketIds[0], true);
             if (writer != null && property != null)
            {
                switch (property)
                {
                    case "GetAnalyzer":
                        result.Response = writer.Analyzer;
                        break;
                    case "GetConfig":
                        result.Response = writer.Config;
                        break;
                    case "GetDirectory":
                        result.Response = writer.Directory;
                        break;

                    case "GetMaxDoc":
                        var maxDocs = 0;
                        for (int i = 0; i < this.LocalBucketIds.Count; i++)
                        {
                            IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                            if (w != null)
                            {
                                maxDocs = maxDocs + w.MaxDoc;
                            }
                        }
                        result.Response = maxDocs;
                        break;

                    case "GetNumDocs":
                        result.Response = writer.NumDocs;
                        break;

                    case "GetMergingSegments":
                        result.Response = writer.MergingSegments;
                        break;

                    case "GetCommitData":
                        result.Response = writer.CommitData;
                        break;

                    case "GetKeepFullyDeletedSegments":
                        result.Response = writer.KeepFullyDeletedSegments;
                        break;

                    case "GetIsClosed":
                        result.Response = writer.IsClosed;
                        break;
                }
            }

            return result;
        }
         

        /// <summary>
        /// Every bucket's writer receives the terms, since the matching documents may be in any
        /// bucket; only the timing sample is recorded, not the deletes counter.
        /// </summary>
        internal void DeleteDocuments(Term[] terms)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            _directory.CacheContext.ModulePerfStatsColl.MsecPerDeleteBeginSample();

            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null)
                {
                    w.DeleteDocuments(terms);
                }
            }

            _directory.CacheContext.ModulePerfStatsColl.MsecPerDeleteEndSample();
        }

        /// <summary>
        /// Same fan-out as the array form, for a single term.
        /// </summary>
        internal void DeleteDocuments(Term term)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            _directory.CacheContext.ModulePerfStatsColl.MsecPerDeleteBeginSample();
            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {             
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                if (w != null)
                {
                    w.DeleteDocuments(term);
                }
            }

            _directory.CacheContext.ModulePerfStatsColl.MsecPerDeleteEndSample();
        }

        /// <summary>
        /// The writer is supplied by the caller, not looked up by bucket, and the document is
        /// analyzed with the given analyzer. The write timing and the addition and document
        /// counters are recorded around the call.
        /// </summary>
        internal void AddDocument(IEnumerable<IIndexableField> doc, Analyzer analyzer, IndexWriter writer)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            _directory.CacheContext.ModulePerfStatsColl.MsecPerWriteBeginSample();
            if (writer != null)
            {
                writer.AddDocument(doc, analyzer);
            }

            _directory.CacheContext.ModulePerfStatsColl.MsecPerWriteEndSample();
            _directory.CacheContext.ModulePerfStatsColl.IncrementAdditionsPerSec();
            _directory.CacheContext.ModulePerfStatsColl.IncrementDocumentsCount();
        }

        /// <summary>
        /// Adds to the named bucket only, using that writer's own analyzer; no performance counters
        /// are touched.
        /// </summary>
        internal void AddDocument(IEnumerable<IIndexableField> doc, int bucketId)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            IndexWriter writer = GetWriter(bucketId, true);
            if (writer != null)
            {
                writer.AddDocument(doc);
            }
        }

        /// <summary>
        /// Replaces documents matching the term within the named bucket only; copies of that term
        /// in other buckets are not affected.
        /// </summary>
        internal void UpdateDocument(Term term, IEnumerable<IIndexableField> doc, Analyzer analyzer, int bucketId)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            _directory.CacheContext.ModulePerfStatsColl.MsecPerUpdateBeginSample();
            IndexWriter w = this.GetWriter(bucketId, true);
            if (w != null)
            {
                w.UpdateDocument(term, doc, analyzer);
            }

            _directory.CacheContext.ModulePerfStatsColl.MsecPerUpdateEndSample();
            _directory.CacheContext.ModulePerfStatsColl.IncrementUpdatesPerSec();
        }

        /// <summary>
        /// Any exception, including ObjectDisposedException, reaches the caller.
        /// </summary>
        internal void AddIndexes(Lucene.Net.Store.Directory[] directories, int bucketId)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            IndexWriter w = this.GetWriter(bucketId, true);
            if (w != null)
            {
                w.AddIndexes(directories);
            }
        }

        /// <summary>
        /// Same as the directory form, but the sources are readers added into the named bucket.
        /// </summary>
        internal void AddIndexes(Lucene.Net.Index.IndexReader[] indexReaders, int bucketId)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
            IndexWriter w = this.GetWriter(bucketId, true);
            if (w != null)
            {
                w.AddIndexes(indexReaders);
            }
        }

        /// <summary>
        /// Each iteration overwrites the result, so the string returned is the one from the last
        /// bucket in the list; with buckets [3, 7] it is bucket 7's. The result is null with no
        /// buckets or an unknown overload.
        /// </summary>
        public string HandleSegString(object argument, int overload)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();
 
            string toString = null;
           
            for (int i = 0; i < this.LocalBucketIds.Count; i++)
            {
                IndexWriter w = this.GetWriter(this.LocalBucketIds[i], true);
                switch (overload)
                {
                    case 1: //SegString
                        toString = w != null ? w.SegString() : null;
                        break;
                    case 2://SegString
                        toString = w != null ? w.SegString(argument as IEnumerable<SegmentCommitInfo>) : null;
                        break;
                    case 3://SegString
                        toString = w != null ? w.SegString(argument as SegmentCommitInfo) : null;
                        break;
                    default:
                        break;
                }
            }

            return toString;
        }

        /// <summary>
        /// DISPOSED is set first, so waiters wake and new calls throw before the writers close. The
        /// writers are closed under the lock, so GetWriter cannot add one during the enumeration.
        /// </summary>
        internal void Dispose()
        {
            this._statusLatch.SetStatusBit(Status.DISPOSED, Status.INITIALIZING | Status.INITIALIZED);
            lock (_lockObject)
            {
                foreach (var item in IndexWriters)
                {
                    item.Value?.Dispose();
                }

                IndexWriters?.Clear();
            }
        }

        /// <summary>
        /// Reads one bucket, creating its writer if needed; null if no writer could be had.
        /// </summary>
        internal DirectoryReader GetDirectoryReaderAgainstBucketId(int bucketId)
        {
            this.CheckIfDisposed();
            this.WaitForInitialization();

            IndexWriter w = this.GetWriter(bucketId, true);
            if (w != null)
            {
                return w.GetReader(true);
            }
            return null;
        }

        /// <summary>
        /// Sequential counterpart of GetReader. arg is passed to each writer's GetReader,
        /// sub-readers follow bucket order, and exceptions reach the caller instead of being
        /// logged.
        /// </summary>
        internal IndexReader GetDirectoryReader(bool arg)
        {
            this.CheckIfDisposed();

            this.WaitForInitialization();

            int length = this.LocalBucketIds.Count;

            List<DirectoryReader> readersArray = new List<DirectoryReader>();
            for (int i = 0; i < length; i++)
            {
                IndexWriter writer = null;
                var localAddress = this._directory.CacheContext.LocalAddress;
                bool isBucketUnderStateTransfer = this._directory.CacheContext.CachingModule.DistributionMgr.IsBucketUnderStateTransfer(localAddress, this.LocalBucketIds[i]);
                if (!isBucketUnderStateTransfer)
                {
                    writer = this.GetWriter(this.LocalBucketIds[i], true);
                }
                if (writer != null)
                {
                    lock (_lockObject)
                    {
                        DirectoryReader reader = writer.GetReader(arg);
                        if (reader != null)
                        {
                            readersArray.Add(reader);
                        }
                    }
                }
            }
            IndexReader[] readers = readersArray.ToArray();
            return new MultiReader(readers);
        }

        /// <summary>
        /// Checks the directory's current bucket list, not whether a writer has been opened for the
        /// bucket.
        /// </summary>
        internal bool ContainBucket(int bucketId)
        {
            return this.LocalBucketIds.Contains(bucketId);
        }
        #endregion

        /// <summary>
        /// Bit flags meant to be combined with |; for example INITIALIZED | DISPOSED is 0x06.
        /// UNINITIALIZED is zero, the state with no bits set.
        /// </summary>
        class Status
        {
            public const byte UNINITIALIZED = 0x00;
            public const byte INITIALIZING = 0x01; //bit1
            public const byte INITIALIZED = 0x02; //bit2
            public const byte DISPOSED = 0x04; //bit3       
        }
    }
}
