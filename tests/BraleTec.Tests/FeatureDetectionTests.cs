/*
 * Runs FeatureDetection.DetectFeatures on two solids and checks its four output lists. The part
 * from Host.SamplePart must give one outline with a hole loop, one through hole, one pocket and
 * one depth. A plain block whose top sits at z = 0 must give only the outline. Footprints are
 * checked on X and Y alone, through AssertBox and the tolerant Near comparer.
 */
using System.Collections.Generic;
using BraleTec.Example;
using Rhino.Geometry;
using Xunit;

// The command line, the active document and _Globals are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraleTec.Tests
{
    public class FeatureDetectionTests
    {
        [Fact]
        public void BlockWithPocketGivesOutlineThroughHoleAndPocketAtItsFloor()
        {
            FeatureDetection.DetectFeatures(Host.SamplePart(), out List<Brep> boundaries, out List<Brep> pockets,
                out List<Brep> holes, out List<double> depths);

            var outline = Assert.Single(Assert.Single(boundaries).Faces);
            // One outer loop and one inner loop, matching the single hole found below.
            Assert.Equal(2, outline.Loops.Count);
            AssertBox(70, 25, 80, 35, Assert.Single(holes).GetBoundingBox(true));
            Assert.Equal(15, Assert.Single(depths), 6);
            AssertBox(15, 20, 45, 40, Assert.Single(pockets).GetBoundingBox(true));
        }

        [Fact]
        public void PlainBlockWithItsTopAtZeroGivesNoPocket()
        {
            // The box runs from z = -10 to 0, so its top is at zero and it has no recess; nothing
            // besides the outline should come back.
            var block = new Box(Plane.WorldXY, new Interval(0, 50), new Interval(0, 30), new Interval(-10, 0)).ToBrep();

            FeatureDetection.DetectFeatures(block, out List<Brep> boundaries, out List<Brep> pockets,
                out List<Brep> holes, out List<double> depths);

            Assert.Single(boundaries);
            Assert.Empty(holes);
            Assert.Empty(pockets);
            Assert.Empty(depths);
        }

        static void AssertBox(double x0, double y0, double x1, double y1, BoundingBox box)
        {
            // Z extents are left out, so only the plan footprint is compared, each coordinate to
            // within 1e-6.
            Assert.Equal(new[] { x0, y0, x1, y1 }, new[] { box.Min.X, box.Min.Y, box.Max.X, box.Max.Y }, new Near(1e-6));
        }
    }

    class Near : IEqualityComparer<double>
    {
        readonly double tolerance;

        public Near(double tolerance)
        {
            this.tolerance = tolerance;
        }

        public bool Equals(double a, double b)
        {
            return System.Math.Abs(a - b) <= tolerance;
        }

        /// <summary>
        /// Values that Equals treats as equal must hash alike, and a tolerance comparison can only
        /// keep that rule with a constant hash.
        /// </summary>
        public int GetHashCode(double value)
        {
            return 0;
        }
    }
}
