using Lucene.Net.Facet.Taxonomy;

namespace Lucene.Net.Facet
{
    /// <summary>
    /// Taxonomy facet counts over the hits of a facets search: per bucket through ConstructFacet,
    /// and over the hits of all buckets together.
    /// </summary>
    public class SurrogateFastTaxonomyFacetCounts : SurrogateFacets
    {
        private readonly TaxonomyReader _taxonomyReader;
        private readonly FacetsConfig _config;

        public SurrogateFastTaxonomyFacetCounts(string objectUid, NCacheFacetsCollector fc, TaxonomyReader taxonomyReader, FacetsConfig config)
            : base(objectUid, fc)
        {
            _taxonomyReader = taxonomyReader;
            _config = config;
            _multiFacets = new FastTaxonomyFacetCounts(taxonomyReader, config, fc);
        }

        protected override Facets ConstructFacet(int bucketId, FacetsCollector fc)
        {
            return new FastTaxonomyFacetCounts(_taxonomyReader, _config, fc);
        }
    }
}
