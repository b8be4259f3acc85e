/*
 * Finds a point inside a flat region, bounded by an outer curve and optional inner curves, that
 * lies far from all boundaries, together with that distance: roughly the centre and radius of the
 * largest circle that fits. A coarse grid of square cells covers the region's box. The cells sit
 * in a sorted list ordered by the largest boundary distance any point inside them could reach. The
 * most promising cell is taken, compared with the best so far, and split into four while it could
 * still beat the best by more than the precision. Distances are measured in the XY plane and are
 * negative outside the region or inside a hole.
 */
using Rhino.Geometry;

namespace BraleTec;

using System;
using System.Collections.Generic;
using System.Linq;

public static class GreatestCircle
{
    /// <summary>
    /// Uses the face's first loop as the outer boundary and every other loop as an inner one, then
    /// runs the curve-based search.
    /// </summary>
    public static SearchCell FindMax(BrepFace face, double precision = 0.1)
    {
        var outerCurve = face.Loops[0].To3dCurve();
        var innerCurves = new List<Curve>();
        for (int i = 1; i < face.Loops.Count; i++)
        {
            var innerCurve = face.Loops[i].To3dCurve();
            innerCurves.Add(innerCurve);
        }

        return FindMax(outerCurve, innerCurves, precision);
    }

    /// <summary>
    /// Returns the best cell, whose Point is the centre and whose CentroidDistance is the radius.
    /// It returns null when the box's shorter side is under precision or area properties cannot be
    /// computed. Once more than 1000 cells are queued, the search stops and returns the best found
    /// so far.
    /// </summary>
    public static SearchCell FindMax(Curve curve, IEnumerable<Curve> innerBoundaries, double precision = 0.1)
    {
        var bbox = curve.GetBoundingBox(true);
        var min = bbox.Min;
        var max = bbox.Max;
        // The shorter bounding-box side, so the first grid cells never exceed the narrower extent;
        // a 10 by 4 box gives a side of 4 and a half-size of 2.
        var shortest_axis = Math.Min(max.X - min.X, max.Y - min.Y);
        var search_cell_size = shortest_axis / 2;


        if (shortest_axis < precision)
        {
            return null;
        }

        // The area centroid is only the starting best; it is never queued, so it is compared
        // against but never split.
        var areaMassProperties = AreaMassProperties.Compute(curve);
        if (areaMassProperties is null)
        {
            return null;
        }

        // This is obviously not always true, but it's probably good enough.
        var greatestCircle = new SearchCell(
            point: areaMassProperties.Centroid,
            searchSize: 0,
            outerCurve: curve,
            innerCurves: innerBoundaries);

        // The SortedList works as a priority queue: CompareTo never returns 0, so cells with equal
        // bounds can both be added without a duplicate-key error, and index 0 always holds the
        // cell with the highest MaxPotentialDistance.
        var unsearchedCells = new SortedList<SearchCell, SearchCell>();

        var x_start = min.X;
        // The grid covers the box with square cells of side shortest_axis whose centres sit half a
        // side in; a 10 by 4 box yields three columns at x offsets 2, 6 and 10 in a single row.
        while (x_start < max.X)
        {
            var y_start = min.Y;
            while (y_start < max.Y)
            {
                var g = new SearchCell(
                    point: new Point3d(x_start + search_cell_size, y_start + search_cell_size, 0),
                    searchSize: search_cell_size,
                    outerCurve: curve,
                    innerCurves: innerBoundaries);
                unsearchedCells.Add(g, g);
                y_start += shortest_axis;
            }

            x_start += shortest_axis;
        }

        while (unsearchedCells.Any())
        {
            var currentCell = unsearchedCells.Keys[0];
            unsearchedCells.RemoveAt(0);

            if (currentCell.CentroidDistance > greatestCircle.CentroidDistance)
            {
                greatestCircle = currentCell;
            }

            // A cell whose upper bound beats the best by no more than precision is not split; with
            // precision 0.1, a bound of 3.05 against a best of 3.0 is dropped.
            if (currentCell.MaxPotentialDistance - greatestCircle.CentroidDistance <= precision)
            {
                continue;
            }

            var subCells = currentCell.Split();
            foreach (var subCell in subCells)
            {
                unsearchedCells.Add(subCell, subCell);
            }

            if (unsearchedCells.Count > 1000)
            {
                // too big! just go with it
                break;
            }
        }

        return greatestCircle;
    }

    /// <summary>
    /// Returns the XY distance from the point to the nearest outer or inner curve. The sign is
    /// positive only when the point is inside the outer curve and inside no inner curve; a point
    /// lying exactly on a curve counts as negative.
    /// </summary>
    private static double PointToPolygonDistanceSigned(Point3d point, Curve curve,
        IEnumerable<Curve> innerBoundaries)
    {
        var contains = curve.Contains(point, Plane.WorldXY, _Globals.tol);
        var parameter = 0.0;
        double minDistance = double.MaxValue;

        if (curve.ClosestPoint(point, out parameter))
        {
            var closestPoint = curve.PointAt(parameter);
            var pt = new Point2d(point.X, point.Y);
            var cp = new Point2d(closestPoint.X, closestPoint.Y);
            // Using Point2d ignores any Z difference between the point and the curves.
            minDistance = Math.Min(pt.DistanceTo(cp), minDistance);
        }

        foreach (var innerBoundary in innerBoundaries)
        {
            if (innerBoundary.ClosestPoint(point, out parameter))
            {
                var closestPoint = innerBoundary.PointAt(parameter);

                var pt = new Point2d(point.X, point.Y);
                var cp = new Point2d(closestPoint.X, closestPoint.Y);
                minDistance = Math.Min(pt.DistanceTo(cp), minDistance);
                
                // A point inside a hole counts as outside the region.
                if (innerBoundary.Contains(point, Plane.WorldXY, _Globals.tol) == PointContainment.Inside)
                {
                    contains = PointContainment.Outside;
                }
            }
        }

        return minDistance * (contains == PointContainment.Inside ? 1 : -1);
    }

    /// <summary>
    /// A square search cell centred at Point with half-side SearchSize. It holds the signed
    /// boundary distance at its centre and an upper bound on that distance for any point in the
    /// square.
    /// </summary>
    public class SearchCell : IComparable<SearchCell>
    {
        private static readonly double Sqrt2 = Math.Sqrt(2.0);
        private readonly Curve _outerCurve;
        private readonly IEnumerable<Curve> _innerCurves;

        /// <summary>
        /// Takes both distances as given and computes nothing from curves.
        /// </summary>
        public SearchCell(Point3d point, double searchSize, 
            double centroidDistance, double maxPotentialDistance)
        {
            this.Point = point;
            this.SearchSize = searchSize;
            this.CentroidDistance = centroidDistance;
            this.MaxPotentialDistance = maxPotentialDistance;
        }

        public SearchCell(Point3d point, double searchSize, 
            Curve outerCurve, IEnumerable<Curve> innerCurves)
        {
            this._outerCurve = outerCurve;
            this._innerCurves = innerCurves;
            this.Point = point;
            this.SearchSize = searchSize;
            this.CentroidDistance = GreatestCircle.PointToPolygonDistanceSigned(point, outerCurve, innerCurves);
            // No point in the square is farther than half its diagonal, SearchSize·√2, from the
            // centre, so its boundary distance can exceed the centre's by at most that amount; a
            // half-side of 2 adds about 2.83.
            this.MaxPotentialDistance = CentroidDistance + searchSize * Sqrt2;
        }

        public Point3d Point { get; }

        public double SearchSize { get; }


        public double CentroidDistance { get; }

        public double MaxPotentialDistance { get; }

        /// <summary>
        /// Returns four quarter cells, each with half the half-side and centred on its quarter; a
        /// cell at (6,2) with half-side 2 gives cells of half-side 1 at (5,1), (7,1), (7,3) and
        /// (5,3). Each new cell computes its own distance against the same curves.
        /// </summary>
        public SearchCell[] Split()
        {
            var splitSearchSize = SearchSize / 2.0;

            SearchCell CreateSplitCell(double x, double y)
            {
                return new SearchCell(
                    new Point3d(x, y, 0),
                    splitSearchSize,
                    this._outerCurve,
                    this._innerCurves);
            }

            return new[]
            {
                CreateSplitCell(Point.X - splitSearchSize, Point.Y - splitSearchSize),
                CreateSplitCell(Point.X + splitSearchSize, Point.Y - splitSearchSize),
                CreateSplitCell(Point.X + splitSearchSize, Point.Y + splitSearchSize),
                CreateSplitCell(Point.X - splitSearchSize, Point.Y + splitSearchSize)
            };
        }

        /// <summary>
        /// Orders by descending MaxPotentialDistance and never reports two cells as equal.
        /// </summary>
        public int CompareTo(SearchCell other)
        {
            return this.MaxPotentialDistance > other.MaxPotentialDistance ? -1 : 1;
        }
    }
}
