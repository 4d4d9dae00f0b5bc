/*
 * Exposes a Lucene.NET IndexReader to remote callers as a server-side surrogate object: clients
 * name a property or method as a string, and InvokePropertyGetter or InvokeMethod dispatch it to
 * the wrapped reader and wrap the result in a SurrogateResponse. The surrogate registers itself
 * with its SurrogateNCacheDirectory on construction and unregisters on Dispose, which also
 * disposes any child surrogates and the reader itself. The cluster node list is built by
 * GetRenderedIPList, which sorts the permanent node addresses after swapping in renderer IPs where
 * one is configured. GetSortedShardOrder then finds this node's position in that sorted list.
 */
using Lucene.Net.Documents;
using Lucene.Net.Store;
using Alachisoft.NCache.Common.Extensibility;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.Caching;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Lucene.Net.Index
{
    /// <summary>
    /// Wraps one IndexReader, identified by the object UID passed to the base constructor, and
    /// keeps the cache context needed for node lookups and performance counters.
    /// </summary>
    [Serializable]
    public class SurrogateIndexReader : ServerSurrogateObject, IIdentifiableSurrogate
    {
        /// <summary>
        /// The reader every dispatched call is forwarded to; it is disposed together with this
        /// surrogate.
        /// </summary>
        protected IndexReader _indexReader;
        protected Type _type;
        protected CacheContext _cacheContext;
        protected IDataFormatService _dataFormatService;
        /// <summary>
        /// Sorted node list from the latest GetRenderedIPList call; it stays null until the first
        /// build, which GetSortedShardOrder relies on to decide whether to build it.
        /// </summary>
        protected List<Address> _indexList;
        /// <summary>
        /// Taken from the cache context at construction.
        /// </summary>
        protected Hashtable _clusterIPMap;
        /// <summary>
        /// This node's own address, compared against list entries to locate its shard position.
        /// </summary>
        protected Address _localIP;
        /// <summary>
        /// Owning directory surrogate; may be null, which is why registration and removal use
        /// null-conditional calls.
        /// </summary>
        protected SurrogateNCacheDirectory _surrogateNCacheDirectory;

        public override bool IsRenewable => true;
        /// <summary>
        /// Copies the cluster map and local address out of cacheContext once, so later changes to
        /// the context's values are not seen here; cacheContext must be non-null or the constructor
        /// throws.
        /// </summary>
        public SurrogateIndexReader(string objectUID, IndexReader reader, SurrogateNCacheDirectory ncacheDirectory, CacheContext cacheContext, IDataFormatService dataFormatService, Type actualType) : base(objectUID)
        {
            _indexReader = reader;
            _surrogateNCacheDirectory = ncacheDirectory;
            _type = actualType;
            _cacheContext = cacheContext;
            _dataFormatService = dataFormatService;
            _clusterIPMap = _cacheContext.ClusterIPMap;
            _localIP = _cacheContext.LocalAddress;
            // Registers this surrogate as dependent on the directory; Dispose undoes this by
            // ObjectUID.
            _surrogateNCacheDirectory?.AddDependentObjects(this);
        }

        public SurrogateNCacheDirectory NCacheDirectory => _surrogateNCacheDirectory;

        /// <summary>
        /// Rebuilds the list on every read, so each access queries the distribution manager again
        /// and replaces _indexList.
        /// </summary>
        public List<Address> IndexList => GetRenderedIPList();

        /// <summary>
        /// Uses whatever _indexList holds at the time, building it only when it was never built.
        /// </summary>
        public int ShardOrder => GetSortedShardOrder();

        /// <summary>
        /// Tears down in order: unregister from the directory, dispose every child surrogate in
        /// _instancesOpened and clear it, dispose the reader, then let the base class finish.
        /// </summary>
        public override void Dispose()
        {
            _surrogateNCacheDirectory?.RemoveDependantInstance(ObjectUID);

            if(_instancesOpened != null)
            {
                foreach (KeyValuePair<string, ServerSurrogateObject> entry in _instancesOpened)
                {
                    // Null entries are skipped rather than throwing, so one empty slot does not
                    // stop the rest from being disposed.
                    entry.Value?.Dispose();
                }
                _instancesOpened.Clear();
            }

            _indexReader?.Dispose();

            base.Dispose();
        }

        /// <summary>
        /// Builds a fresh list of node addresses that clients should use; entries that are not
        /// Address instances or have no IP are dropped.
        /// </summary>
        public List<Address> GetRenderedIPList()
        {
            _indexList = new List<Address>();

            foreach (var clusterNode in _cacheContext.CachingModule.DistributionMgr.GetPermanentAddress())
            {
                if (clusterNode is Address)
                {
                    var nodeAddress = clusterNode as Address;
                    // A clone is modified instead of the distribution manager's own address, so
                    // overwriting IpAddress below leaves the cluster's view unchanged.
                    var address = nodeAddress.Clone() as Address;
                    if (address.IpAddress != null)
                    {
                        // Renderers maps an internal node address to an address carrying the IP to
                        // publish; the replacement happens only when a mapping exists and its IP
                        // is non-null, otherwise the internal IP is kept.
                        if(_cacheContext.ClusterInfo != null
                            && _cacheContext.ClusterInfo.Renderers != null
                            && _cacheContext.ClusterInfo.Renderers.Contains(address) 
                            && ((Address)_cacheContext.ClusterInfo.Renderers[address]).IpAddress != null)
                        {
                            address.IpAddress = ((Address)_cacheContext.ClusterInfo.Renderers[address]).IpAddress;
                        }
                        _indexList.Add(address);
                    }
                }
            }

            // Sorting by Address's own ordering gives every node that sees the same addresses the
            // same list, so positions in it can serve as shard numbers.
            _indexList.Sort();
            return _indexList;
        }

        /// <summary>
        /// Picks an IPv4 address of this host from a DNS lookup of its host name; when several
        /// exist the last one returned wins, and null is returned if there is none.
        /// </summary>
        internal IPAddress GetLocalIP()
        {
            IPAddress returnAddress = null;
            foreach (IPAddress ipAddress in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    returnAddress = ipAddress;
                }
            }
            return returnAddress;
        }

        /// <summary>
        /// Returns the zero-based position of this node in _indexList as it was last built by
        /// GetRenderedIPList (built now when it never was), or -1 when this node is not found. For
        /// example, with sorted nodes [A, B, C] and this node being B, the result is 1.
        /// </summary>
        internal int GetSortedShardOrder()
        {
            int returnIndex = -1;

            // When _indexList is null, GetRenderedIPList assigns it before returning, so the
            // IndexOf calls below search the list being iterated.
            foreach(var clusterNode in _indexList ?? GetRenderedIPList())
            {
                if (clusterNode.IpAddress != null)
                {
                    // A direct match on the internal local address wins first.
                    if (clusterNode.CompareTo(_localIP) == 0)
                    {
                        returnIndex = _indexList.IndexOf(clusterNode);
                        break;
                    }
                    else
                    {
                        // Otherwise the local address is translated through Renderers, because
                        // list entries may carry the renderer IP instead of the internal one; e.g.
                        // a node known internally by one IP but listed under its renderer IP is
                        // matched here.
                        if (_cacheContext.ClusterInfo?.Renderers != null && _cacheContext.ClusterInfo.Renderers.Contains(_localIP) && ((Address)_cacheContext.ClusterInfo.Renderers[_localIP]).IpAddress != null)
                        {
                            // Cloned so that _localIP itself keeps its internal IP for the next
                            // comparison.
                            var externalIP = _localIP.Clone() as Address;
                            externalIP.IpAddress = ((Address)_cacheContext.ClusterInfo.Renderers[_localIP]).IpAddress;

                            if (clusterNode.CompareTo(externalIP) == 0)
                            {
                                returnIndex = _indexList.IndexOf(clusterNode);
                                break;
                            }
                        }
                    }
                }
            }
            
            return returnIndex;
        }

        public override object WrappedInstance => _indexReader;

        /// <summary>
        /// Identifies this surrogate by its UID and the wrapped reader's runtime type name, which
        /// is the short name without namespace.
        /// </summary>
        public SurrogateIdentifier GetSurrogateId()
        {
            SurrogateIdentifier surrogateIdentifier = new SurrogateIdentifier()
            {
                ObjectUID = ObjectUID,
                TypeName = _indexReader.GetType().Name,
            };
            return surrogateIdentifier;
        }

        /// <summary>
        /// Maps a property name to the matching reader value; an unrecognised name returns a
        /// response whose Success and Response were never set.
        /// </summary>
        public override SurrogateResponse InvokePropertyGetter(string property)
        {
            SurrogateResponse surrogateResponse = new SurrogateResponse();

            switch (property)
            {

                case "GetRefCount":
                    surrogateResponse.Response = _indexReader.RefCount;
                    surrogateResponse.Success = true;
                    break;

                case "GetNumDeletedDocs":
                    surrogateResponse.Response = _indexReader.NumDeletedDocs;
                    surrogateResponse.Success = true;
                    break;

                case "HasDeletions":
                    surrogateResponse.Response = _indexReader.HasDeletions;
                    surrogateResponse.Success = true;
                    break;

                case "GetLeaves":
                    surrogateResponse.Response = _indexReader.Leaves;
                    surrogateResponse.Success = true;
                    break;

                case "GetCoreCacheKey":
                    surrogateResponse.Response = _indexReader.CoreCacheKey;
                    surrogateResponse.Success = true;
                    break;

                case "GetCombinedCoreAndDeletesKey":
                    surrogateResponse.Response = _indexReader.CombinedCoreAndDeletesKey;
                    surrogateResponse.Success = true;
                    break;

                // This and the other cases cast with as, so they require the wrapped reader to be
                // of the named reader type; otherwise the cast yields null and the member access
                // throws NullReferenceException.
                case "GetIndexCommit":
                    surrogateResponse.Response = (_indexReader as DirectoryReader).IndexCommit;
                    surrogateResponse.Success = true;
                    break;

                case "GetVersion":
                    surrogateResponse.Response = (_indexReader as DirectoryReader).Version;
                    surrogateResponse.Success = true;
                    break;

                case "GetContext":
                    surrogateResponse.Response = (_indexReader as CompositeReader).Context;
                    surrogateResponse.Success = true;
                    break;

                case "GetDirectory":
                    surrogateResponse.Response = (_indexReader as DirectoryReader).Directory;
                    surrogateResponse.Success = true;
                    break;

                case "AtomicReaderGetContext":
                    surrogateResponse.Response = (_indexReader as AtomicReader).Context;
                    surrogateResponse.Success = true;
                    break;

                case "GetAtomicContext":
                    surrogateResponse.Response = (_indexReader as AtomicReader).AtomicContext;
                    surrogateResponse.Success = true;
                    break;

                // MaxDoc and NumDocs are read into locals and then boxed into Response as int.
                case "GetMaxDoc":
                    int maxDoc = _indexReader.MaxDoc;
                    surrogateResponse.Response = maxDoc;
                    surrogateResponse.Success = true;
                    break;

                case "GetNumDocs":
                    int numDocs = _indexReader.NumDocs;
                    surrogateResponse.Response = numDocs;
                    surrogateResponse.Success = true;
                    break;
            }
            return surrogateResponse;
        }

        /// <summary>
        /// Dispatches a method name to the wrapped reader; overload only matters for Document, and
        /// arguments are cast positionally, so callers must send them in the reader method's order
        /// and types.
        /// </summary>
        public override SurrogateResponse InvokeMethod(string method, int overload, object[] arguments, ModuleOperationContext moduleOperation)
        {
            SurrogateResponse surrogateResponse = new SurrogateResponse();

            switch (method)
            {

                // Returns a freshly built node list, which also refreshes _indexList for later
                // ShardOrder reads.
                case "GetConfiguredNodesList":
                    surrogateResponse.Success = true;
                    surrogateResponse.Response = GetRenderedIPList();
                    break;

                case "AddReaderClosedListener":
                    // The as-cast turns an argument of any other type into null, which is then
                    // passed on to the reader.
                    _indexReader.AddReaderClosedListener(arguments[0] as IndexReader.IReaderClosedListener);
                    surrogateResponse.Success = true;
                    break;

                case "RemoveReaderClosedListener":
                    _indexReader.RemoveReaderClosedListener(arguments[0] as IndexReader.IReaderClosedListener);
                    surrogateResponse.Success = true;
                    break;

                case "RegisterParentReader":
                    _indexReader.RegisterParentReader(arguments[0] as IndexReader);
                    surrogateResponse.Success = true;
                    break;

                // IncRef and DecRef set no response fields; TryIncRef answers whether the reference
                // was taken.
                case "IncRef":
                    _indexReader.IncRef();
                    break;

                case "TryIncRef":
                    surrogateResponse.Response = _indexReader.TryIncRef();
                    surrogateResponse.Success = true;
                    break;

                case "DecRef":
                    _indexReader.DecRef();
                    break;

                case "Document":
                    {
                        // Timing brackets only the fetch itself; the fetch counter is incremented
                        // once per call regardless of overload.
                        _cacheContext.ModulePerfStatsColl.MsecPerFetchBeginSample();

                        surrogateResponse.Response = this.HandleDocument(arguments, overload);
                        surrogateResponse.Success = true;

                        _cacheContext.ModulePerfStatsColl.MsecPerFetchEndSample();
                        _cacheContext.ModulePerfStatsColl.IncrementFetchesPerSec();
                    }
                    break;

                // Disposes this surrogate first, then returns its UID with Dispose and
                // ReplicateOperation set in the response.
                case "DisposeReader":
                    Dispose();
                    surrogateResponse.Success = true;
                    surrogateResponse.Response = ObjectUID;
                    surrogateResponse.Dispose = true;
                    surrogateResponse.ReplicateOperation = true;
                    break;

                // SDRToString and CompReaderToString both return the reader's ToString text.
                case "SDRToString":
                    surrogateResponse.Response = _indexReader.ToString();
                    surrogateResponse.Success = true;
                    break;

                // Requires a DirectoryReader; reports whether the reader still reflects the latest
                // index state.
                case "IsCurrent":
                    surrogateResponse.Response = (_indexReader as DirectoryReader).IsCurrent();
                    surrogateResponse.Success = true;
                    break;

                case "CompReaderToString":
                    surrogateResponse.Response = _indexReader.ToString();
                    surrogateResponse.Success = true;
                    break;

                #region //AtomicReader.cs

                case "HasNorms":
                    {
                        _cacheContext.ModulePerfStatsColl.MsecPerFetchBeginSample();

                        // Requires an AtomicReader; the field name comes from arguments[0], and a
                        // non-string argument becomes null through the as-cast.
                        surrogateResponse.Response = (_indexReader as AtomicReader).HasNorms(arguments[0] as String);
                        surrogateResponse.Success = true;

                        _cacheContext.ModulePerfStatsColl.MsecPerFetchEndSample();
                        _cacheContext.ModulePerfStatsColl.IncrementFetchesPerSec();
                    }
                    break;

                case "DocFreq":
                    {
                        _cacheContext.ModulePerfStatsColl.MsecPerFetchBeginSample();

                        // Each lookup in this group is bracketed by the same begin and end timing
                        // samples and counted as one fetch.
                        surrogateResponse.Response = _indexReader.DocFreq(arguments[0] as Term);
                        surrogateResponse.Success = true;

                        _cacheContext.ModulePerfStatsColl.MsecPerFetchEndSample();
                        _cacheContext.ModulePerfStatsColl.IncrementFetchesPerSec();
                    }
                    break;

                case "TotalTermFreq":
                    {
                        _cacheContext.ModulePerfStatsColl.MsecPerFetchBeginSample();

                        surrogateResponse.Response = _indexReader.TotalTermFreq(arguments[0] as Term);
                        surrogateResponse.Success = true;

                        _cacheContext.ModulePerfStatsColl.MsecPerFetchEndSample();
                        _cacheContext.ModulePerfStatsColl.IncrementFetchesPerSec();
                    }
                    break;

                case "GetSumDocFreq":
                    {
                        _cacheContext.ModulePerfStatsColl.MsecPerFetchBeginSample();

                        // The field name is cast directly, so a non-string argument throws
                        // InvalidCastException instead of becoming null.
                        surrogateResponse.Response = _indexReader.GetSumDocFreq((string)arguments[0]);
                        surrogateResponse.Success = true;

                        _cacheContext.ModulePerfStatsColl.MsecPerFetchEndSample();
                        _cacheContext.ModulePerfStatsColl.IncrementFetchesPerSec();
                    }
                    break;

                case "GetDocCount":
                    {
                        _cacheContext.ModulePerfStatsColl.MsecPerFetchBeginSample();

                        surrogateResponse.Response = _indexReader.GetDocCount((string)arguments[0]);
                        surrogateResponse.Success = true;

                        _cacheContext.ModulePerfStatsColl.MsecPerFetchEndSample();
                        _cacheContext.ModulePerfStatsColl.IncrementFetchesPerSec();
                    }
                    break;

                case "GetSumTotalTermFreq":
                    {
                        _cacheContext.ModulePerfStatsColl.MsecPerFetchBeginSample();

                        surrogateResponse.Response = _indexReader.GetSumTotalTermFreq((string)arguments[0]);
                        surrogateResponse.Success = true;

                        _cacheContext.ModulePerfStatsColl.MsecPerFetchEndSample();
                        _cacheContext.ModulePerfStatsColl.IncrementFetchesPerSec();
                    }
                    break;
                
                // Overrides

                case "GetTerms":
                    {
                        _cacheContext.ModulePerfStatsColl.MsecPerFetchBeginSample();

                        // Requires an AtomicReader; returns the terms of the field named in
                        // arguments[0].
                        surrogateResponse.Response = (_indexReader as AtomicReader).GetTerms((string)arguments[0]);
                        surrogateResponse.Success = true;

                        _cacheContext.ModulePerfStatsColl.MsecPerFetchEndSample();
                        _cacheContext.ModulePerfStatsColl.IncrementFetchesPerSec();
                    }
                   break;

                case "GetTermDocsEnum":
                    {
                        _cacheContext.ModulePerfStatsColl.MsecPerFetchBeginSample();

                        // The term arrives as arguments[0]; an argument that is not a Term becomes
                        // null through the as-cast.
                        surrogateResponse.Response = (_indexReader as AtomicReader).GetTermDocsEnum(arguments[0] as Term);
                        surrogateResponse.Success = true;

                        _cacheContext.ModulePerfStatsColl.MsecPerFetchEndSample();
                        _cacheContext.ModulePerfStatsColl.IncrementFetchesPerSec();
                    }
                    break;

                case "GetTermPositionsEnum":
                    {
                        _cacheContext.ModulePerfStatsColl.MsecPerFetchBeginSample();

                        surrogateResponse.Response = (_indexReader as AtomicReader).GetTermPositionsEnum(arguments[0] as Term);
                        surrogateResponse.Success = true;

                        _cacheContext.ModulePerfStatsColl.MsecPerFetchEndSample();
                        _cacheContext.ModulePerfStatsColl.IncrementFetchesPerSec();
                    }
                   break;

                    #endregion
            }

            return surrogateResponse;
        }

        /// <summary>
        /// Chooses the reader's Document overload by number: 1 loads all stored fields of a
        /// document id, 2 loads only the field names in arguments[1]; any other overload returns
        /// null.
        /// </summary>
        private Document HandleDocument(object[] arguments, int overload) 
        {
            Document document = null;

            switch (overload)
            {
                case 1:
                    {
                        // The document id must arrive boxed as an int, since unboxing to int
                        // throws InvalidCastException for any other type.
                        document = _indexReader.Document((int)arguments[0]);
                    }
                    break;

                case 2:
                    {
                        // A second argument that is not an ISet of strings becomes null through
                        // the as-cast before being passed to the reader.
                        document = _indexReader.Document((int)arguments[0], arguments[1] as ISet<string>);
                    }
                    break;
            }

            return document;
        }

        /// <summary>
        /// Loads only the field named by ModuleUtil.DocumentKey for the given document id and
        /// counts one fetch, without taking timing samples.
        /// </summary>
        private Document GetDocument(int DocId, StoredFieldVisitor fieldVisitor = null, ISet<string> fieldsToLoad = null)
        {
            Document document = _indexReader.Document(DocId, new HashSet<string>() { ModuleUtil.DocumentKey });

            _cacheContext.ModulePerfStatsColl.IncrementFetchesPerSec();
            return document;
        }
    }
}
