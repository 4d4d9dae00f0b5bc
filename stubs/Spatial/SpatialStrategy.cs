// Stand-in for the spatial library that the spatial part names: a strategy that turns a shape into
// index fields, and one strategy for points.
using Lucene.Net.Documents;
using Spatial4n.Core.Shapes;

namespace Lucene.Net.Spatial
{
    public abstract class SpatialStrategy
    {
        protected SpatialStrategy(string fieldName)
        {
            FieldName = fieldName;
        }

        /// <summary>The name that the strategy's fields are named after.</summary>
        public string FieldName { get; }

        public abstract Field[] CreateIndexableFields(IShape shape);
    }

    /// <summary>
    /// Indexes a point as two stored numeric fields, "&lt;field name&gt;_x" and "&lt;field name&gt;_y".
    /// </summary>
    public class PointStrategy : SpatialStrategy
    {
        public PointStrategy(string fieldName) : base(fieldName)
        {
        }

        public override Field[] CreateIndexableFields(IShape shape)
        {
            var point = (Point)shape;
            return new Field[]
            {
                new DoubleField(FieldName + "_x", point.X, Field.Store.YES),
                new DoubleField(FieldName + "_y", point.Y, Field.Store.YES)
            };
        }
    }
}
