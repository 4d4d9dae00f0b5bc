// Stand-in for the cache server that loads the index module: one node, run in-process.
// It has only the members that the module calls; the host's part sets the buckets and nodes.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Threading;

namespace Alachisoft.NCache.Extensibility.Module
{
    /// <summary>What the cache server tells a server object about the cache it runs in.</summary>
    public class CacheContext
    {
        public CacheContext(CacheTopology topology, Address localAddress, int bucketCount)
        {
            CacheTopology = topology;
            LocalAddress = localAddress;
            CachingModule = new CachingModule(bucketCount);
            for (int bucket = 0; bucket < bucketCount; bucket++)
            {
                CachingModule.DistributionMgr.BucketOwners[bucket] = localAddress;
                CachingModule.DistributionMgr.PermanentLocalBucketIds.Add(bucket);
            }
            ClusterIPMap[localAddress] = localAddress;
        }

        public CacheTopology CacheTopology { get; set; }
        public bool IsStartedAsMirror { get; set; }
        public CachingModule CachingModule { get; private set; }
        public Hashtable ClusterIPMap { get; } = new Hashtable();
        public Address LocalAddress { get; set; }
        public ClusterInfo ClusterInfo { get; set; } = new ClusterInfo();
        public ModulePerfStats ModulePerfStatsColl { get; } = new ModulePerfStats();
        public CacheLog NCacheLog { get; } = new CacheLog();
    }

    public class ClusterInfo
    {
        /// <summary>A node's address as clients see it, by the node's cluster address.</summary>
        public Hashtable Renderers { get; } = new Hashtable();
    }

    public class CachingModule
    {
        private readonly int _bucketCount;
        private readonly ConcurrentDictionary<string, ServerSurrogateObject> _serverObjects = new ConcurrentDictionary<string, ServerSurrogateObject>();

        public CachingModule(int bucketCount)
        {
            _bucketCount = bucketCount;
        }

        public string Name { get; set; } = ModuleUtil.LUCENE_MODULE_NAME;
        public string Version { get; set; } = "1.0";
        public DistributionMgr DistributionMgr { get; } = new DistributionMgr();
        public Latch CounterLatch { get; } = new Latch(0);

        /// <summary>What ReplicateOperation was handed, in order.</summary>
        public List<ModuleOperationContext> ReplicatedOperations { get; } = new List<ModuleOperationContext>();

        /// <summary>What ExecuteModuleOperation was handed: the target node and the parameters.</summary>
        public List<KeyValuePair<Address, object[]>> ModuleOperations { get; } = new List<KeyValuePair<Address, object[]>>();

        /// <summary>A stable hash of the key modulo the bucket count; -1 for a null key.</summary>
        public int GetBucketId(string key)
        {
            if (key == null)
                return -1;
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(key))
                hash = (hash ^ b) * 16777619;
            return (int)(hash % (uint)_bucketCount);
        }

        /// <summary>The node that owns the key's bucket, or null.</summary>
        public Address GetTargetNode(string key)
        {
            if (key == null)
                return null;
            DistributionMgr.BucketOwners.TryGetValue(GetBucketId(key), out Address node);
            return node;
        }

        public void RegisterServerObject(ServerSurrogateObject serverObject)
        {
            _serverObjects[serverObject.ObjectUID] = serverObject;
        }

        public void RemoveServerObject(string uid)
        {
            if (_serverObjects.TryRemove(uid, out ServerSurrogateObject serverObject))
                ((IDisposable)serverObject).Dispose();
        }

        public void ReplicateOperation(ModuleOperationContext context)
        {
            lock (ReplicatedOperations)
                ReplicatedOperations.Add(context);
        }

        public void ExecuteModuleOperation(Address node, object[] parameters)
        {
            lock (ModuleOperations)
                ModuleOperations.Add(new KeyValuePair<Address, object[]>(node, parameters));
        }
    }

    public class DistributionMgr
    {
        public Dictionary<int, Address> BucketOwners { get; } = new Dictionary<int, Address>();
        public List<int> PermanentLocalBucketIds { get; } = new List<int>();
        public HashSet<int> BucketsUnderStateTransfer { get; } = new HashSet<int>();

        /// <summary>The nodes that own buckets.</summary>
        public ArrayList GetPermanentAddress()
        {
            return new ArrayList(BucketOwners.Values.Distinct().ToList());
        }

        public bool IsBucketUnderStateTransfer(Address node, int bucketId)
        {
            lock (BucketsUnderStateTransfer)
                return BucketsUnderStateTransfer.Contains(bucketId);
        }

        public void WaitForBucketToBeFunctional(int bucketId)
        {
            while (IsBucketUnderStateTransfer(null, bucketId))
                Thread.Sleep(10);
        }
    }

    /// <summary>Performance counters, each moved by the calls of its name.</summary>
    public class ModulePerfStats
    {
        private readonly ThreadLocal<Dictionary<string, long>> _sampleStarts = new ThreadLocal<Dictionary<string, long>>(() => new Dictionary<string, long>());

        public ConcurrentDictionary<string, long> Counters { get; } = new ConcurrentDictionary<string, long>();

        private void Add(string counter, long value) => Counters.AddOrUpdate(counter, value, (name, old) => old + value);
        private void Begin(string counter) => _sampleStarts.Value[counter] = Stopwatch.GetTimestamp();
        private void End(string counter)
        {
            if (_sampleStarts.Value.Remove(counter, out long start))
                Add(counter, (long)Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        }

        public void IncrementAdditionsPerSec() => Add("AdditionsPerSec", 1);
        public void IncrementByAdditionsPerSec(long count) => Add("AdditionsPerSec", count);
        public void IncrementCommitsOpCount() => Add("CommitsOpCount", 1);
        public void IncrementDeletesPerSec() => Add("DeletesPerSec", 1);
        public void IncrementDocumentsCount() => Add("DocumentsCount", 1);
        public void IncrementUpdatesPerSec() => Add("UpdatesPerSec", 1);
        public void IncrementFetchesPerSec() => Add("FetchesPerSec", 1);
        public void IncrementWriterQueueCount(long count) => Counters["WriterQueueCount"] = count;
        public void MsecPerDeleteBeginSample() => Begin("MsecPerDelete");
        public void MsecPerDeleteEndSample() => End("MsecPerDelete");
        public void MsecPerUpdateBeginSample() => Begin("MsecPerUpdate");
        public void MsecPerUpdateEndSample() => End("MsecPerUpdate");
        public void MsecPerWriteBeginSample() => Begin("MsecPerWrite");
        public void MsecPerWriteEndSample() => End("MsecPerWrite");
        public void MsecPerFetchBeginSample() => Begin("MsecPerFetch");
        public void MsecPerFetchEndSample() => End("MsecPerFetch");
    }

    /// <summary>The server's log, written to standard error.</summary>
    public class CacheLog
    {
        public bool IsInfoEnabled { get; set; }
        public bool IsErrorEnabled { get; set; } = true;

        public void Info(string module, string message)
        {
            if (IsInfoEnabled)
                Console.Error.WriteLine("INFO " + module + ": " + message);
        }

        public void Error(string module, string message)
        {
            if (IsErrorEnabled)
                Console.Error.WriteLine("ERROR " + module + ": " + message);
        }

        public void CriticalInfo(string message) => CriticalInfo(ModuleUtil.LUCENE_MODULE_NAME, message);

        public void CriticalInfo(string module, string message)
        {
            Console.Error.WriteLine("CRITICAL " + module + ": " + message);
        }
    }
}
