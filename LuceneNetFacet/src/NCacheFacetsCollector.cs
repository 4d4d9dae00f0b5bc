/*
 * Called by a search in this order: SetNextReader for each segment, SetScorer, then Collect for
 * each hit. Every hit goes to the base collector. On the first hit of a segment, the bucket
 * collector is found by walking up from the segment to a MultiReader and matching its child
 * against the permanent local bucket ids. Segments with no hits add no bucket entry, and Dispose
 * drops the per-bucket collectors.
 */
using Alachisoft.NCache.Extensibility.Module;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using System;
using System.Collections.Generic;

namespace Lucene.Net.Facet
{
    /// <summary>
    /// Collects the hits of a facets search, all of them as a FacetsCollector, and each bucket's
    /// hits in a FacetsCollector of that bucket.
    /// </summary>
    public class NCacheFacetsCollector : FacetsCollector, ICollector, IDisposable
    {
        private readonly CacheContext _cacheContext;
        /// <summary>
        /// The segment and the scorer are kept so that a bucket collector first chosen in the
        /// middle of a segment gets the same context and scorer.
        /// </summary>
        private AtomicReaderContext _context;
        private Scorer _scorer;
        private FacetsCollector _bucketCollector;

        public NCacheFacetsCollector(bool keepScores, CacheContext cacheContext) : base(keepScores)
        {
            _cacheContext = cacheContext;
        }

        /// <summary>
        /// Each bucket that had hits, with a collector that holds that bucket's hits.
        /// </summary>
        public IDictionary<int, FacetsCollector> FacetsCollectors { get; } = new Dictionary<int, FacetsCollector>();

        /// <summary>
        /// These methods hide the base ones with new. Because the class lists ICollector again,
        /// calls made through ICollector reach them, while calls made through a FacetsCollector
        /// reference reach only the base methods.
        /// </summary>
        public new void SetScorer(Scorer scorer)
        {
            base.SetScorer(scorer);
            _scorer = scorer;
            _bucketCollector?.SetScorer(scorer);
        }

        public new void SetNextReader(AtomicReaderContext context)
        {
            base.SetNextReader(context);
            _context = context;
            // Cleared so that the first Collect of the new segment looks up its bucket again.
            _bucketCollector = null;
        }

        public new void Collect(int doc)
        {
            base.Collect(doc);
            if (_bucketCollector == null)
            {
                // A segment outside any local bucket gets -1, and its hits are still collected
                // under the key -1.
                int bucketId = GetBucketId(_context);
                if (!FacetsCollectors.TryGetValue(bucketId, out _bucketCollector))
                {
                    _bucketCollector = new FacetsCollector(KeepScores);
                    FacetsCollectors.Add(bucketId, _bucketCollector);
                }
                // The reused collector also starts the new segment, so each bucket's collector
                // sees that bucket's segments in order.
                _bucketCollector.SetNextReader(_context);
                if (_scorer != null)
                    _bucketCollector.SetScorer(_scorer);
            }
            _bucketCollector.Collect(doc);
        }

        /// <summary>
        /// The local bucket whose reader holds the segment, or -1.
        /// </summary>
        private int GetBucketId(AtomicReaderContext segment)
        {
            IndexReaderContext child = segment;
            // child trails parent by one step, so at a MultiReader ancestor, child is its direct
            // sub-reader. For the chain segment → DirectoryReader → MultiReader, the
            // DirectoryReader is compared by reference with GetReader(bucketId).
            for (IndexReaderContext parent = segment.Parent; parent != null; child = parent, parent = parent.Parent)
            {
                if (parent.Reader is MultiReader multiReader)
                {
                    // The first matching bucket is returned, and only MultiReader ancestors are
                    // tried.
                    foreach (int bucketId in _cacheContext.CachingModule.DistributionMgr.PermanentLocalBucketIds)
                    {
                        if (multiReader.GetReader(bucketId) == child.Reader)
                            return bucketId;
                    }
                }
            }
            return -1;
        }

        public void Dispose()
        {
            // The base collector keeps its hits; only the per-bucket collectors are removed.
            FacetsCollectors.Clear();
        }
    }
}
