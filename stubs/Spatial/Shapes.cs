// Stand-in for the shape library that the spatial part names: a shape, and a point with its two
// coordinates.
using System;

namespace Spatial4n.Core.Shapes
{
    public interface IShape
    {
    }

    [Serializable]
    public class Point : IShape
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }
}
