/*
 * Checks GreatestCircle.FindMax, which takes an outer curve, hole curves and a precision and
 * returns the largest circle inside, or null. Three cases are covered: a plain rectangle, a sliver
 * narrower than the precision, and a square hole in the middle.
 */
using System;
using Rhino.Geometry;
using Xunit;

namespace BraleTec.Tests
{
    public class GreatestCircleTests
    {
        static Curve Rectangle(double x0, double y0, double x1, double y1)
        {
            // Repeating the first point closes the polyline.
            return new PolylineCurve(new[]
            {
                new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0)
            });
        }

        [Fact]
        public void RectangleGivesItsHalfWidthOnTheMidline()
        {
            var circle = GreatestCircle.FindMax(Rectangle(0, 0, 20, 10), new Curve[0], 0.01);

            Assert.Equal(5, circle.CentroidDistance, 0.01);
            Assert.Equal(5, circle.Point.Y, 0.01);
            // A radius-5 circle fits at any point of the midline from x = 5 to x = 15, so any X in
            // that range is accepted.
            Assert.InRange(circle.Point.X, 5 - 0.01, 15 + 0.01);
        }

        [Fact]
        public void RegionNarrowerThanThePrecisionGivesNull()
        {
            Assert.Null(GreatestCircle.FindMax(Rectangle(0, 0, 10, 0.05), new Curve[0], 0.1));
        }

        [Fact]
        public void HoleKeepsTheCircleOutOfIt()
        {
            // The centre (r, r) lies √2(8 − r) from the hole corner (8, 8); setting that equal to
            // r gives r ≈ 4.686.
            var circle = GreatestCircle.FindMax(Rectangle(0, 0, 20, 20), new[] { Rectangle(8, 8, 12, 12) }, 0.01);

            // Into a corner, touching two edges and the hole's nearest corner.
            Assert.Equal(8 / (1 + 1 / Math.Sqrt(2)), circle.CentroidDistance, 0.05);
        }
    }
}
