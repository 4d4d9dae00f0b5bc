using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.Module;
using Lucene.Net.Index;

namespace Lucene.Net.Search
{
    /// <summary>
    /// Server object of an IndexSearcher over the reader of a SurrogateIndexReader.
    /// </summary>
    public class SurrogateIndexSearcher : ServerSurrogateObject
    {
        private readonly IndexSearcher _indexSearcher;

        public SurrogateIndexSearcher(string objectUID, SurrogateIndexReader reader) : base(objectUID)
        {
            _indexSearcher = new IndexSearcher(reader.WrappedInstance as IndexReader);
            reader.AddDependentObjects(this);
        }

        public override object WrappedInstance => _indexSearcher;

        /// <summary>
        /// The searcher is used through the calls that take it, such as a facets search; it
        /// handles no method of its own.
        /// </summary>
        public override SurrogateResponse InvokeMethod(string method, int overload, object[] arguments, ModuleOperationContext moduleOperation)
        {
            return new SurrogateResponse();
        }
    }
}
