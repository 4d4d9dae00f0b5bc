/*
 * Hosts an NCacheFacetsCollector on the server as a renewable surrogate identified by its object
 * UID and the collector's runtime type name. InvokeMethod accepts collection-phase calls and
 * dispose calls and routes them through ExecuteOperation. ExecuteOperation wraps each call in a
 * write-latency sample and does real work only for DisposeFacetsConfig. The static Search helper
 * unwraps the surrogate searcher and collector arguments and runs FacetsCollector.Search on the
 * underlying Lucene objects, so hits are collected into the wrapped collector.
 */
using Alachisoft.NCache.Common.Extensibility.Server;
using Lucene.Net.Support;
using System;
using System.Collections;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Lucene.Net;
using Lucene.Net.Index;
using Lucene.Net.Search;
using System.Collections.Generic;
using Lucene.Net.Documents;

namespace Lucene.Net.Facet
{
    public class SurrogateFacetsCollector : ServerSurrogateObject, IIdentifiableSurrogate, IDisposable
    {
        /// <summary>
        /// Supplies the performance counters sampled in ExecuteOperation and is also handed to the
        /// wrapped collector.
        /// </summary>
        CacheContext _cacheContext;
        private NCacheFacetsCollector _ncFacetCollector; 

        public override object WrappedInstance
        {
            get
            {
                return  _ncFacetCollector;
            }
        }

        public override bool IsRenewable
        {
            get { return true; }
        }

        public SurrogateFacetsCollector(string objectuid, bool keepScores, CacheContext cacheContext)
            :base(objectuid)
        {
            this._cacheContext = cacheContext;
            // keepScores is passed to the wrapped collector unchanged.
            _ncFacetCollector = new NCacheFacetsCollector(keepScores , cacheContext);
        }

        public NCacheFacetsCollector NCacheFacetsCollector
        {
            get { return _ncFacetCollector; }
        }

        public IDictionary<int, FacetsCollector> FacetCollectors
        {
            get
            {
                return _ncFacetCollector.FacetsCollectors;
            }
        }

        public SurrogateIdentifier GetSurrogateId()
        {
            // The type name comes from the wrapped collector, not from this surrogate class.
            return new SurrogateIdentifier()
            {
                ObjectUID = base.ObjectUID,
                TypeName = _ncFacetCollector.GetType().Name
            };
        }

        public override SurrogateResponse InvokeMethod(string method, int overload, object[] arguments, ModuleOperationContext moduleOperation)
        {
            SurrogateResponse response = new SurrogateResponse();
            Operation operation = new Operation();
            operation.Method = method;
            operation.Arguments = arguments;
            operation.Overload = overload;
             
            switch (method)
            {
                case "SetNextReader":
                case "SetScorer":
                case "Collect":
                    {
                        // These calls only record a timing sample in ExecuteOperation; no
                        // collector method is called for them.
                        ExecuteOperation(operation); 
                        break;
                    }

                case "DisposeFacetsConfig":
                case "DisposeTaxonomyWriter":
                    {
                        // Both names flag the response for disposal and replication, but only
                        // DisposeFacetsConfig disposes anything in ExecuteOperation.
                        ExecuteOperation(operation);
                        response.Dispose = true;
                        response.ReplicateOperation = true;
                        break;
                    }
            }
            return response;
        }

        void ExecuteOperation(Operation operation)
        {
            var method = operation.Method;
            // The begin and end samples bracket the switch, so every operation is timed, even one
            // that does nothing.
            _cacheContext.ModulePerfStatsColl.MsecPerWriteBeginSample();

            switch (method)
            {
                case "DisposeFacetsConfig":
                    // The collector is disposed before the base surrogate, and Disposed is set
                    // after both.
                    _ncFacetCollector.Dispose();
                    base.Dispose();
                    this.Disposed = true;
                    break;

            }
            _cacheContext.ModulePerfStatsColl.MsecPerWriteEndSample();
        }

        public override SurrogateResponse InvokePropertyGetter(string property)
        {
            throw new NotImplementedException();
        }

        public override SurrogateResponse InvokePropertySetter(string property, object value)
        {
            throw new NotImplementedException();
        }

        public static TopDocs Search(object[] arguments, int overload)
        {
            TopDocs result = null;

            // Only overload 1 is handled; any other overload returns null.
            switch (overload)
            {
                case 1:
                    {
                        // Expected arguments, in order: searcher surrogate, query, number of top
                        // documents to collect, and facets collector surrogate.
                        var searcher = arguments[0] as SurrogateIndexSearcher;
                        var query = arguments[1] as Query;
                        var nDocsToCollect = (int)arguments[2];
                        var collector = arguments[3] as SurrogateFacetsCollector;

                        // Reached when the fourth argument is null or of any type other than
                        // SurrogateFacetsCollector.
                        if(collector == null)
                            throw new NotImplementedException("Collectors other than FacetsCollector are not supported");

                        IndexSearcher luceneSearcher = searcher.WrappedInstance as IndexSearcher;
                        NCacheFacetsCollector nCollector = collector.WrappedInstance as NCacheFacetsCollector;
                        // Runs on the unwrapped Lucene searcher and collector, so facet counts
                        // accumulate in the collector this surrogate wraps.
                        result = FacetsCollector.Search(luceneSearcher, query, nDocsToCollect, nCollector);
                        break;
                    }
            }

            return result;
        }
    }
}
