// Stand-in for the cache server's server-object contract: the objects it creates for its
// clients, the responses it passes back and the module's operation context.
using System;
using System.Collections.Concurrent;
using Alachisoft.NCache.Common.Threading;

namespace Alachisoft.NCache.Common.Extensibility.Server
{
    /// <summary>An object the server keeps for a client and invokes by name.</summary>
    public abstract class ServerSurrogateObject : IDisposable
    {
        /// <summary>Objects that depend on this one, by their uid.</summary>
        protected ConcurrentDictionary<string, ServerSurrogateObject> _instancesOpened = new ConcurrentDictionary<string, ServerSurrogateObject>();

        protected ServerSurrogateObject(string objectUID)
        {
            ObjectUID = objectUID;
        }

        public string ObjectUID { get; private set; }

        public bool Disposed { get; protected set; }

        public virtual bool IsRenewable => false;

        public abstract object WrappedInstance { get; }

        public void UpdateObjectUID(string objectUID)
        {
            ObjectUID = objectUID;
        }

        public void AddDependentObjects(ServerSurrogateObject dependent)
        {
            _instancesOpened[dependent.ObjectUID] = dependent;
        }

        public void RemoveDependantInstance(string objectUID)
        {
            _instancesOpened.TryRemove(objectUID, out _);
        }

        public abstract SurrogateResponse InvokeMethod(string method, int overload, object[] arguments, Module.ModuleOperationContext moduleOperation);

        public virtual SurrogateResponse InvokePropertyGetter(string property)
        {
            return new SurrogateResponse();
        }

        public virtual SurrogateResponse InvokePropertySetter(string property, object value)
        {
            return new SurrogateResponse();
        }

        public virtual SurrogateObjectState GetSurrogateObjectState()
        {
            return new SurrogateObjectState() { InstanceType = GetType().Name };
        }

        public virtual void Dispose()
        {
            Disposed = true;
        }
    }

    public class SurrogateResponse
    {
        public bool Success { get; set; }
        public object Response { get; set; }
        public bool IsSurrogateObject { get; set; }
        public bool ReplicateOperation { get; set; }
        public bool Dispose { get; set; }
    }

    public class SurrogateObjectState
    {
        public string ClientID { get; set; }
        public string IndexName { get; set; }
        public string InstanceType { get; set; }
        public bool Active { get; set; }
        public object Analyzer { get; set; }
    }
}

namespace Alachisoft.NCache.Common.Extensibility.Client.RPC
{
    public class SurrogateIdentifier
    {
        public string ObjectUID { get; set; }
        public string TypeName { get; set; }
    }

    /// <summary>A server object that tells the client how to name it.</summary>
    public interface IIdentifiableSurrogate
    {
        SurrogateIdentifier GetSurrogateId();
    }
}

namespace Alachisoft.NCache.Common.Module
{
    public class ModuleOperationContext
    {
        public bool IsReplicationOperation { get; set; }
    }

    public static class ModuleUtil
    {
        public const string LUCENE_MODULE_NAME = "LuceneModule";

        /// <summary>The field that holds a document's cache key.</summary>
        public const string DocumentKey = "$DocumentKey$";
    }
}

namespace Alachisoft.NCache.LuceneCachingModule
{
    public enum StateTransferOperation
    {
        LocalOperation,
        LogOperation
    }

    /// <summary>A bucket of an index under state transfer, with its transfer status bits.</summary>
    public class LockBucketInfo
    {
        public int BucketId { get; set; }
        public string IndexName { get; set; }
        public Latch BucketTxfrLatch { get; } = new Latch(0);

        public void SetStatusBit(byte set, byte unset)
        {
            BucketTxfrLatch.SetStatusBit(set, unset);
        }
    }
}
