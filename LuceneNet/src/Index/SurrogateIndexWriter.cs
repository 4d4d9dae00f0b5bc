/*
 * Wraps a MultiIndexWriter as a server-side surrogate object and sends index writes through a
 * bounded operation queue that one background thread drains. InvokeMethod answers reads and
 * queries such as GetReader or HasDeletions directly on the MultiIndexWriter. Write commands
 * become named Operations passed to EnqueueOperation, which blocks the caller until the dequeue
 * thread has run ExecuteOperation and signalled completion, unless ExecuteSync is set.
 * ExecuteOperation routes each document by its key to a bucket and a target node: documents for
 * this node go to that bucket's writer, and documents for other nodes are forwarded with
 * Clustered_Call. While a bucket is registered as under state transfer, its operations are logged
 * per bucket and later put back on the queue by StopLoggingOperation. The reinitializeWriter lock
 * is shared by the dequeue thread, sync execution, ReInitialize and Dispose, so replacing or
 * disposing the writers never overlaps a running operation.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Collections.Concurrent;
using Lucene.Net.Documents;
using Lucene.Net.Store;
using Lucene.Net.Analysis;
using Lucene.Net.Index;
using Alachisoft.NCache.Common.Net;
using Lucene.Net.Util;
using Lucene.Net.Search;
using Lucene.Net.Support;
using Lucene.Net.Extensibility;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.Common.Enum;
using NcacheEnum = Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Caching;
using System.Threading;
using ThreadInterruptedException = System.Threading.ThreadInterruptedException;
using System.Runtime.Serialization.Json;

using System.IO;
using Alachisoft.NCache.LuceneCachingModule;

using Alachisoft.NCache.Common.Module;

namespace Lucene.Net.Index
{
    [Serializable]
    public class SurrogateIndexWriter : ServerSurrogateObject, IDisposable
    {
        /// <summary>
        /// Supplies the cluster topology, the local address, bucket and target-node lookups,
        /// logging and perf counters; the routing code below reads all of them from here.
        /// </summary>
        private CacheContext _cacheContext;
        /// <summary>
        /// Kept only to be handed to each SurrogateIndexReader that the GetReader command creates.
        /// </summary>
        private IDataFormatService _dataFormatService;
        private object _dequeueLock = new object();
        /// <summary>
        /// Held by IsOperationAllowed, so transfer-state checks for different callers run one at a
        /// time.
        /// </summary>
        private object _operationLock = new object();
        /// <summary>
        /// Held by EnqueueLoggedOperation while it polls and adds, so logged operations handed back
        /// by concurrent callers keep their order in the queue; UpdateWriterQueueCounter also takes
        /// it.
        /// </summary>
        private object _queueWriterMutex = new object();
        /// <summary>
        /// Guards _loggedOperations together with the status change made in StopLoggingOperation,
        /// so an operation cannot be logged after its bucket's log has been taken.
        /// </summary>
        private object _operationLogLock = new object();
        /// <summary>
        /// Bucket id to operations logged while that bucket was under transfer, kept in arrival
        /// order and handed back to the queue by StopLoggingOperation.
        /// </summary>
        private Dictionary<int, List<Operation>> _loggedOperations = new Dictionary<int, List<Operation>>();
        /// <summary>
        /// Held by GetOperationMetaInfo so the bucket id and the writer lookup for a key are taken
        /// together.
        /// </summary>
        private object _metaInfoLock = new object();
        private int _dequeueInterval = 5000;

        /// <summary>
        /// Stores name of last operation performed on queue.
        /// </summary>
        private string _queueLastOperation = "";
        /// <summary>
        /// Upper bound on the queue length: enqueuers poll once a second until the count drops
        /// below this value before adding.
        /// </summary>
        private long _numberOfQueueOperations = 10000;

        /// <summary>
        /// Stores the name of the index
        /// </summary>
        private string _indexName;

        /// <summary>
        ///  Handles operations related to merging, creating new index writers and etc
        /// </summary>
        private MultiIndexWriter _indexWriters;

        /// <summary>
        /// Stores operations that have been received and ready to be executed on index
        /// </summary>
        private Alachisoft.NCache.Common.DataStructures.Queue _operationsQueue;
        /// <summary>
        /// Stores thread which executes operations from queue
        /// </summary>
        private Thread _dequeueThread;

        private List<Address> _indexList;
        /// <summary>
        /// Copied from the cache context at construction; IsSubCoordinator checks node membership
        /// against it.
        /// </summary>
        private Hashtable _clusterIPMap;
        private Address _localIP;
        /// <summary>
        /// Set at construction and replaced by ReInitialize.
        /// </summary>
        private byte[] _RPCConstructorCall = null;
        /// <summary>
        /// The directory this writer is attached to; its Writer property points back here while
        /// HasWriterOpened is true.
        /// </summary>
        private SurrogateNCacheDirectory _directory;
        /// <summary>
        /// Last non-null context passed to InvokeMethod; each queued Operation copies it, and
        /// Clustered_Call forwards it to the target node.
        /// </summary>
        private ModuleOperationContext _operationContext; // caching module operation context

        /// <summary>
        /// Returns instance of MultiIndexWriter
        /// </summary>
        public override object WrappedInstance
        {
            // Callers unwrapping this surrogate get the MultiIndexWriter itself, not this object.
            get { return _indexWriters; }
        }

        /// <summary>
        /// Reports false while there are no writers; otherwise the wait and the result come from
        /// MultiIndexWriter.IsInitialized with the given timeout.
        /// </summary>
        public bool IsInitialized(TimeSpan waitTimeout)
        {
            if (_indexWriters == null)
                return false;
            return _indexWriters.IsInitialized(waitTimeout);
        }

        /// <summary>
        /// Set only through InvokePropertySetter with "SetExecuteSync"; when true, EnqueueOperation
        /// runs each operation on the calling thread instead of queuing it.
        /// </summary>
        private bool ExecuteSync { get; set; }

        public SurrogateNCacheDirectory SurrogateNCacheDirectory
        {
            get { return _directory; }
        }

        /// <summary>
        /// The writers are created before the dequeue thread starts, so the first queued operation
        /// already finds them. The directory is marked as having an open writer and given a
        /// back-reference before the object registers itself as a dependent of the directory.
        /// </summary>
        public SurrogateIndexWriter(string objectUID, SurrogateNCacheDirectory d, IndexWriterConfig conf, CacheContext cacheContext, byte[] initialRPCCallInfo, IDataFormatService dataFormatService)
            : base(objectUID)
        {
            _cacheContext = cacheContext;
            _directory = d;
            _indexName = d.IndexName;
            _indexWriters = new MultiIndexWriter(d, conf);

            _operationsQueue = new Alachisoft.NCache.Common.DataStructures.Queue();
            _clusterIPMap = _cacheContext.ClusterIPMap;
            _localIP = _cacheContext.LocalAddress;
            _RPCConstructorCall = initialRPCCallInfo;
            _directory.HasWriterOpened = true;
            _dataFormatService = dataFormatService;
            _directory.Writer = this;
            // A background thread, so it does not keep the process alive; it runs DequeueTask
            // until interrupted, which Dispose does.
            _dequeueThread = new Thread(DequeueTask);
            _dequeueThread.IsBackground = true;
            _dequeueThread.Start();

            // add dependent objects to directory
            d.AddDependentObjects(this);
        }
        /// <summary>
        /// Drops the writer kept for one bucket; does nothing when there are no writers.
        /// </summary>
        public void DeleteBucketData(int bucketId, string path)
        {
            if (_indexWriters != null)
            {
                this._indexWriters.DeleteWriterForBucket(bucketId, path);
            }
        }

        public void InitializeAsync()
        {
            this._indexWriters.InitializeAsync();
        }



        /// <summary>
        /// Bucket id to the LockBucketInfo registered by HaltOperationForParticularBucket; every
        /// access locks the dictionary itself.
        /// </summary>
        private Dictionary<int, LockBucketInfo> _bucketUnderStateTransfers = new Dictionary<int, LockBucketInfo>();
        /// <summary>
        /// Held by the dequeue thread around each operation, by sync execution, by ReInitialize
        /// while it swaps writers, and by Dispose.
        /// </summary>
        private object reinitializeWriter = new object();
        /// <summary>
        /// Constantly checks the operation queue to perform executing pending queued operations.
        /// </summary>
        private void DequeueTask()
        {
            // Runs until interrupted or aborted; any other exception is caught and the loop moves
            // on to the next operation.
            while (true)
            {
                try
                {
                    // Operations are taken one at a time in queue order, so queued writes run on
                    // this thread strictly one after another.
                    Operation operation = _operationsQueue.remove() as Operation;

                    // Running under reinitializeWriter makes ReInitialize and Dispose wait until
                    // the current operation has finished.
                    lock (reinitializeWriter)
                    {
                        try
                        {
                            ExecuteOperation(operation);
                            // Reached only when ExecuteOperation returned normally; a thrown
                            // exception is stored in Error, and EnqueueOperation rethrows it on
                            // the waiting caller's thread.
                            operation.IsSuccessfull = true;
                        }
                        catch (Exception exc)
                        {
                            operation.Error = exc;
                        }
                    }
                    // EnqueueOperation holds this same monitor from before adding the operation
                    // until it calls Monitor.Wait, so completion cannot be flagged before the
                    // caller waits: the caller either sees IsCompleted already true or is woken by
                    // PulseAll.
                    lock (operation)
                    {
                        operation.IsCompleted = true;
                        Monitor.PulseAll(operation);
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupt delivered while this thread waits or blocks surfaces here and
                    // ends the thread; Dispose sends it.
                    break;
                }
                catch (ThreadAbortException)
                {
                    break;

                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Pending queued operations are dropped first, then a DeleteAll and a Commit are queued
        /// behind nothing else, and the writer-queue counter is updated after both calls return.
        /// </summary>
        public void ClearIndex()
        {
            _operationsQueue.reset();
            EnqueueOperation("DeleteAll", 0, new object[] { });
            EnqueueOperation("Commit", 0, new object[] { });
            _cacheContext.ModulePerfStatsColl.IncrementWriterQueueCount(_operationsQueue.Count);
        }

        /// <summary>
        /// Active is computed by calling IsInitialized with TimeSpan.MaxValue as its wait timeout.
        /// </summary>
        public override SurrogateObjectState GetSurrogateObjectState()
        {
            return new SurrogateObjectState()
            {
                ClientID = _directory.ClientID,
                Active = IsInitialized(TimeSpan.MaxValue),
                IndexName = _indexName,
                Analyzer = _indexWriters.Analyzer,
                InstanceType = this.GetType().Name
            };
        }

        /// <summary>
        /// Commits active changes that are not commited due to aggressive nature of indexWriter.
        /// </summary>
        public void CommitBeforeStateTransfer(int bucketId)
        {
            // Only buckets registered through HaltOperationForParticularBucket are committed here;
            // for any other bucket the call does nothing.
            LockBucketInfo lockBucket = GetBucketLockInfo(bucketId);

            if (lockBucket != null)
            {
                // Waits on the bucket's transfer latch with WaitForAny(2) before the commit.
                lockBucket.BucketTxfrLatch.WaitForAny(2);
                CommitActiveChanges(lockBucket.BucketId);
            }
        }

        /// <summary>
        /// Commits the bucket's writer only when it reports uncommitted changes, but updates the
        /// transfer latch either way once a writer exists; a bucket with no writer is left
        /// untouched.
        /// </summary>
        public void CommitActiveChanges(int bucketId)
        {
            if (this._indexWriters != null)
            {
                var writer = this._indexWriters.GetWriter(bucketId);

                if (writer != null)
                {
                    if (writer.HasUncommittedChanges())
                    {
                        writer.Commit();
                    }

                    LockBucketInfo bucketLockInfo = GetBucketLockInfo(bucketId);
                    // Skipped when the bucket is not registered as under transfer;
                    // IsOperationAllowed reads the same latch through IsAnyBitsSet(4).
                    bucketLockInfo?.SetStatusBit(4, 2);

                }
            }
        }

        /// <summary>
        /// Disposes the writer kept for the bucket, if any; this method does not remove it from the
        /// MultiIndexWriter.
        /// </summary>
        public void CloseWriter(int bucketId)
        {
            if (this._indexWriters != null)
            {
                var writer = this._indexWriters.GetWriter(bucketId);
                if (writer != null)
                {
                    writer.Dispose();
                }
            }
        }


        /// <summary>
        /// Two property names are answered here; every other name, including null, is passed to
        /// MultiIndexWriter.GetProperty.
        /// </summary>
        public override SurrogateResponse InvokePropertyGetter(string property)
        {
            if (property != null)
            {
                switch (property)
                {
                    case "GetIsWritingComplete":
                        // Counts only what is still queued: an operation already taken by the
                        // dequeue thread is no longer counted while it runs.
                        return new SurrogateResponse() { Response = _operationsQueue.Count == 0 };
                    case "GetExecuteSync":
                        return new SurrogateResponse() { Response = ExecuteSync };
                    default:
                        break;
                }
            }
            return _indexWriters.GetProperty(property);

        }

        /// <summary>
        /// Only "SetExecuteSync" is handled here, and its value is cast to bool, so a non-bool
        /// value throws InvalidCastException; other names go to MultiIndexWriter.SetProperty.
        /// </summary>
        public override SurrogateResponse InvokePropertySetter(string property, object value)
        {
            if (property != null && property == "SetExecuteSync")
            {
                this.ExecuteSync = (bool)value;
                return new SurrogateResponse() { Success = true };
            }

            return _indexWriters.SetProperty(property, value);
        }


        #region [Bucket Under State Txfr: Replicated Message Handling]

        /// <summary>
        /// Sets the BucketUnderTransfer against the bucketId
        /// </summary>
        /// <param name="lockBucketInfo"></param>
        public void HaltOperationForParticularBucket(LockBucketInfo lockBucketInfo)
        {
            // Replaces any earlier entry for the same bucket; from then on IsOperationAllowed
            // consults this entry's latch for that bucket.
            lock (this._bucketUnderStateTransfers)
            {
                this._bucketUnderStateTransfers[lockBucketInfo.BucketId] = lockBucketInfo;
            }

        }

        /// <summary>
        /// Does nothing when the bucket was never registered.
        /// </summary>
        public void RemoveLockBucketInfo(int bucketId)
        {
            lock (this._bucketUnderStateTransfers)
            {
                if (this._bucketUnderStateTransfers.ContainsKey(bucketId))
                    this._bucketUnderStateTransfers.Remove(bucketId);
            }
        }
        #endregion

        /// <summary>
        /// Returns null for buckets not registered as under transfer; callers treat null as no
        /// transfer in progress.
        /// </summary>
        private LockBucketInfo GetBucketLockInfo(int bucketId)
        {
            LockBucketInfo underTxfrBucket = null;
            lock (this._bucketUnderStateTransfers)
            {
                this._bucketUnderStateTransfers.TryGetValue(bucketId, out underTxfrBucket);
            }
            return underTxfrBucket;
        }
        /// <summary>
        /// Maps the queue's internal method names, such as WriteToIndex and UpdateDocsToIndex, to
        /// writer calls; an unknown name does nothing. Exceptions propagate to DequeueTask or to
        /// the synchronous caller.
        /// </summary>
        private void ExecuteOperation(Operation operation)
        {
            string methodName = operation.Method;
            object[] arguments = operation.Arguments;
            int overload = operation.Overload;
            bool writePerfExecuted = false;
            bool IsReplicationOperation = false;


            try
            {
                // Operations built inside this class, such as logged ones, carry no context, so
                // for them the flag stays false.
                if (operation.OperationContext != null)
                {
                    IsReplicationOperation = operation.OperationContext.IsReplicationOperation;
                }
                switch (methodName)
                {
                    case "WriteToIndex":
                        AddDocument(arguments, IsReplicationOperation);
                        writePerfExecuted = true;
                        break;
                    case "AddTaxonomyDocument":
                        // The queued first argument is kept aside, replaced by the Document that
                        // the facet command produces from the operation, and put back after
                        // AddDocument, so the Operation object keeps its original arguments.
                        object oldFirstParam = arguments[0];
                        Document document = ExtensibleCommandManager.Instance.Get(ExtensibleCommand.Facet).ProcessOperation<Document>(operation);
                        arguments[0] = document;
                        AddDocument(arguments, IsReplicationOperation);

                        arguments[0] = oldFirstParam;
                        writePerfExecuted = true;
                        break;
                    case "AddTaxonomyDocuments":

                        // Same swap as the single-document case, for the whole collection of
                        // taxonomy documents.
                        IEnumerable<IEnumerable<IIndexableField>> documents = (IEnumerable<IEnumerable<IIndexableField>>)arguments[0];
                        IEnumerable<IEnumerable<IIndexableField>> transformedDocs = ExtensibleCommandManager.Instance.Get(ExtensibleCommand.Facet).ProcessOperation<IEnumerable<IEnumerable<IIndexableField>>>(operation);

                        arguments[0] = transformedDocs;
                        AddDocuments(arguments, IsReplicationOperation);
                        arguments[0] = documents;
                        writePerfExecuted = true;
                        break;
                    case "UpdateToIndex":
                        UpdateDocument(arguments, IsReplicationOperation);
                        writePerfExecuted = true;
                        break;
                    case "WriteDocsToIndex":
                        AddDocuments(arguments, IsReplicationOperation);
                        writePerfExecuted = true;
                        break;
                    case "UpdateDocsToIndex":
                        UpdateDocuments(arguments, IsReplicationOperation);
                        writePerfExecuted = true;
                        break;
                    case "RemoveFromIndex":
                        // The caller's overload number is passed through unchanged to
                        // DeleteDocument together with the first argument.
                        _indexWriters.DeleteDocument(arguments[0], overload);
                        writePerfExecuted = true;
                        break;
                    case "TryDeleteDocument":
                        // writePerfExecuted stays false here, so this operation is never
                        // replicated.
                        _indexWriters.TryDeleteDocument(arguments[0] as IndexReader, (int)arguments[1]);
                        break;
                    case "Commit":
                        _indexWriters.Commit();
                        writePerfExecuted = true;
                        break;
                    case "DisposeWriter":
                        // The server-side object named by the first argument is removed before the
                        // writers themselves are disposed.
                        RemoveWriterFromServer(arguments);
                        DisposeWriter();
                        writePerfExecuted = true;
                        break;
                    case "UpdateNumericDocValue":
                        _indexWriters.UpdateNumericDocValue(arguments[0] as Term, (string)arguments[1], (long)arguments[2]);
                        writePerfExecuted = true;
                        break;
                    case "UpdateBinaryDocValue":
                        _indexWriters.UpdateBinaryDocValue(arguments[0] as Term, (string)arguments[1], arguments[2] as BytesRef);
                        writePerfExecuted = true;
                        break;
                    case "ForceMerge":
                        _indexWriters.ForceMerge((int)arguments[0], (bool)arguments[1]);
                        writePerfExecuted = true;
                        break;
                    case "ForceMergeDeletes":
                        _indexWriters.ForceMergeDeletes((bool)arguments[0]);
                        writePerfExecuted = true;
                        break;
                    case "MaybeMerge":
                        _indexWriters.MaybeMerge();
                        writePerfExecuted = true;
                        break;
                    case "Rollback":
                        _indexWriters.Rollback();
                        writePerfExecuted = true;
                        break;
                    case "DeleteAll":
                        _indexWriters.DeleteAll();
                        writePerfExecuted = true;
                        break;
                    case "WaitForMerges":
                        _indexWriters.WaitForMerges();
                        writePerfExecuted = true;
                        break;
                    case "AddIndexes":
                        int size = (int)arguments[0];
                        AddIndexes(size, overload, arguments, IsReplicationOperation);
                        writePerfExecuted = true;
                        break;
                    case "PrepareCommit":
                        _indexWriters.PrepareCommit();
                        writePerfExecuted = true;
                        break;
                    case "SetCommitData":
                        _indexWriters.SetCommitData(arguments[0] as IDictionary<string, string>);
                        writePerfExecuted = true;
                        break;
                    case "Flush":
                        _indexWriters.Flush((bool)arguments[0], (bool)arguments[1]);
                        writePerfExecuted = true;
                        break;
                    case "RamSizeInBytes":
                        _indexWriters.RamSizeInBytes();
                        writePerfExecuted = true;
                        break;
                    case "Merge":
                        _indexWriters.Merge(arguments[0] as MergePolicy.OneMerge);
                        writePerfExecuted = true;
                        break;
                    case "DeleteUnusedFiles":
                        _indexWriters.DeleteUnusedFiles();
                        writePerfExecuted = true;
                        break;
                    case "MergeFinish":
                        _indexWriters.MergeFinish(arguments[0] as MergePolicy.OneMerge);
                        writePerfExecuted = true;
                        break;
                    case "DeleteDocuments":
                        // Expects a List<Term>; it is turned into an array for the
                        // MultiIndexWriter call.
                        List<Term> terms =  arguments[0] as List<Term>;
                        _indexWriters.DeleteDocuments(terms.ToArray());
                        writePerfExecuted = true;
                        break;
                    // On a mirror this does nothing; elsewhere it commits all writers and logs the
                    // end of state transfer. It is never replicated because writePerfExecuted
                    // stays false.
                    case "FinalizeStateTransfer":
                        if (!_cacheContext.IsStartedAsMirror)
                        {
                            _indexWriters.Commit();
                            _cacheContext.NCacheLog?.CriticalInfo(ModuleUtil.LUCENE_MODULE_NAME, $"Lucene State Transfer has ended.");
                        }
                        break;
                }
                // Only write operations replicate, and only from a node not started as a mirror,
                // so a mirror never passes operations on.
                if (!_cacheContext.IsStartedAsMirror && writePerfExecuted)
                    _cacheContext.CachingModule.ReplicateOperation(operation.OperationContext);
            }
            catch (Exception)
            {
                throw;
            }
        }



        /// <summary>
        /// Delegates to the MultiIndexWriter for that bucket; does nothing when there are no
        /// writers.
        /// </summary>
        public void UnlockWriter(int bucketId)
        {
            if (this._indexWriters != null)
            {
                this._indexWriters.UnlockWriter(bucketId);
            }
        }

        /// <summary>
        /// Takes the UID from the first argument: an empty array, a non-string value or an empty
        /// string removes nothing.
        /// </summary>
        private void RemoveWriterFromServer(object[] arguments)
        {
            string writerUID = (arguments.Length == 0) ? string.Empty : arguments[0] as string;
            if (!String.IsNullOrEmpty(writerUID))
            {
                _cacheContext.CachingModule.RemoveServerObject(writerUID);
            }
        }

        public void StopLoggingOperation(int bucketId)
        {
            // Only a bucket registered as under transfer has a log to hand back.
            LockBucketInfo baseObj = this.GetBucketLockInfo(bucketId);
            if (baseObj != null)
            {
                // This has no effect when the partition is not registered as under transfer.
                // The logged operations are taken with the status change, so none is logged after
                // them, and are queued in the order they were logged.
                List<Operation> loggedOperations;
                lock (_operationLogLock)
                {
                    baseObj.SetStatusBit(8, 4);
                    _loggedOperations.Remove(bucketId, out loggedOperations);
                }
                // Each logged operation is put on the queue without waiting for it to run, in the
                // order it was logged.
                loggedOperations?.ForEach(EnqueueLoggedOperation);
            }
        }
        /// <summary>
        /// Processes surrogate commands
        /// </summary>
        /// <param name="method"></param>
        /// <param name="overload"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        public override SurrogateResponse InvokeMethod(String method, int overload, object[] arguments, ModuleOperationContext moduleOperation)
        {
            // A call without a context keeps the one from the previous call, so queued operations
            // and forwarded calls then carry that earlier context.
            if (moduleOperation != null)
            {
                _operationContext = moduleOperation;
            }

            // Write commands that are only queued return with Success left at its default; their
            // failures reach the caller as exceptions thrown from EnqueueOperation.
            SurrogateResponse response = new SurrogateResponse();
            switch (method)
            {
                // AddDocument and AddTaxonomyDocument share one handler; the overload number picks
                // the plain or taxonomy path there.
                case "AddDocument":
                    HandleAddDocument(arguments, overload);
                    break;
                case "AddTaxonomyDocument":
                    HandleAddDocument(arguments, overload);
                    break;
                case "AddDocuments":
                    HandleAddDocuments(arguments, overload);
                    break;
                case "UpdateDocument":
                    HandleUpdateDocument(arguments, overload);
                    response.Success = true;
                    break;
                case "UpdateDocuments":
                    HandleUpdateDocuments(arguments, overload);
                    response.Success = true;
                    break;
                // Queued as RemoveFromIndex, with the overload deciding the delete form.
                case "DeleteDocuments":
                    HandleDeleteDocument(arguments, overload);
                    response.Success = true;
                    break;
                case "TryDeleteDocument":
                    // Runs directly on the calling thread, not through the queue; the surrogate
                    // reader is unwrapped to its IndexReader first.
                    var sir = arguments[0] as SurrogateIndexReader;
                    var result = _indexWriters.TryDeleteDocument(sir.WrappedInstance as IndexReader, (int)arguments[1]);
                    response.Success = true;
                    response.Response = result;
                    break;
                case "GetReader":
                    // The reader is wrapped in a new surrogate object whose UID is the first
                    // argument, and the response is flagged as a surrogate to be replicated.
                    IndexReader mReader = _indexWriters.GetReader();
                    SurrogateIndexReader reader = new SurrogateIndexReader(arguments[0] as String, mReader, _directory, _cacheContext, _dataFormatService, mReader.GetType());
                    response.Success = true;
                    response.IsSurrogateObject = true;
                    response.Response = reader;
                    response.ReplicateOperation = true;
                    break;
                case "NumDeletedDocs":
                    int numDeletedDocs = _indexWriters.NumDeletedDocs(arguments[0] as SegmentCommitInfo);
                    response.Success = true;
                    response.Response = numDeletedDocs;
                    break;
                case "DisposeWriter":
                    HandleDisposeWriter(overload, arguments);
                    break;
                case "HasDeletions":
                    bool hasDeletes = _indexWriters.HasDeletions();
                    response.Success = true;
                    response.Response = hasDeletes;
                    break;
                case "NextMerge":
                    MergePolicy.OneMerge nextMerge = _indexWriters.NextMerge();
                    response.Success = true;
                    response.Response = nextMerge;
                    break;
                case "HasPendingMerges":
                    bool pending = _indexWriters.HasPendingMerges();
                    response.Success = true;
                    response.Response = pending;
                    break;
                case "HasUncommittedChanges":
                    bool uncommittedChanges = _indexWriters.HasUncommittedChanges();
                    response.Success = true;
                    response.Response = uncommittedChanges;
                    break;
                case "SegString":
                    response.Response = _indexWriters.HandleSegString(arguments[0], overload);
                    response.Success = true;
                    break;
                case "NumRamDocs":
                    int numRamDocs = _indexWriters.NumRamDocs();
                    response.Success = true;
                    response.Response = numRamDocs;
                    break;

                // These names match ExecuteOperation cases one to one and are queued unchanged
                // with their arguments.
                case "DeleteAll":
                case "DeleteUnusedFiles":
                case "MergeFinish":
                case "Commit":
                case "Flush":
                case "RamSizeInBytes":
                case "Merge":
                case "Rollback":
                case "WaitForMerges":
                case "AddIndexes":
                case "PrepareCommit":
                case "SetCommitData":
                case "UpdateNumericDocValue":
                case "UpdateBinaryDocValue":
                case "ForceMerge":
                case "ForceMergeDeletes":
                case "MaybeMerge":
                    EnqueueOperation(method, overload, arguments);
                    break;

                // Already in the queue's internal form, so they are queued as they are.
                case "WriteToIndex":
                case "UpdateToIndex":
                case "RemoveFromIndex":
                    EnqueueOperation(method, overload, arguments);
                    break;

                // Spatial input is turned into documents before queuing; an unrecognised method
                // falls through and returns an empty response.
                case "WriteSpatialDocumentToIndex":
                    HandleAddSpatialDocument(method, overload, arguments);
                    break;
                case "WriteSpatialDocumentsToIndex":
                    HandleAddSpatialDocuments(method, overload, arguments);
                    break;
            }
            return response;
        }

        /// <summary>
        /// Delegates to the MultiIndexWriter for a reader over one bucket.
        /// </summary>
        internal DirectoryReader GetDirectoryReaderAgainstBucketId(int bucketId)
        {
            return _indexWriters.GetDirectoryReaderAgainstBucketId(bucketId);
        }

        public IndexReader GetDirectoryReader(bool value)
        {
            return _indexWriters.GetDirectoryReader(value);
        }



        /// <summary>
        /// True for document methods other than deletes when the overload is 1, and for taxonomy
        /// methods when the overload is 3 or 4. Example: ("AddDocument", 1) gives true,
        /// ("AddTaxonomyDocument", 3) gives true, ("AddDocument", 2) gives false, and
        /// ("DeleteDocuments", 1) gives false.
        /// </summary>
        public bool NeedToAttachAnalyzer(string methodName, int overload)
        {
            if (methodName.Contains("Document"))
            {
                if (!methodName.Contains("Delete"))
                {
                    if (overload == 1)
                    {
                        return true;
                    }
                    if ((overload == 3 || overload == 4) && methodName.Contains("Taxo"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #region Cache writes 
        /// <summary>
        /// A Document is read through Get; any other field collection is scanned in full, so with
        /// several key fields the last one wins. The result is null when no key field exists, and a
        /// null doc throws in the loop.
        /// </summary>
        public static string GetDocumentKey(IEnumerable<IIndexableField> doc)
        {
            Document actualDoc = doc as Document;
            string key = null;
            if (actualDoc != null)
            {
                key = actualDoc.Get(ModuleUtil.DocumentKey);
            }
            else
            {
                foreach (var indexAbleField in doc)
                {
                    if (indexAbleField.Name.Equals(ModuleUtil.DocumentKey))
                    {
                        key = indexAbleField.GetStringValue();
                    }
                }

            }
            return key;
        }

        /// <summary>
        /// Only Document instances are changed, and only when they have no key field yet; the key
        /// is added as a stored string field, and other collections are left as they are.
        /// </summary>
        internal static void AddKeyToDocument(IEnumerable<IIndexableField> doc, string docKey)
        {
            Document actualDoc = doc as Document;
            if (actualDoc != null)
            {
                if (actualDoc.GetField(ModuleUtil.DocumentKey) == null)
                {
                    Field field = new Field(ModuleUtil.DocumentKey, docKey, new FieldType(StringField.TYPE_STORED) { IsStored = true });
                    actualDoc.Add(field);
                }
            }
        }

        /// <summary>
        /// The document's key decides both the bucket and the target node. A mirror takes the
        /// replica path, any other node writes locally or forwards, and with no target node it
        /// throws.
        /// </summary>
        private void AddDocument(object[] arguments, bool isReplicationOperation)
        {
            IEnumerable<IIndexableField> doc = arguments[0] as IEnumerable<IIndexableField>;
            string key = GetDocumentKey(doc);
            if (_cacheContext.IsStartedAsMirror)
            {
                AddDocumentForReplica(arguments);
            }
            else
            {
                int bucketId = GetBucketId(key);
                IndexWriter writer;
                Address targetNode = _cacheContext.CachingModule.GetTargetNode(key);

                if (targetNode == null)
                    throw new Exception("No target node available to accomodate the data.");
                // Up to 3 passes are made when the bucket is under transfer. A bucket that stops
                // logging before the operation is logged is waited for and tried again.
                int maxRetry = 3;
                // Example: the bucket reports LogOperation, but logging stops before
                // HandleUnderStateTxfrOp takes its lock, so that call returns LocalOperation; the
                // thread waits for the bucket to become functional, maxRetry drops from 3 to 2,
                // and the next pass writes locally.
                while (maxRetry != 0)
                {
                    if (targetNode.Equals(_cacheContext.LocalAddress))
                    {
                        switch (IsOperationAllowed(bucketId))
                        {
                            case StateTransferOperation.LocalOperation:
                                // The writer is created for the bucket if none exists yet.
                                writer = _indexWriters.GetWriter(bucketId, true);
                                _indexWriters.AddDocument(doc, GetAnalyzerFromArgument(arguments), writer);
                                maxRetry = 0;
                                break;
                            case StateTransferOperation.LogOperation:
                                if (HandleUnderStateTxfrOp(bucketId, new Operation() { Method = "WriteToIndex", Arguments = arguments }) == StateTransferOperation.LogOperation)
                                {
                                    maxRetry = 0;
                                }
                                else
                                {
                                    _cacheContext.CachingModule.DistributionMgr.WaitForBucketToBeFunctional(bucketId);
                                    maxRetry--;
                                }

                                break;
                        }
                    }
                    else
                    {
                        _cacheContext.NCacheLog.CriticalInfo($"Clustered Call: Target Node {targetNode.IpAddress.ToString()}   Object Id {ObjectUID} Bucket Id {bucketId} from {_cacheContext.LocalAddress.IpAddress.ToString()} ");
                        // Forwarded as overload 2 of AddDocument, so the target node receives the
                        // document and analyzer from the first two arguments.
                        Clustered_Call(targetNode, 2, "AddDocument", arguments);
                        maxRetry = 0;
                    }
                }
            }
        }

        /// <summary>
        /// True when the node is the active node that this mirror copies: another node of the
        /// cluster that owns buckets.
        /// </summary>
        private bool IsSubCoordinator(Address node)
        {
            // All three conditions must hold: the node is not this one, it appears in the cluster
            // IP map, and it is among the permanent addresses of the distribution manager.
            return !node.Equals(_cacheContext.LocalAddress) && _clusterIPMap.ContainsKey(node)
                && _cacheContext.CachingModule.DistributionMgr.GetPermanentAddress().Contains(node);
        }

        /// <summary>
        /// Documents without a target node are dropped silently here rather than raising an error.
        /// </summary>
        private void AddDocumentForReplica(object[] arguments)
        {
            IEnumerable<IIndexableField> doc = arguments[0] as IEnumerable<IIndexableField>;
            string key = GetDocumentKey(doc);
            int bucketId = GetBucketId(key);
            Address targetNode = _cacheContext.CachingModule.GetTargetNode(key);
            if (targetNode == null)
                return;
            // Only documents of the active node's buckets are written.
            if (_cacheContext.IsStartedAsMirror && IsSubCoordinator(targetNode))
            {
                var writer = _indexWriters.GetWriter(bucketId, true);
                _indexWriters.AddDocument(doc, GetAnalyzerFromArgument(arguments), writer);
            }
        }

        /// <summary>
        /// A mirror updates locally with the bucket taken from the key; other nodes route like
        /// AddDocument but make a single pass when the bucket is under transfer.
        /// </summary>
        private void UpdateDocument(object[] arguments, bool isReplicationOperation)
        {
            if (arguments[0] is Term)
            {
                // When the first argument is a Term, matching documents are deleted here first on
                // this node, whichever node the new document is then routed to.
                _indexWriters.DeleteDocument(arguments[0], 1);
            }
            IEnumerable<IIndexableField> doc = arguments[1] as IEnumerable<IIndexableField>;
            string key = GetDocumentKey(doc);
            int bucketId = GetBucketId(key);
            if (_cacheContext.IsStartedAsMirror)
            {
                _indexWriters.UpdateDocument(arguments[0] as Term, doc, arguments[2] as Analyzer, bucketId);
            }
            else
            {
                Address targetNode = _cacheContext.CachingModule.GetTargetNode(key);
                if (targetNode == null)
                    throw new Exception("No target node available to accomodate the data.");


                if (targetNode.Equals(_cacheContext.LocalAddress))
                {
                    switch (IsOperationAllowed(bucketId))
                    {
                        case StateTransferOperation.LocalOperation:
                            _indexWriters.UpdateDocument(arguments[0] as Term, doc, arguments[2] as Analyzer, bucketId);
                            break;
                        case StateTransferOperation.LogOperation:
                            HandleUnderStateTxfrOp(bucketId, new Operation() { Method = "UpdateToIndex", Arguments = arguments });
                            break;
                    }
                }
                else
                {
                    // A document of another node's bucket is handed to that node, as AddDocument
                    // hands it.
                    Clustered_Call(targetNode, 2, "AddDocument", new object[] { doc, arguments[2] });
                }
            }
        }

        /// <summary>
        /// A mirror or a local-topology cache writes every document here. Otherwise all documents
        /// are grouped by target node first, so a missing target node throws before any document is
        /// written or forwarded.
        /// </summary>
        private void AddDocuments(object[] arguments, bool isReplicationOperation)
        {
            IEnumerable<IEnumerable<IIndexableField>> docs = arguments[0] as IEnumerable<IEnumerable<IIndexableField>>;
            var docCollector = docs.GetEnumerator();


            if (_cacheContext.IsStartedAsMirror || _cacheContext.CacheTopology == NcacheEnum.CacheTopology.Local) //if added to replica or cache topology is local
            {
                AddDocuments_Locally(docs, GetAnalyzerFromArgument(arguments));
                return;
            }
            IDictionary<Address, List<IEnumerable<IIndexableField>>> sortedDocuments = new Dictionary<Address, List<IEnumerable<IIndexableField>>>();
            while (docCollector.MoveNext())
            {
                IEnumerable<IIndexableField> doc = docCollector.Current;
                Address targetNode = _cacheContext.CachingModule.GetTargetNode(GetDocumentKey(doc));
                if (targetNode == null)
                    throw new Exception("No target node available to accomodate the data.");
                if (!sortedDocuments.ContainsKey(targetNode))
                {
                    sortedDocuments.Add(targetNode, new List<IEnumerable<IIndexableField>>());
                }
                sortedDocuments[targetNode].Add(doc);

            }
            // Each node's group is handled in one step: written here for the local node, or sent
            // to the remote node as a single AddDocuments call.
            foreach (KeyValuePair<Address, List<IEnumerable<IIndexableField>>> docBucket in sortedDocuments)
            {


                if (docBucket.Key.Equals(_cacheContext.LocalAddress))
                {
                    AddDocuments_Locally(docBucket.Value, GetAnalyzerFromArgument(arguments));
                    continue;
                }
                else
                {
                    _cacheContext.NCacheLog.CriticalInfo("cluster call fro  " + docBucket.Key.IpAddress.ToString() + " from " + _cacheContext.LocalAddress.IpAddress.ToString());
                    Clustered_Call(docBucket.Key, 2, "AddDocuments", new object[] { docBucket.Value, arguments[1] as Analyzer });
                    // The additions counter is raised by the number of documents sent to the
                    // remote node.
                    _cacheContext.ModulePerfStatsColl.IncrementByAdditionsPerSec(docBucket.Value.Count);
                    continue;
                }
            }

        }

        /// <summary>
        /// Each document gets its own bucket lookup and transfer check, so one call can write some
        /// documents and log others.
        /// </summary>
        private void AddDocuments_Locally(IEnumerable<IEnumerable<IIndexableField>> docs, Analyzer analyzer)
        {
            var docCollector = docs.GetEnumerator();
            while (docCollector.MoveNext())
            {
                IEnumerable<IIndexableField> doc = docCollector.Current;
                int bucketId;
                IndexWriter indexWriter;
                this.GetOperationMetaInfo(GetDocumentKey(doc), out bucketId, out indexWriter);
                var txfrOp = this.IsOperationAllowed(bucketId);

                switch (txfrOp)
                {
                    case StateTransferOperation.LocalOperation:
                        // GetOperationMetaInfo does not ask for a writer to be created, so a
                        // partition with none yet gets one here, as a single AddDocument does.
                        if (indexWriter == null)
                            indexWriter = _indexWriters.GetWriter(bucketId, true);
                        if (indexWriter != null)
                            _indexWriters.AddDocument(doc, analyzer, indexWriter);
                        break;
                    case StateTransferOperation.LogOperation:
                        // Logged as WriteToIndex with the document and analyzer, so replay from
                        // the queue goes through AddDocument, which routes and checks the bucket
                        // again.
                        HandleUnderStateTxfrOp(bucketId
                            , new Operation
                            {
                                Method = "WriteToIndex",
                                Arguments = new object[2] { doc, analyzer }
                            });
                        break;
                }
            }
        }

        private void UpdateDocuments(object[] arguments, bool isReplicationOperation)
        {
            Term term = arguments[0] as Term;
            if (term != null)
            {
                // The term deletion runs once before the loop, not once per document, so each
                // document is then only added, with no term.
                _indexWriters.DeleteDocument(arguments[0], 1);
            }
            var docCollector = (arguments[1] as IEnumerable<IEnumerable<IIndexableField>>).GetEnumerator();
            while (docCollector.MoveNext())
            {
                IEnumerable<IIndexableField> doc = docCollector.Current;
                string key = GetDocumentKey(doc);
                Address targetNode = _cacheContext.CachingModule.GetTargetNode(key);
                if (targetNode == null)
                    throw new Exception("No target node available to accomodate the data.");
                // A mirror updates without a term, with the bucket taken from the document's key.
                if (_cacheContext.IsStartedAsMirror)
                    _indexWriters.UpdateDocument(null, doc, arguments[2] as Analyzer, GetBucketId(key));
                else if (targetNode.Equals(_cacheContext.LocalAddress))
                {
                    int bucketId;
                    IndexWriter indexWriter;
                    this.GetOperationMetaInfo(GetDocumentKey(doc), out bucketId, out indexWriter);
                    switch (IsOperationAllowed(bucketId))
                    {
                        case StateTransferOperation.LocalOperation:
                            _indexWriters.UpdateDocument(null, doc, arguments[2] as Analyzer, bucketId);
                            break;
                        case StateTransferOperation.LogOperation:
                            // The term is left null in the logged operation, so when it is
                            // replayed through UpdateDocument the term deletion that already ran
                            // above is not repeated.
                            HandleUnderStateTxfrOp(bucketId, new Operation() { Method = "UpdateToIndex", Arguments = new object[] { null, doc, arguments[2] } });
                            break;
                    }
                }
                else
                    Clustered_Call(targetNode, 2, "AddDocument", new object[] { doc, arguments[2] });

            }
        }

        /// <summary>
        /// The bucket for a key comes from the caching module's own mapping.
        /// </summary>
        private int GetBucketId(string key)
        {
            return _cacheContext.CachingModule.GetBucketId(key);
        }

        /// <summary>
        /// Only the first two arguments are sent, so every caller passes at least two. The target
        /// node receives the module name, version and client id, then the overload, method name,
        /// this object's UID, those two arguments and the current operation context.
        /// </summary>
        private void Clustered_Call(Address targetNode, int overload, string methodName, object[] arguments)
        {
            object[] parameters = new object[] { _cacheContext.CachingModule.Name, _cacheContext.CachingModule.Version, _directory.ClientID, new object[] { overload, methodName, ObjectUID, arguments[0], arguments[1], _operationContext } };
            _cacheContext.CachingModule.ExecuteModuleOperation(targetNode, parameters);
        }




        /// <summary>
        /// Overload 1 adds directories and overload 2 adds readers; arguments[0] holds the count,
        /// and the items are at positions 1 to size. Other overloads do nothing.
        /// </summary>
        private void AddIndexes(int size, int overload, object[] arguments, bool isReplicationOperation)
        {
            switch (overload)
            {
                case 1:
                    AddDirectoriesIndexes(size, arguments);
                    break;
                case 2:
                    AddReadersIndexes(size, arguments);
                    break;
            }
        }

        /// <summary>
        /// Example: two readers covering buckets {1,2} and {2,3} give the union {1,2,3}; bucket 2
        /// receives both readers' parts, while buckets 1 and 3 receive one each. A bucket with no
        /// part still gets a call with an empty array.
        /// </summary>
        private void AddReadersIndexes(int size, object[] arguments)
        {
            HashSet<int> allbucketIds = new HashSet<int>();
            IList<MultiReader> multiReader = new List<MultiReader>();
            for (int i = 1; i <= size; i++)
            {
                SurrogateIndexReader tempReader = arguments[i] as SurrogateIndexReader;
                multiReader.Add(tempReader.WrappedInstance as MultiReader);
                allbucketIds.UnionWith(tempReader.NCacheDirectory.PermanentLocalBucketIds);
            }
            foreach (int bktId in allbucketIds)
            {
                List<IndexReader> indexReaderList = new List<IndexReader>();
                for (int j = 0; j < multiReader.Count(); j++)
                {
                    var tempReader = multiReader[j]?.GetReader(bktId);
                    if (tempReader != null)
                    {
                        indexReaderList.Add(tempReader);
                    }
                }

                _indexWriters.AddIndexes(indexReaderList.ToArray(), bktId);
            }

        }

        /// <summary>
        /// Same per-bucket regrouping as AddReadersIndexes, using each directory manager's
        /// permanent local buckets and its per-bucket directory.
        /// </summary>
        private void AddDirectoriesIndexes(int size, object[] arguments)
        {
            HashSet<int> allbucketIds = new HashSet<int>();
            IList<DirectoryManager> multiDir = new List<DirectoryManager>();
            for (int i = 1; i < size + 1; i++)
            {
                SurrogateNCacheDirectory tempDirectory = arguments[i] as SurrogateNCacheDirectory;
                DirectoryManager directoryManager = tempDirectory.WrappedInstance as DirectoryManager;
                allbucketIds.UnionWith(directoryManager.PermanentLocalBucketIds);
                multiDir.Add(directoryManager);
            }
            //allbucketids now contains all the bucket ids found in all the directories. we need to iterate on bucketids then get alldirectories for that specif bucket from all existing directory manangers
            foreach (int bktId in allbucketIds)
            {
                List<Lucene.Net.Store.Directory> directoryList = new List<Lucene.Net.Store.Directory>();
                for (int j = 0; j < multiDir.Count; j++)
                {
                    var tempDir = multiDir[j].GetDirectory(bktId);
                    if (tempDir != null)
                    {
                        directoryList.Add(tempDir);
                    }
                }
                _indexWriters.AddIndexes(directoryList.ToArray(), bktId);
            }
        }




        /// <summary>
        /// Disposal is queued, so it runs only after every operation queued before it.
        /// </summary>
        private void HandleDisposeWriter(int overload, object[] arguments)
        {
            EnqueueOperation("DisposeWriter", overload, arguments);
        }

        /// <summary>
        /// Overloads 1 and 2 give the same response: the writers are disposed and the UID is
        /// returned, flagged for replication and disposal. Other overloads leave the response
        /// empty.
        /// </summary>
        private void HandleDisposeWriter(int overload, out SurrogateResponse response)
        {
            response = new SurrogateResponse();
            switch (overload)
            {
                case 1:
                    this.DisposeWriter();
                    response.Success = true;
                    response.Response = ObjectUID;
                    response.ReplicateOperation = true;
                    response.Dispose = true;
                    break;
                case 2:
                    this.DisposeWriter();
                    response.Success = true;
                    response.Response = ObjectUID;
                    response.ReplicateOperation = true;
                    response.Dispose = true;
                    break;
            }
        }

        /// <summary>
        /// Overload 1 takes the analyzer from the last argument and overload 2 from the second.
        /// Overloads 3 and 4 queue their arguments unchanged for the taxonomy path, and any other
        /// overload queues nothing.
        /// </summary>
        private void HandleAddDocument(object[] arguments, int overload)
        {
            IEnumerable<IIndexableField> doc = arguments[0] as IEnumerable<IIndexableField>;
            switch (overload)
            {
                case 1:
                    EnqueueOperation("WriteToIndex", overload, new object[] { doc, GetAnalyzerFromArgument(arguments) });
                    break;
                case 2:
                    Analyzer analyzer = arguments[1] as Analyzer;
                    EnqueueOperation("WriteToIndex", overload, new object[] { doc, analyzer });
                    break;

                case 3:
                    EnqueueOperation("AddTaxonomyDocument", overload, arguments);
                    break;

                case 4:
                    EnqueueOperation("AddTaxonomyDocuments", overload, arguments);
                    break;
            }
        }

        /// <summary>
        /// Example: {doc, analyzer} gives the analyzer, while {doc} gives null unless doc is itself
        /// an Analyzer; an empty array throws IndexOutOfRangeException.
        /// </summary>
        private Analyzer GetAnalyzerFromArgument(object[] arguments)
        {
            if (arguments[arguments.Length - 1] is Analyzer)
            {
                return arguments[arguments.Length - 1] as Analyzer;
            }
            return null;
        }

        /// <summary>
        /// Nothing is queued when the first argument is not a document collection or when the
        /// overload is not 1 or 2.
        /// </summary>
        private void HandleAddDocuments(object[] arguments, int overload)
        {
            IEnumerable<IEnumerable<IIndexableField>> docs = arguments[0] as IEnumerable<IEnumerable<IIndexableField>>;
            switch (overload)
            {
                case 1:
                    {
                        if (docs != null)
                        {
                            EnqueueOperation("WriteDocsToIndex", overload, new object[] { docs, GetAnalyzerFromArgument(arguments) });
                        }
                        break;
                    }
                case 2:
                    if (docs != null)
                    {
                        EnqueueOperation("WriteDocsToIndex", overload, new object[] { docs, arguments[1] as Analyzer });
                    }
                    break;

            }

        }

        /// <summary>
        /// The spatial command turns the arguments into one document. Overload 1 takes the analyzer
        /// from the last argument, and overload 2 passes the third argument on without a cast.
        /// </summary>
        private void HandleAddSpatialDocument(string method, int overload, object[] arguments)
        {
            IEnumerable<IIndexableField> doc;
            switch (overload)
            {
                case 1:
                    doc = ExtensibleCommandManager.Instance.Get(ExtensibleCommand.Spatial).ProcessOperation<IEnumerable<IIndexableField>>(new Operation() { Method = method, Arguments = arguments });
                    EnqueueOperation("WriteToIndex", overload, new object[] { doc, GetAnalyzerFromArgument(arguments) });
                    break;
                case 2:
                    doc = ExtensibleCommandManager.Instance.Get(ExtensibleCommand.Spatial).ProcessOperation<IEnumerable<IIndexableField>>(new Operation() { Method = method, Arguments = arguments });
                    EnqueueOperation("WriteToIndex", overload, new object[] { doc, arguments[2] });
                    break;
            }
        }

        /// <summary>
        /// Sums GetNumDocs over this directory's permanent local buckets.
        /// </summary>
        public int GetTotalNumDocs(bool isDirty)
        {
            int allDocsTotal = 0;
            foreach (int bucketID in _directory.PermanentLocalBucketIds)
            {
                allDocsTotal += this.GetNumDocs(bucketID,isDirty);
            }
            return allDocsTotal;
        }
        /// <summary>
        /// Buckets that are not permanently local count as 0. For a local bucket the writer is
        /// created if missing, and its IsDirty is set from the argument before NumDocs is read.
        /// </summary>
        public int GetNumDocs(int bucketId, bool isDirty)
        {
            if (_directory.PermanentLocalBucketIds.Contains(bucketId))
            {
                var indexWriter = this.GetIndexWriter(bucketId, true);
                if (indexWriter != null)
                {
                    indexWriter.IsDirty = isDirty;
                    return indexWriter.NumDocs;
                }
            }
            return 0;
        }
        /// <summary>
        /// On a mirror nothing is queued. Otherwise the spatial command turns the arguments into
        /// documents, with the analyzer taken from the last argument for overload 1 or from the
        /// third argument for overload 2.
        /// </summary>
        private void HandleAddSpatialDocuments(string method, int overload, object[] arguments)
        {
            IEnumerable<IEnumerable<IIndexableField>> docs;
            switch (overload)
            {
                case 1:
                    if (!_cacheContext.IsStartedAsMirror)
                    {
                        docs = ExtensibleCommandManager.Instance.Get(ExtensibleCommand.Spatial).ProcessOperation<IEnumerable<IEnumerable<IIndexableField>>>(new Operation() { Method = method, Arguments = arguments });
                        EnqueueOperation("WriteDocsToIndex", overload, new object[] { docs, GetAnalyzerFromArgument(arguments) });
                    }
                    break;
                case 2:
                    if (!_cacheContext.IsStartedAsMirror)
                    {
                        docs = ExtensibleCommandManager.Instance.Get(ExtensibleCommand.Spatial).ProcessOperation<IEnumerable<IEnumerable<IIndexableField>>>(new Operation() { Method = method, Arguments = arguments });
                        EnqueueOperation("WriteDocsToIndex", overload, new object[] { docs, arguments[2] as Analyzer });
                    }
                    break;
            }
        }

        /// <summary>
        /// Overloads 1 to 4 are queued unchanged; any other overload is ignored.
        /// </summary>
        private void HandleDeleteDocument(object[] arguments, int overload)
        {
            switch (overload)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                    EnqueueOperation("RemoveFromIndex", overload, arguments);
                    break;
            }
        }

        /// <summary>
        /// Only the first document of the collection is used. Example: a term and three documents
        /// queue one UpdateToIndex with that term and the first document; an empty collection
        /// queues nothing.
        /// </summary>
        private void HandleUpdateDocument(object[] arguments, int overload)
        {
            Term term = arguments[0] as Term;
            IEnumerable<IEnumerable<IIndexableField>> docs = arguments[1] as IEnumerable<IEnumerable<IIndexableField>>;
            if (docs != null)
            {
                switch (overload)
                {
                    case 1:
                        {
                            IEnumerator<IEnumerable<IIndexableField>> docCollector = docs.GetEnumerator();
                            if (docCollector.MoveNext())
                            {
                                EnqueueOperation("UpdateToIndex", overload, new object[] { term, docCollector.Current, GetAnalyzerFromArgument(arguments) });
                            }
                            break;
                        }
                    case 2:
                        {
                            if (docs != null)
                            {
                                IEnumerator<IEnumerable<IIndexableField>> docCollector = docs.GetEnumerator();
                                if (docCollector.MoveNext())
                                {
                                    EnqueueOperation("UpdateToIndex", overload, new object[] { term, docCollector.Current, arguments[2] as Analyzer });
                                }
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// For overload 2, a missing analyzer falls back to the writers' default analyzer before
        /// queuing.
        /// </summary>
        private void HandleUpdateDocuments(object[] arguments, int overload)
        {
            Term term = arguments[0] as Term;
            IEnumerable<IEnumerable<IIndexableField>> docs = arguments[1] as IEnumerable<IEnumerable<IIndexableField>>;
            if (docs != null)
            {
                switch (overload)
                {
                    case 1:
                        {
                            EnqueueOperation("UpdateDocsToIndex", overload, new object[] { term, docs, GetAnalyzerFromArgument(arguments) });
                            break;
                        }
                    case 2:
                        {
                            Analyzer analyzer = arguments[2] as Analyzer;
                            if (analyzer == null) analyzer = _indexWriters.Analyzer;
                            if (docs != null)
                            {
                                EnqueueOperation("UpdateDocsToIndex", overload, new object[] { term, docs, analyzer });
                            }
                            break;
                        }

                }
            }
        }

        /// <summary>
        /// Disposes every writer held by the MultiIndexWriter directly, without going through the
        /// queue.
        /// </summary>
        public void DisposeWriter()
        {
            _indexWriters.Dispose();
        }

        /// <summary>
        /// Unlike EnqueueOperation, this does not wait for the operation to run and does not update
        /// _operationContext; it only waits for room in the bounded queue.
        /// </summary>
        public void EnqueueLoggedOperation(Operation operation)
        {
            _cacheContext.NCacheLog.CriticalInfo("IndexWriter Logged Operation : " + operation.Method);
            lock (_queueWriterMutex)
            {
                while (true)
                {
                    if (_operationsQueue.Count < _numberOfQueueOperations)
                    {
                        _queueLastOperation = operation.Method;
                        _operationsQueue.add(operation);
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Creates a term query for each of the specified terms
        /// </summary>
        /// <param name="terms"></param>
        /// <returns></returns>
        private Query[] CreateQueries(Term[] terms)
        {
            // One TermQuery per term, in the order of the input array.
            List<Query> queries = new List<Query>();
            foreach (Term term in terms)
            {
                queries.Add(new TermQuery(term));
            }
            return queries.ToArray();
        }

        private IEnumerable<IIndexableField> GetTokenizedDocument(IEnumerable<IIndexableField> enumerable, Analyzer analyzer)
        {
            // Each element is cast to Field, so a non-Field element throws InvalidCastException.
            // Token streams are set on the given fields, and the same collection is returned.
            foreach (Field field in enumerable)
            {
                TokenStream tempStream = field.GetTokenStream(analyzer);
                field.SetTokenStream(tempStream);
            }
            return enumerable;
        }
        #endregion
        #region Reinitialization

        /// <summary>
        /// The UID is updated first, then the writers are swapped under reinitializeWriter, so a
        /// running queued operation finishes on the old writers and later ones use the new writers.
        /// The old directory is then released before the new one is attached; the previous UID is
        /// returned.
        /// </summary>
        public string ReInitialize(string objectUID, SurrogateNCacheDirectory directory, IndexWriterConfig config, CacheContext cacheContext, byte[] initialRPCCallInfo)
        {
            string previousOID = this.ObjectUID;
            this.UpdateObjectUID(objectUID);
            lock (reinitializeWriter)
            {
                _indexWriters.Dispose();
                _indexWriters = new MultiIndexWriter(directory, config);
            }
            _directory.HasWriterOpened = false;
            _directory.DisposeFromWriter();
            _directory = directory;
            _directory.Writer = this;
            _directory.HasWriterOpened = true;

            _RPCConstructorCall = initialRPCCallInfo;

            return previousOID;
        }
        #endregion

        private void EnqueueOperation(string method, int overload, object[] arguments, bool isStateTxfrOp = false)
        {
            // A Commit is dropped when the last queued operation was also a Commit. A
            // state-transfer Commit is also dropped while fewer than 2000 operations are queued:
            // with 150 queued, nothing is added, and with 2500 queued, it is added.
            if (method.Equals("Commit")) // no need to enque more than 1 commit
            {
                if (_queueLastOperation.Equals("Commit") || (isStateTxfrOp && (_operationsQueue.Count < 2000)))
                    return;
            }

            Operation operation = new Operation()
            {
                Method = method,
                Overload = overload,
                Arguments = arguments,
                OperationContext = _operationContext
            };

            // In sync mode the operation runs on the calling thread and never enters the queue. It
            // does not wait behind pending queued work, but takes the reinitializeWriter lock, so
            // it never runs at the same time as a queued operation.
            if (this.ExecuteSync)
            {
                // Takes the same lock as the dequeue thread, so a synchronous operation cannot
                // overlap a queued one.
                lock (reinitializeWriter)
                    ExecuteOperation(operation);
                return;
            }

            if (method.Equals("Commit")) // no need to enque more than 1 commit
            {
                if (_queueLastOperation.Equals("Commit") || (isStateTxfrOp && (_operationsQueue.Count < 2000)))
                    return;
            }

            // The operation's monitor is taken before it enters the queue; the dequeue thread
            // needs the same monitor to flag completion, so it blocks until Monitor.Wait releases
            // the monitor.
            lock (operation)
            {
                try
                {
                    while (true)
                    {
                        // When the queue is full, this caller sleeps for one second between checks
                        // instead of adding.
                        if (_operationsQueue.Count < _numberOfQueueOperations)
                        {
                            _queueLastOperation = method;
                            _operationsQueue.add(operation);
                            break;
                        }
                        Thread.Sleep(1000);
                    }

                    if (!operation.IsCompleted)
                    {
                        // After 90 seconds without completion the caller gets a TimeoutException,
                        // but the operation stays queued and may still run later.
                        if (!Monitor.Wait(operation, 90000))
                        {
                            throw new TimeoutException();
                        }
                    }

                    // The exception thrown by the operation on the dequeue thread is rethrown here
                    // on the caller's thread.
                    if (!operation.IsSuccessfull && operation.Error != null)
                    {
                        throw operation.Error;
                    }
                }
                catch (ThreadAbortException)
                {
                    /* Very Very necessity 
                      Thread.CurrentThread.Abort() calls 
                      it next time in monitors if it is 
                      aborted so skip it this time if wont 
                      cause an infinite loop of this thread 
                      again and again.*/
                }
                catch (ThreadInterruptedException)
                {
                    // The caller learns that its wait was cut short; the operation may still run.
                    throw;
                }
            }
        }

        /// <summary>
        /// The writer-queue counter is fed the current queue count while _queueWriterMutex is held.
        /// </summary>
        private void UpdateWriterQueueCounter()
        {
            lock (_queueWriterMutex)
            {
                _cacheContext.ModulePerfStatsColl.IncrementWriterQueueCount(_operationsQueue.Count);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // The dequeue thread holds this lock while it runs an operation, so a running operation
            // ends before the thread is stopped and the writers are disposed, and it cannot take
            // the interrupt that stops the thread.
            lock (reinitializeWriter)
            {
                _dequeueThread.Interrupt();
                // The queue counter is reported as zero once the dequeue thread has been told to
                // stop.
                _cacheContext.ModulePerfStatsColl.IncrementWriterQueueCount(0);
                _indexWriters.Dispose();
            }
            // Each instance recorded in _instancesOpened is disposed and the collection is cleared
            // before the base object is disposed.
            if (_instancesOpened != null)
            {
                foreach (var kv in _instancesOpened)
                {
                    kv.Value?.Dispose();
                }
                _instancesOpened.Clear();
            }
            base.Dispose();
        }
        /// <summary>
        /// Flagged as a state-transfer commit, so EnqueueOperation may drop it while the queue is
        /// short.
        /// </summary>
        public void CommitChanges()
        {
            EnqueueOperation("Commit", 0, new object[] { }, true);
        }

        /// <summary>
        /// Queued, so it runs only after every operation queued before it.
        /// </summary>
        public void FinalizeStateTransfer()
        {
            EnqueueOperation("FinalizeStateTransfer", 0, new object[] { });
        }
        #region [StateTransfer Under TXFR: Originating Node Handling]

        /// <summary>
        /// Logs the operation for its bucket until StopLoggingOperation hands it back to the
        /// queue. A bucket that has stopped logging gets LocalOperation and nothing is logged.
        /// </summary>
        private StateTransferOperation HandleUnderStateTxfrOp(int bucketId, Operation operation)
        {
            lock (_operationLogLock)
            {
                // The check is repeated under the log lock, so a bucket whose logging
                // StopLoggingOperation has just ended gets LocalOperation and its operation is not
                // added to a log that nobody will read.
                if (IsOperationAllowed(bucketId) != StateTransferOperation.LogOperation)
                    return StateTransferOperation.LocalOperation;
                if (!_loggedOperations.ContainsKey(bucketId))
                    _loggedOperations[bucketId] = new List<Operation>();
                _loggedOperations[bucketId].Add(operation);
                return StateTransferOperation.LogOperation;
            }
        }
        #endregion

        #region[ MetaInfo Handlers ]

        /// <summary>
        /// Gets the bucketid and indexwriter for the operation
        /// </summary>
        /// <param name="key"></param>
        /// <param name="bucketId"></param>
        /// <param name="indexWriter"></param>
        private void GetOperationMetaInfo(string key, out int bucketId, out IndexWriter indexWriter)
        {
            // Does not ask for a writer to be created, so indexWriter can be null for a bucket
            // that has no writer yet.
            lock (this._metaInfoLock)
            {
                bucketId = this.GetBucketId(key);
                indexWriter = this.GetIndexWriter(bucketId);
            }
        }

        /// <summary>
        /// With needsToCreate false, the result can be null for a bucket that has no writer.
        /// </summary>
        internal IndexWriter GetIndexWriter(int bucketId, bool needsToCreate = false)
        {
            return _indexWriters.GetWriter(bucketId, needsToCreate);
        }

        #endregion

        #region [StateTransfer Status: Verification]

        /// <summary>
        /// Verifies the operation state on the basis of Bucket, if index is present in a bucket that is under state transfer
        /// the operation is logged, otherwise it is executed locally.
        /// </summary>
        /// <param name="bucketId"></param>
        /// <returns></returns>
        private StateTransferOperation IsOperationAllowed(int bucketId)
        {
            // A local-topology cache never logs operations, because no state transfer can apply to
            // it.
            if (this._cacheContext.CacheTopology == NcacheEnum.CacheTopology.Local)
            {
                return StateTransferOperation.LocalOperation;
            }

            lock (_operationLock)
            {
                // LogOperation only when the registered entry matches both the bucket and this
                // index name and its latch has any of the bits of 4 set; everything else runs
                // locally.
                LockBucketInfo tempBucketInfo = GetBucketLockInfo(bucketId);
                StateTransferOperation operation = StateTransferOperation.LocalOperation;
                if ((tempBucketInfo != null) && (tempBucketInfo.BucketId == bucketId) && (tempBucketInfo.IndexName == this._indexName) && (tempBucketInfo.BucketTxfrLatch.IsAnyBitsSet(4)))
                {
                    operation = StateTransferOperation.LogOperation;
                }
                return operation;
            }
        }
        #endregion
    }
    #endregion
}
