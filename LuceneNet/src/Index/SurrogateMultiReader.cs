/*
 * Presents several surrogate index readers as one Lucene MultiReader. On creation it registers
 * itself as a dependent of each sub-reader. On disposal it removes that registration by its object
 * id and disposes any instances it opened before the base cleanup runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Lucene.Net.Store;
using Lucene.Net.Analysis;
using Lucene.Net.Index.Extensions;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Caching;
using Lucene.Net.Codecs;

namespace Lucene.Net.Index
{
    [Serializable]
    public class SurrogateMultiReader : SurrogateIndexReader
    {
        List<SurrogateIndexReader> _surrogateIndexReaders;

        /// <summary>
        /// The base is given no wrapped reader; _indexReader is set afterwards to a MultiReader
        /// over each sub-reader's wrapped instance, and closeSubReaders decides whether closing it
        /// closes them.
        /// </summary>
        public SurrogateMultiReader(string objectUID, List<SurrogateIndexReader> subReaders, bool closeSubReaders,   CacheContext cacheContext, IDataFormatService dataFormatService, Type type) : base(objectUID, null, null, cacheContext, dataFormatService, type)
        {
            _surrogateIndexReaders = subReaders;
            List<IndexReader> wrappedIndexReaders = new List<IndexReader>();
            foreach (SurrogateIndexReader itemReader in subReaders)
            {
                wrappedIndexReaders.Add(itemReader.WrappedInstance as IndexReader);
                itemReader.AddDependentObjects(this);
            }
           _indexReader = new MultiReader(wrappedIndexReaders.ToArray(), closeSubReaders);
        }


        public override void Dispose()
        {
            // Unregisters from every sub-reader first, so they no longer list this object as a
            // dependent.
            foreach(SurrogateIndexReader reader in _surrogateIndexReaders )
            {
                reader.RemoveDependantInstance(ObjectUID);
            }
            if (_instancesOpened != null)
            {
                foreach (var instance in _instancesOpened)
                {
                    instance.Value?.Dispose();
                }
                _instancesOpened.Clear();
            }
            base.Dispose();
        }
    }
}
