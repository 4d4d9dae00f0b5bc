using Lucene.Net.Index;
using Spatial4n.Core.Shapes;
using System;
using System.Collections.Generic;

namespace Lucene.Net.Spatial
{
    /// <summary>
    /// Represents a document holding non-spatial fields together with spatial shapes.
    /// </summary>
    [Serializable]
    public class SpatialDocument
    {
        /// <summary>
        /// Shapes is an auto-property, so this field is never read or written.
        /// </summary>
        private IEnumerable<IShape> _shapes;

        /// <summary>
        /// Lucene document containing the non-spatial document fields
        /// </summary>
        public IEnumerable<IIndexableField> Document { get; set; }

        /// <summary>
        /// One or more spatial shapes belonging to this document
        /// </summary>
        public IEnumerable<IShape> Shapes { get; set; }
    }
}
