/*
 * Exposes a Lucene.Net Facets result to remote callers as a renewable server-side surrogate
 * object. A concrete subclass supplies ConstructFacet, and PopulateFacets calls it once per
 * bucket-keyed FacetsCollector held by the NCacheFacetsCollector passed in at construction.
 * InvokeMethod maps named remote calls onto the wrapped _multiFacets instance or onto
 * GetRenderedIPList, which reads the cluster address map that must first be assigned through
 * ClusterIPMap. Dispose tears down any opened child surrogates before disposing the base object.
 */
using Alachisoft.NCache.Common.Extensibility.Server;
using Lucene.Net.Support;
using System;
using System.Collections;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Net;
using System.Collections.Generic;
using System.Linq;
namespace Lucene.Net.Facet
{
    public abstract class SurrogateFacets : ServerSurrogateObject , IDisposable 
        {
        /// <summary>
        /// Target of every Facets query in InvokeMethod, and the object exposed through both
        /// WrappedInstance and the Facets property.
        /// </summary>
        internal Facets _multiFacets;
        internal NCacheFacetsCollector _fc;
        /// <summary>
        /// Values are read as Address objects; this stays null until ClusterIPMap is set, so
        /// GetRenderedIPList needs it assigned first.
        /// </summary>
        private Hashtable _clusterIPMap = null;

        public Hashtable ClusterIPMap
        {
            set
            {
                this._clusterIPMap = value;
            }
        }

        public SurrogateFacets(string objectUid, NCacheFacetsCollector fc)
             :base(objectUid)
        {
            _fc = fc;
        }

        public Facets Facets
        {
            get { return _multiFacets; }
        }

        public override bool IsRenewable
        {
            get { return true; }
        }

        /// <summary>
        /// Builds the Facets for one bucket. PopulateFacets passes each dictionary key as bucketId
        /// with its collector, and an ArgumentException thrown here is tolerated as long as another
        /// bucket succeeds.
        /// </summary>
        protected abstract Facets ConstructFacet(int bucketId, FacetsCollector fc);

        /// <summary>Constructs Facets objects against each FacetsCollector to handle queries and return results.</summary>
        /// <returns>list of facets constructed</returns>
        public ICollection<Facets> PopulateFacets()
        {
            // Stays true until any bucket builds successfully, so the stored exception is rethrown
            // only when every bucket failed. Example: with buckets 1, 2 and 3, where 1 and 3 throw
            // ArgumentException and 2 succeeds, one Facets is returned and nothing is thrown; if
            // all three throw, the exception from bucket 3 is rethrown.
            bool hitFirstException = true;
            Exception hitException = null;
            var facets = new List<Facets>();
            foreach (var item in _fc.FacetsCollectors)
            {
                try
                {
                    // Only ArgumentException is caught; any other exception type escapes the loop
                    // at once.
                    facets.Add(ConstructFacet(item.Key, item.Value));
                    hitFirstException = false;
                }
                catch (ArgumentException ex)
                {
                    hitException = ex;
                }
            }
            // With no collectors at all, hitException stays null and an empty array is returned.
            if (hitFirstException && hitException != null)
                throw hitException;
            return facets.ToArray();
        }

        // NC Methods

        /// <summary>
        /// Returns the list of nodes IP:Port in correct format.
        /// </summary>
        public List<Address> GetRenderedIPList()
        {
            List<Address> renderedList = new List<Address>();
            foreach (var address in _clusterIPMap.Values)
            {
                var nCAddress = address as Address;
                // Entries whose IpAddress is null are left out of the list.
                if (nCAddress.IpAddress != null)
                {
                    renderedList.Add(nCAddress);
                }
            }
            // Sorts with Address's own comparison, so callers get an order that does not depend on
            // Hashtable enumeration.
            renderedList.Sort();
            return renderedList;
        }


        // Overrides
        #region Abstract Implementation
        public override object WrappedInstance
        {
            get 
            {
                return _multiFacets;
            }
        }

        public override SurrogateResponse InvokeMethod(string method, int overload, object[] arguments, ModuleOperationContext moduleOperation)
        {
            SurrogateResponse response = new SurrogateResponse();

            Operation operation = new Operation();
            operation.Method = method;
            operation.Arguments = arguments;
            operation.Overload = overload;
            // Method names not listed here fall through and return a response with its default
            // field values.
            switch (method)
            {
                case "FacetsDispose":
                {
                        Dispose();
                        // Dispose has already run locally; the response is flagged for both
                        // replication and disposal.
                        response.ReplicateOperation = true;
                        response.Dispose = true;
                        break;
                    }
                case "GetTopChildren":
                {
                        // Arguments arrive positionally: result count, dimension name, then path
                        // components.
                        var label = (int)arguments[0];
                        var dim = (string)arguments[1];
                        var path = (string[])arguments[2];
                        response.Response = _multiFacets.GetTopChildren(label, dim, path);
                        break;
                    }
                case "GetAllDims":
                    {
                        int topNDims = (int)arguments[0];
                        var dims = _multiFacets.GetAllDims(topNDims);
                        // GetAllDims yields a list, which is copied to an array for the response.
                        response.Response = dims.ToArray();
                        break;
                    }
                case "GetSpecificValue":
                    {
                        var dim = (string)arguments[0];
                        var path = (string[])arguments[1];
                        response.Response = _multiFacets.GetSpecificValue(dim, path);
                        break;
                    }

                //NC Methods
                case "GetConfiguredNodesList":
                    {
                        // Only this case sets Success explicitly; the others leave its default.
                        response.Success = true;
                        response.Response = GetRenderedIPList();
                        break;
                    }
            }
            return response;
        }

        public override SurrogateResponse InvokePropertyGetter(string property)
        {
            throw new NotImplementedException();
        }

        public override SurrogateResponse InvokePropertySetter(string property, object value)
        {
            throw new NotImplementedException();
        }

        public override void Dispose()
        {
            // _instancesOpened is inherited and may be null. Each opened child is disposed before
            // the dictionary is cleared, and the base surrogate is disposed last.
            if (_instancesOpened != null)
            {
                foreach (var instance in _instancesOpened)
                {
                    ((ServerSurrogateObject)instance.Value)?.Dispose();
                }
                _instancesOpened.Clear();
            }
            base.Dispose();
        }
         
        #endregion
    }
}
