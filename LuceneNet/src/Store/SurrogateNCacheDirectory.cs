/*
 * Serves as a server-side surrogate for one Lucene index. Callers reach it by method name through
 * InvokeMethod, and it forwards the work to a DirectoryManager that keeps one file-system
 * directory per permanent local bucket. The constructor fixes the on-disk root once. Bucket
 * lifecycle calls (move, close, reset, remove) only change the status bits that GetDirectory and
 * GetAndCreateDirectory check before handing out a directory. Disposal runs either through
 * DisposeFromWriter, once no opened instances remain, or through a "DisposeDirectory" call that
 * removes the server object by uid.
 */
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Extensibility.Module;
using Lucene.Net.Index;
using System;
using System.Collections.Generic;
using System.IO;

namespace Lucene.Net.Store
{
    [Serializable]
    public partial class SurrogateNCacheDirectory : ServerSurrogateObject
    {
        /// <summary>
        /// Default read chunk size.
        /// 
        /// this is no longer used since Lucene 4.5. </summary>
        [Obsolete("this constant is no longer used since Lucene 4.5.")]
        public const int DEFAULT_READ_CHUNK_SIZE = 8192;

        /// <summary>
        /// Replica directory path
        /// </summary>
        public const string REPLICA_DIR = "replica";

        /// <summary>
        /// Main directory path
        /// </summary>
        public const string MAIN_DIR = "main";
        
        /// <summary>
        /// Physical Folder path where index data is stored.
        /// </summary>
        public string DirectoryPath;

        private string _indexName;
        private string _cacheName;

        private DirectoryManager _directoryManager;

        private CacheContext _cacheContext;
        private bool _clientDisposed = false;

        private IDirectoryEventListener _eventListener;

        public byte[] _RPCCallInfo { get; private set; }
        /// <summary>
        /// Name of the index.
        /// </summary>
        public string IndexName { get { return _indexName; } }

        /// <summary>
        /// Local caching module identifier.
        /// </summary>
        public string ClientID { get; private set; }

        /// <summary>
        /// Root folder path of the indexes.
        /// </summary>
        public string IndexPath { get; private set; }

        /// <summary>
        /// The instance enters the disposed state as soon as an 'Dispose' operation 
        /// on this instance has succeeded.
        /// </summary>
        public bool Disposed { get; private set; }

        private object _syncLock = new object();
        private int chunkSize = 8192;

        /// <summary>
        /// The root is IndexPath combined with DirectoryPath. For example, with index "idx" in a
        /// replicated cache started as mirror, DirectoryPath becomes "idx" + separator + "replica";
        /// in any other topology it is just "idx". Each bucket folder under that root is named
        /// "idx-&lt;bucketId&gt;". The manager is built last because its constructor immediately
        /// creates a directory for every permanent local bucket.
        /// </summary>
        public SurrogateNCacheDirectory(string objectUID, string luceneDirPath, string indexName, string clientID, LockFactory lockFactory, CacheContext cacheContext, byte[] RPCCallInfo) : base(objectUID)
        {
            _indexName = indexName;
            _RPCCallInfo = RPCCallInfo;
            string dirName = string.Empty;
            if (cacheContext.CacheTopology == Alachisoft.NCache.Common.Enum.CacheTopology.Replicated)
            {
                dirName = MAIN_DIR;
                if (cacheContext.IsStartedAsMirror)
                {
                    dirName = REPLICA_DIR;
                }
                indexName = _indexName + Path.DirectorySeparatorChar + dirName;
            }
            this.IndexPath = luceneDirPath;
            this.DirectoryPath = indexName;
            _cacheContext = cacheContext;
            _directoryManager = new DirectoryManager(System.IO.Path.Combine(this.IndexPath, DirectoryPath), _indexName, lockFactory, _cacheContext);
            this.ClientID = clientID;
        }

        public CacheContext CacheContext
        {
            get
            {
                return _cacheContext;
            }
        }

        /// <summary>
        /// Only one listener is allowed; a second registration throws until the first is
        /// unregistered.
        /// </summary>
        public void RegisterEventListener(IDirectoryEventListener listener)
        {
            if (_eventListener != null)
                throw new Exception("An event listener is already registered");

            _eventListener = listener;
        }

        /// <summary>
        /// Does nothing unless the argument is the very same instance that was registered.
        /// </summary>
        public void UnregisterEventListener(IDirectoryEventListener listener)
        {
            if (object.ReferenceEquals(listener, _eventListener))
                _eventListener = null;
        }

        /// <summary>
        /// The writer flags are cleared before locking. Full disposal happens only when no opened
        /// instances remain, so a writer closing while readers are open leaves the directory alive.
        /// </summary>
        public void DisposeFromWriter()
        {
            HasWriterOpened = false;
            Writer = null;
            lock (_syncLock)
            {
                if (_instancesOpened.Count == 0)
                {
                    Dispose();
                }
            }
        }

        /// <summary>
        /// The first argument is the uid of the server object to remove from the caching module. An
        /// empty argument array, a non-string, or an empty string makes this a no-op.
        /// </summary>
        private void Dispose(object[] arguments)
        {
            var uid = arguments.Length > 0 ? arguments[0] as string : string.Empty;
            if (string.IsNullOrEmpty(uid))
                return;
            _cacheContext.CachingModule.RemoveServerObject(uid);
        }

        /// <summary>
        /// Disposes each opened instance, skipping null values, and then empties the collection.
        /// The bucket directories held by the manager are not disposed here.
        /// </summary>
        public override void Dispose()
        {
            if (_instancesOpened != null)
            {
                foreach (var kvp in _instancesOpened)
                {
                    kvp.Value?.Dispose();
                }
                _instancesOpened.Clear();
            }
            Disposed = true;
        }

        internal SurrogateIndexWriter Writer { get; set; }

        public string ClientUID { get; set; }

        public bool HasWriterOpened { get; set; }
        /// <summary>
        /// Set the NCache lock factory for the sub directories
        /// </summary>
        /// <param name="lockFactory"></param>
        public void SetLockFactory(LockFactory lockFactory)
        {
            _directoryManager.SetLockFactory(lockFactory);
        }

        /// <summary>
        /// List all from the lead bucket data
        /// </summary>
        /// <returns></returns>

        public string[] ListAll()
        {
            return _directoryManager.ListAll();
        }

        /// <summary>
        /// File exists from any local bucket
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        [Obsolete("this method will be removed in 5.0")]
        public bool FileExists(string name)
        {
            return _directoryManager.FileExists(name);
        }

        /// <summary>
        /// File length for the first bucket.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public long FileLength(string name)
        {
            return _directoryManager.FileLength(name);
        }

        /// <summary>
        /// removes a file from all local buckets
        /// </summary>
        /// <param name="name"></param>
        public void DeleteFile(string name)
        {
            _directoryManager.DeleteFile(name);
        }

        /// <summary>
        /// Deletes entire index for this ID
        /// </summary>
        /// <param name="name"></param>
        public void DeleteIndex(string name)
        {
            try
            {
                if (!name.Equals(_indexName))
                    throw new System.Exception("Index " + name + " is not exist.");

                System.IO.DirectoryInfo _dirIndex = new System.IO.DirectoryInfo(System.IO.Path.Combine(this.IndexPath, this.DirectoryPath));

                if (_dirIndex.Exists)
                    _dirIndex.Delete(true);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// creates the index filename for the lead bucket
        /// </summary>
        /// <param name="name"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public IndexOutput CreateOutput(string name, IOContext context)
        {
            return _directoryManager.CreateOutput(name, context);
        }

        /// <summary>
        /// sync for all the local buckets
        /// </summary>
        /// <param name="names"></param>
        public void Sync(ICollection<string> names)
        {
            _directoryManager.Sync(names);
        }

        /// <summary>
        /// Get lock id for the lead bucket
        /// </summary>
        /// <returns></returns>
        public string GetLockID()
        {
            return _directoryManager.GetLockID();
        }

        public override string ToString()
        {
            return _directoryManager.ToString();
        }

        
        /// <summary>
        /// Open an index file with a lead bucket id.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="context"></param>
        /// <returns></returns>        
        public IndexInput OpenInput(string name, IOContext context)
        {
            return _directoryManager.OpenInput(name, context);
        }

        /// <summary>
        /// Dispatches on the method name; an unknown name returns a fresh response that has not
        /// been filled in. For both deletes, the after-delete event fires only if the delete
        /// returned normally.
        /// </summary>
        public override SurrogateResponse InvokeMethod(string method, int overload, object[] arguments, ModuleOperationContext moduleOperation)
        {
            SurrogateResponse response = new SurrogateResponse();
            switch (method)
            {
                case "SetLockFactory":
                    this.SetLockFactory(arguments[0] as LockFactory);
                    response.Success = true;
                    break;

                case "ListAll":
                    var files = this.ListAll();
                    response.Response = files;
                    response.Success = true;
                    break;

                case "FileExists":
                    var isExist = FileExists((string)arguments[0]);
                    response.Response = isExist;
                    response.Success = true;
                    break;

                case "FileLength":
                    var length = FileLength((string)arguments[0]);
                    response.Response = length;
                    response.Success = true;
                    break;

                case "DeleteFile":
                    if (_eventListener != null)
                        _eventListener.OnBeforeDirectoryDelete(arguments[0] as string);

                    DeleteFile((string)arguments[0]);
                    if (_eventListener != null)
                        _eventListener.OnAfterDirectoryDelete(arguments[0] as string);

                    response.Success = true;
                    break;

                case "DeleteIndex":
                    if (_eventListener != null)
                        _eventListener.OnBeforeDirectoryDelete(arguments[0] as string);

                    DeleteIndex((string)arguments[0]);

                    if (_eventListener != null)
                        _eventListener.OnAfterDirectoryDelete(arguments[0] as string);

                    response.Success = true;
                    break;

                case "Sync":
                    Sync(arguments[0] as ICollection<string>);
                    response.Success = true;
                    break;

                case "GetLockID":
                    var lockId = GetLockID();
                    response.Response = lockId;
                    response.Success = true;
                    break;

                case "DisposeDirectory":
                    Dispose(arguments);
                    response.Success = true;
                    break;

                case "NDToString":
                    string toString = this.ToString();
                    response.Response = toString;
                    response.Success = true;
                    break;
                // Clears the named lock in every local bucket directory and disposes an open
                // writer. The response is flagged so the operation is replicated.
                case "ClearLock":
                    _directoryManager.ClearLock((string)arguments[0]);
                    if (HasWriterOpened)
                        Writer?.DisposeWriter();
                    response.ReplicateOperation = true;
                    break;
                default:
                    break;
            }


            return response;
        }

        /// <summary>
        /// Exposes the manager rather than this surrogate as the wrapped object.
        /// </summary>
        public override object WrappedInstance
        {
            get 
            {
                return _directoryManager;
            }
        }

        /// <summary>
        /// Gets permanent local bucket ids
        /// </summary>
        public IList<int> PermanentLocalBucketIds
        {
            get
            {
                return _directoryManager.PermanentLocalBucketIds;
            }
        }

        /// <summary>
        /// A negative id selects the first permanent local bucket, and an empty bucket list makes
        /// that index throw. The manager returns null for a bucket that is not local or whose
        /// directory lacks the Functional bit; otherwise it returns the existing directory or
        /// lazily creates one marked Functional.
        /// </summary>
        public Directory GetAndCreateDirectory(int bucketId = -1)
        {
            if (bucketId < 0)
            {
                bucketId = _directoryManager.PermanentLocalBucketIds[0];
            }
            return _directoryManager.GetAndCreateDirectory(bucketId);
        }

        /// <summary>
        /// Unlike GetAndCreateDirectory, this never creates a directory; it returns null when the
        /// bucket is not local, unknown, or not Functional.
        /// </summary>
        public Directory GetDirectory(int bucketId)
        {
            return _directoryManager.GetDirectory(bucketId);
        }

        /// <summary>
        /// Returns the manager's own list rather than a copy, so later adds and removals are
        /// visible through it.
        /// </summary>
        public IList<Directory> GetAllDirectories()
        {
            return _directoryManager.GetAllDirectories();
        }

        /// <summary>
        /// Drops the bucket from both of the manager's collections without disposing its directory.
        /// </summary>
        public void RemoveSubDirectory(int bucketId)
        {
           _directoryManager.RemoveSubDirectory(bucketId);
        }

        /// <summary>
        /// Captures the client id, the index name and the runtime type name.
        /// </summary>
        public override SurrogateObjectState GetSurrogateObjectState()
        {
            return new SurrogateObjectState()
            {
                ClientID = ClientID,
                IndexName = _indexName,
                InstanceType = this.GetType().Name
            };
        }

        /// <summary>
        /// Passes DoNotDispose and Functional to the bucket's status latch; buckets without a
        /// directory are ignored. Whether the bucket stays reachable then depends on its Functional
        /// bit.
        /// </summary>
        public void MarkBucketToMove(int bucketId)
        {
            _directoryManager.MarkBucketToMove(bucketId);
        }

 
        /// <summary>
        /// Calls DisposeOnRemoval on the bucket's directory while it stays in the manager's
        /// collections.
        /// </summary>
        public void CloseBucket(int bucketId)
        {
            _directoryManager.CloseBucket(bucketId);
        }

        /// <summary>
        /// Passes Functional together with DoNotDispose and Remove to the latch, undoing a move or
        /// remove marking.
        /// </summary>
        public void ResetBucketToFunctional(int bucketId)
        {
            _directoryManager.ResetBucketToFunctional(bucketId);
        }

        /// <summary>
        /// Passes Remove together with Functional and DoNotDispose to the latch.
        /// </summary>
        public void MarkBucketRemoved(int bucketId)
        {
            _directoryManager.MarkBucketRemoved(bucketId);
        }

        
    }
}
