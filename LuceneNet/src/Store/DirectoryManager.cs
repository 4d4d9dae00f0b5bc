using Alachisoft.NCache.Extensibility.Module;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lucene.Net.Store
{
    internal partial class DirectoryManager
    {
        /// <summary>
        /// Folder path in which the index is stored
        /// </summary>
        string pathToIndex;

        /// <summary>
        /// Name of the index ID
        /// </summary>
        string _indexName;
        
        CacheContext _cacheContext;

        /// <summary>
        /// Stores index location and its lock file data
        /// </summary>
        LockFactory lockFactory;

        /// <summary>
        /// Stores directories for an index based on bucket Id
        /// </summary>
        IDictionary<int, Directory> _directories;

        /// <summary>
        /// Holds list of directories for the index
        /// </summary>
        IList<Directory> _listOfDirectories;
        
        /// <summary>
        /// gets permanent local bucket ids
        /// </summary>
        internal List<int> PermanentLocalBucketIds
        {
            get
            {
                return _cacheContext.CachingModule.DistributionMgr.PermanentLocalBucketIds;
            }
        }

        /// <summary>
        /// Lock object for dictionary
        /// </summary>
        object _lockObject = new object();

        /// <summary>
        /// Constructor for initialize the DirectoryManager
        /// </summary>
        /// <param name="pathToIndex"></param>
        /// <param name="indexName"></param>
        /// <param name="lockFactory"></param>
        /// <param name="cacheContext"></param>
        public DirectoryManager(string pathToIndex, string indexName, LockFactory lockFactory, CacheContext cacheContext)
        {
            this.pathToIndex = pathToIndex;
            this.lockFactory = lockFactory;
            _indexName = indexName;
            _cacheContext = cacheContext;     
            CreateDirectories();
        }

        /// <summary>
        /// Builds one directory per bucket this node owns permanently and marks each Functional.
        /// Both collections are replaced rather than cleared, so calling this again drops any
        /// directory already tracked without disposing it.
        /// </summary>
        private void CreateDirectories()
        {
            lock (_lockObject)
            {
                _directories = new Dictionary<int, Directory>();
                _listOfDirectories = new List<Directory>();
                var localIds = PermanentLocalBucketIds;
                for (int i = 0; i < localIds.Count; i++)
                {
                   // CreateDirectory replaces the lockFactory field with the no-lock factory on
                   // every call, so after the first bucket the constructor's factory is no longer
                   // held.
                   var directory = CreateDirectory(localIds[i]); 
                    directory.StatusLatch.SetStatusBit(DirectoryStatus.Functional, DirectoryStatus.None);
                   _directories.Add(localIds[i], directory);
                   _listOfDirectories.Add(directory);
                }
            }

        }

        /// <summary>
        /// Creates directory for a sub index Id/Bucket Id
        /// </summary>
        /// <param name="bucketId"></param>
        /// <returns></returns>
        private Directory CreateDirectory(int bucketId)
        {
            // Each bucket gets its own folder named "<index>-<bucket>", so index "docs" and bucket
            // 7 give "docs-7" under pathToIndex.
            string indexPath = System.IO.Path.Combine(pathToIndex, GetIndexName(bucketId));
            //This look of sub index is no need because we are using NCache lock factory and distributed lock will be handle by distribution manager. 

            lockFactory = NoLockFactory.GetNoLockFactory();
            return FSDirectory.Open(indexPath, lockFactory, bucketId);
        }

        /// <summary>
        /// Get lock factory for type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private LockFactory GetLockFactory(System.Type type)
        {
            LockFactory lockFactory = null;
            // Makes a fresh factory of the same type as the current one. A type not listed here
            // returns null. The casts assume the current lockFactory field is of the requested
            // type, and an InvalidCastException is thrown otherwise.
            if (type == typeof(NativeFSLockFactory))
                lockFactory = new NativeFSLockFactory(((NativeFSLockFactory)this.lockFactory).LockDir);
            else if (type == typeof(NoLockFactory))
                lockFactory = NoLockFactory.GetNoLockFactory();
            else if (type == typeof(SimpleFSLockFactory))
                lockFactory = new SimpleFSLockFactory(((SimpleFSLockFactory)this.lockFactory).LockDir);
            else if (type == typeof(SingleInstanceLockFactory))
                lockFactory = new SingleInstanceLockFactory();
            else if (type == typeof(VerifyingLockFactory))
            {
                VerifyingLockFactory current = (VerifyingLockFactory)this.lockFactory;
                lockFactory = new VerifyingLockFactory(current.lf, current.stream);
            }
            return lockFactory;
        }

        /// <summary>
        /// Get index name for the bucket
        /// </summary>
        /// <param name="bucketId"></param>
        /// <returns></returns>
        private string GetIndexName(int bucketId)
        {
            
            return _indexName + "-" + bucketId;      
        }

        /// <summary>
        /// Disposes every tracked directory and then empties both collections under the lock, so
        /// later lookups create new directories instead of returning disposed ones.
        /// </summary>
        internal void Dispose()
        {
            lock (_lockObject)
            {
                for (int i = 0; i < _listOfDirectories.Count; i++)
                {
                    _listOfDirectories[i].Dispose();                    
                }
                _listOfDirectories.Clear();
                _directories.Clear();
            }
        }

        /// <summary>
        /// Runs without _lockObject, so a directory added during the loop may not receive the
        /// factory.
        /// </summary>
        internal void SetLockFactory(LockFactory lockFactory)
        {
            //We are making sure that every sub index must gets the lock factory
             for (int i = 0; i < _listOfDirectories.Count; i++)
            {

                _listOfDirectories[i].SetLockFactory(lockFactory);
            }
        }

        /// <summary>
        /// File exists on any index on local nodes
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        internal bool FileExists(string name)
        {
             // Checks every directory even after a match and returns true if any one has the file.
             // With no directories it returns false.
             bool exists =false;
             for (int i = 0; i < _listOfDirectories.Count; i++)
             {
                 if ( _listOfDirectories[i].FileExists(name))
                 {
                     exists = true;
                 }
            }
            return exists;
        }

        /// <summary>
        /// Deletion goes to every local bucket directory, because a file name is not tied to one
        /// bucket.
        /// </summary>
        internal void DeleteFile(string name)
        {
            for (int i = 0; i < _listOfDirectories.Count; i++)
            {
                _listOfDirectories[i].DeleteFile(name);
            }
        }

        internal void Sync(ICollection<string> names)
        {
            for (int i = 0; i < _listOfDirectories.Count; i++)
            {
                _listOfDirectories[i].Sync(names);
            }
        }

        /// <summary>
        /// Clears locks from all the instances on the local node
        /// </summary>
        /// <param name="name"></param>
        internal void ClearLock(string name)
        {
            // Applies the clear to every local bucket directory, since each one can hold its own
            // lock for the same name.
            for (int i = 0; i < _listOfDirectories.Count; i++)
            {
                _listOfDirectories[i].ClearLock(name);
            }
        }

        /// <summary>
        /// Get or create the directory for the provided bucket Id, or returns null if the bucket Id is not local or its directory is not functional
        /// </summary>
        /// <param name="bucketId"></param>
        /// <returns></returns>
        internal Directory GetAndCreateDirectory(int bucketId)
        {
            // Buckets this node does not own permanently never get a directory, so callers must
            // handle null.
            if (!PermanentLocalBucketIds.Contains(bucketId))
                return null;
            Directory result = null;
            lock (_lockObject)
            {
                // An existing directory whose Functional bit is cleared, for example one marked to
                // move or removed, gives null. A replacement is not created while the old entry
                // stays in the dictionary.
                if (_directories.ContainsKey(bucketId))
                {
                    result = _directories[bucketId];
                    if (!result.StatusLatch.IsAnyBitsSet(DirectoryStatus.Functional))
                        return null;
                }
                // Only reached when no entry exists for the bucket. The new directory goes into
                // both the dictionary and the list so later lookups and bulk operations both see
                // it.
                if (result == null)
                {
                    result = CreateDirectory(bucketId); // Create a new directory     
                    result.StatusLatch.SetStatusBit(DirectoryStatus.Functional, DirectoryStatus.None);
                    _directories.Add(bucketId, result);//Add in dictionary to use in search.                
                    _listOfDirectories.Add(result);//Add in list for other operations like close, open or sync etc.
                }
                
            }
            return result;
        }

        /// <summary>
        /// Sets DoNotDispose and clears Functional, which hides the bucket from GetDirectory and
        /// GetAndCreateDirectory while its data is moved.
        /// </summary>
        public void MarkBucketToMove(int bucketId)
        {
            lock (_lockObject)
            {
                if (_directories.ContainsKey(bucketId))                
                    _directories[bucketId].StatusLatch.SetStatusBit(DirectoryStatus.DoNotDispose, DirectoryStatus.Functional);
            }
        }

        /// <summary>
        /// Unknown bucket ids are ignored. The entry stays in both collections, and
        /// RemoveSubDirectory takes it out.
        /// </summary>
        public void CloseBucket(int bucketId)
        {
            lock (_lockObject)
            {
                if (_directories.ContainsKey(bucketId))
                    _directories[bucketId].DisposeOnRemoval();
            }
        }

        /// <summary>
        /// Undoes MarkBucketToMove or MarkBucketRemoved by clearing both flags and restoring
        /// Functional, so lookups return the directory again.
        /// </summary>
        public void ResetBucketToFunctional(int bucketId)
        {
            lock (_lockObject)
            {
                if (_directories.ContainsKey(bucketId))
                    _directories[bucketId].StatusLatch.SetStatusBit(DirectoryStatus.Functional, DirectoryStatus.DoNotDispose 
                        | DirectoryStatus.Remove);
            }
        }

        /// <summary>
        /// Sets Remove and clears Functional and DoNotDispose, so the directory is no longer served
        /// or held back from disposal.
        /// </summary>
        public void MarkBucketRemoved(int bucketId)
        {
            lock (_lockObject)
            {
                if (_directories.ContainsKey(bucketId))
                    _directories[bucketId].StatusLatch.SetStatusBit(DirectoryStatus.Remove, 
                        DirectoryStatus.Functional | DirectoryStatus.DoNotDispose);
            }
        }

        /// <summary>
        /// Unlike GetAndCreateDirectory, this never creates a directory. It returns null for a
        /// missing, non-local or non-Functional bucket.
        /// </summary>
        internal Directory GetDirectory(int bucketId)
        {
            if (!PermanentLocalBucketIds.Contains(bucketId))
                return null;
            lock (_lockObject)
            {
                Directory result = null;
                if (_directories.TryGetValue(bucketId, out result))
                {
                    if (result.StatusLatch.IsAnyBitsSet(DirectoryStatus.Functional))
                        return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers see later additions and removals, and
        /// iterating it can race with changes made under _lockObject.
        /// </summary>
        internal IList<Directory> GetAllDirectories()
        {
            return _listOfDirectories;
        }

        /// <summary>
        /// Only stops tracking the directory. It is neither disposed nor deleted from disk here.
        /// </summary>
        internal void RemoveSubDirectory(int bucketId)
        {
            Directory directory = null;
            lock (_lockObject)
            {
                if (_directories.ContainsKey(bucketId))
                {
                    directory = _directories[bucketId];
                }
                if (directory != null)
                {
                    _listOfDirectories.Remove(directory);
                    _directories.Remove(bucketId);
                }
            }
            
        }
    }
}
