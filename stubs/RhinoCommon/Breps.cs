// Stand-in of RhinoCommon (Rhino's API), which no registry serves: breps of planar faces. Region
// booleans work in the plane of the first face and hand on to Clipper2.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    /// <summary>A closed polyline in its face's plane; the first point is not repeated.</summary>
    public class BrepLoop
    {
        internal Point3d[] Points;

        internal BrepLoop(IEnumerable<Point3d> points)
        {
            Points = points.ToArray();
        }

        public Curve To3dCurve()
        {
            return new PolylineCurve(Points.Append(Points[0]));
        }
    }

    public abstract class Surface : GeometryBase { }

    /// <summary>A planar face: its plane's Z axis is the outward normal, Loops[0] the outer boundary.</summary>
    public class BrepFace : Surface
    {
        internal Plane Plane;

        internal BrepFace(Plane plane, IEnumerable<BrepLoop> loops)
        {
            Plane = plane;
            Loops = loops.ToList();
        }

        public Brep Brep { get; internal set; }
        public List<BrepLoop> Loops { get; }
        public BrepLoop OuterLoop => Loops[0];
        /// <summary>
        /// Always false here, because the plane's Z axis is kept as the outward normal. In
        /// RhinoCommon it is true whenever the face's normal runs against its surface's normal.
        /// </summary>
        public bool OrientationIsReversed => false;

        public Vector3d NormalAt(double u, double v)
        {
            return Plane.ZAxis;
        }

        /// <summary>The outer loop's range along the plane's X (0) or Y (1) axis.</summary>
        public Interval Domain(int direction)
        {
            var box = OuterLoop.To3dCurve().GetBoundingBox(Plane);
            return direction == 0 ? new Interval(box.Min.X, box.Max.X) : new Interval(box.Min.Y, box.Max.Y);
        }

        public Point3d PointAt(double u, double v)
        {
            return Plane.PointAt(u, v);
        }

        /// <summary>
        /// u and v are the point's plane coordinates with no clamping to the face, so they can fall
        /// outside Domain. RhinoCommon gives the parameters of the nearest point on the surface
        /// itself.
        /// </summary>
        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var local = Plane.ToLocal(testPoint);
            u = local.X;
            v = local.Y;
            return true;
        }

        public int HasNurbsForm()
        {
            return 1;
        }

        /// <summary>The degree-1 surface over the u/v rectangle of Domain.</summary>
        public NurbsSurface ToNurbsSurface()
        {
            Interval u = Domain(0), v = Domain(1);
            return new NurbsSurface(new[,]
            {
                { PointAt(u.T0, v.T0), PointAt(u.T0, v.T1) },
                { PointAt(u.T1, v.T0), PointAt(u.T1, v.T1) }
            });
        }

        /// <summary>
        /// duplicateMeshes is ignored, and the copy carries no meshes.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes)
        {
            return new Brep(new[] { this });
        }

        /// <summary>The pieces of the face inside the closed curves, then the rest, as faces of one brep.</summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance)
        {
            // tolerance is ignored, and each curve is closed up and used as an even-odd filled
            // region. RhinoCommon instead cuts the face along curves that cross it, whether they
            // are open or closed.
            var region = Brep.Paths(new[] { this }, Plane);
            var cut = new PathsD(curves.Select(c => Brep.Path(c.Polyline().Skip(1), Plane)));
            var pieces = Brep.Clip(ClipType.Intersection, FillRule.EvenOdd, Plane, region, cut)
                .Concat(Brep.Clip(ClipType.Difference, FillRule.EvenOdd, Plane, region, cut));
            return new Brep(pieces.SelectMany(b => b.Faces));
        }

        public override bool Transform(Transform xform)
        {
            Plane = Plane.Transformed(xform);
            foreach (var loop in Loops)
            {
                loop.Points = loop.Points.Select(p => xform * p).ToArray();
            }
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints()
        {
            return Loops.SelectMany(l => l.Points);
        }

        /// <summary>True when the point in the face's plane lies inside the outer loop and in no hole.</summary>
        internal bool Contains(Point3d point, double tolerance)
        {
            return Loops.Select(l => l.To3dCurve().Contains(point, Plane, tolerance))
                .Select((c, i) => i == 0 ? c != PointContainment.Outside : c != PointContainment.Inside).All(inLoop => inLoop);
        }

        internal BrepFace Copy()
        {
            return new BrepFace(Plane, Loops.Select(l => new BrepLoop(l.Points)));
        }
    }

    public class Brep : GeometryBase
    {
        public Brep() { }

        internal Brep(IEnumerable<BrepFace> faces)
        {
            foreach (var face in faces)
            {
                Add(face.Copy());
            }
        }

        public List<BrepFace> Faces { get; } = new List<BrepFace>();

        void Add(BrepFace face)
        {
            face.Brep = this;
            Faces.Add(face);
        }

        /// <summary>Adds copies of the other brep's faces.</summary>
        public void Append(Brep other)
        {
            foreach (var face in other.Faces)
            {
                Add(face.Copy());
            }
        }

        public override GeometryBase Duplicate()
        {
            return new Brep(Faces);
        }

        public override bool Transform(Transform xform)
        {
            Faces.ForEach(f => f.Transform(xform));
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints()
        {
            return Faces.SelectMany(f => f.BoxPoints());
        }

        /// <summary>The faces' areas, holes taken off.</summary>
        public double GetArea()
        {
            return Faces.Sum(f => f.Loops.Select((l, i) => Math.Abs(Clipper.Area(Path(l.Points, f.Plane))) * (i == 0 ? 1 : -1)).Sum());
        }

        /// <summary>Null unless the curve is closed and planar; the normal follows the curve by the right-hand rule.</summary>
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
        {
            var points = inputLoop.Polyline();
            var plane = Curve.LoopPlane(points, tolerance);
            if (!inputLoop.IsClosed || plane == null)
            {
                return null;
            }
            var brep = new Brep();
            brep.Add(new BrepFace(plane.Value, new[] { new BrepLoop(points.Take(points.Length - 1)) }));
            return new[] { brep };
        }

        /// <summary>
        /// The three booleans ignore tolerance and flatten every face onto the plane of the first
        /// input's first face, so faces on other planes lose their height. RhinoCommon works on the
        /// breps in 3D.
        /// </summary>
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            return Region(ClipType.Union, breps, new Brep[0]);
        }

        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstBrep, IEnumerable<Brep> secondBrep, double tolerance)
        {
            return Region(ClipType.Difference, firstBrep, secondBrep);
        }

        public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            return Region(ClipType.Intersection, new[] { firstBrep }, new[] { secondBrep });
        }

        /// <summary>Breps that share an edge form one new brep; a brep that shares none comes back alone.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var breps = brepsToJoin.ToList();
            var group = Enumerable.Range(0, breps.Count).ToArray();
            for (int i = 0; i < breps.Count; i++)
            {
                for (int j = i + 1; j < breps.Count; j++)
                {
                    if (group[j] != group[i] && Edges(breps[i]).Any(e => Edges(breps[j]).Any(g =>
                        (e.Item1.DistanceTo(g.Item1) <= tolerance && e.Item2.DistanceTo(g.Item2) <= tolerance) ||
                        (e.Item1.DistanceTo(g.Item2) <= tolerance && e.Item2.DistanceTo(g.Item1) <= tolerance))))
                    {
                        var old = group[j];
                        for (int k = 0; k < group.Length; k++)
                        {
                            group[k] = group[k] == old ? group[i] : group[k];
                        }
                    }
                }
            }
            return Enumerable.Range(0, breps.Count).GroupBy(i => group[i])
                .Select(g => new Brep(g.SelectMany(i => breps[i].Faces))).ToArray();
        }

        static IEnumerable<(Point3d, Point3d)> Edges(Brep brep)
        {
            return brep.Faces.SelectMany(f => f.Loops).SelectMany(l => l.Points.Select((p, i) => (p, l.Points[(i + 1) % l.Points.Length])));
        }

        /// <summary>Faces on one plane that touch or overlap become one face; true when anything merged.</summary>
        public bool MergeCoplanarFaces(double tolerance)
        {
            var merged = false;
            for (int i = 0; i < Faces.Count; i++)
            {
                var plane = Faces[i].Plane;
                var group = Faces.Where(f => f.Plane.ZAxis * plane.ZAxis > 1 - 1e-9
                    && Math.Abs(plane.ToLocal(f.Plane.Origin).Z) <= tolerance).ToList();
                if (group.Count < 2)
                {
                    continue;
                }
                var union = Clip(ClipType.Union, FillRule.NonZero, plane, Paths(group, plane), new PathsD());
                if (union.Length < group.Count)
                {
                    group.ForEach(f => Faces.Remove(f));
                    foreach (var piece in union)
                    {
                        Add(piece.Faces[0]);
                    }
                    merged = true;
                    i = -1;
                }
            }
            return merged;
        }

        static Brep[] Region(ClipType clipType, IEnumerable<Brep> first, IEnumerable<Brep> second)
        {
            var faces = first.SelectMany(b => b.Faces).ToList();
            if (faces.Count == 0)
            {
                return new Brep[0];
            }
            var plane = faces[0].Plane;
            return Clip(clipType, FillRule.NonZero, plane, Paths(faces, plane), Paths(second.SelectMany(b => b.Faces), plane));
        }

        internal static PathD Path(IEnumerable<Point3d> points, Plane plane)
        {
            return new PathD(points.Select(plane.ToLocal).Select(p => new PointD(p.X, p.Y)));
        }

        /// <summary>The faces' loops in the plane's coordinates, outer loops counter-clockwise and holes clockwise.</summary>
        internal static PathsD Paths(IEnumerable<BrepFace> faces, Plane plane)
        {
            var paths = new PathsD();
            foreach (var face in faces)
            {
                for (int i = 0; i < face.Loops.Count; i++)
                {
                    var path = Path(face.Loops[i].Points, plane);
                    paths.Add(Clipper.IsPositive(path) == (i == 0) ? path : Clipper.ReversePath(path));
                }
            }
            return paths;
        }

        /// <summary>One brep for each outer region of the result, on the plane and with its normal.</summary>
        internal static Brep[] Clip(ClipType clipType, FillRule fillRule, Plane plane, PathsD subject, PathsD clip)
        {
            var clipper = new ClipperD(6);
            clipper.AddSubject(subject);
            clipper.AddClip(clip);
            var tree = new PolyTreeD();
            clipper.Execute(clipType, fillRule, tree);
            var result = new List<Brep>();
            Collect(tree, plane, result);
            return result.ToArray();
        }

        static void Collect(PolyPathD node, Plane plane, List<Brep> result)
        {
            foreach (PolyPathD outer in node)
            {
                var face = new BrepFace(plane, new[] { Loop(outer.Polygon, plane, true) });
                var brep = new Brep();
                brep.Add(face);
                result.Add(brep);
                foreach (PolyPathD hole in outer)
                {
                    face.Loops.Add(Loop(hole.Polygon, plane, false));
                    Collect(hole, plane, result);
                }
            }
        }

        static BrepLoop Loop(PathD path, Plane plane, bool outer)
        {
            return new BrepLoop((Clipper.IsPositive(path) == outer ? path : Clipper.ReversePath(path)).Select(p => plane.PointAt(p.x, p.y)));
        }
    }

    public class NurbsSurface
    {
        internal NurbsSurface(Point3d[,] points)
        {
            Points = new NurbsSurfacePointList(points);
        }

        public NurbsSurfacePointList Points { get; }
    }

    public class NurbsSurfacePointList
    {
        readonly Point3d[,] points;

        internal NurbsSurfacePointList(Point3d[,] points)
        {
            this.points = points;
        }

        public int CountU => points.GetLength(0);
        public int CountV => points.GetLength(1);

        public ControlPoint GetControlPoint(int u, int v)
        {
            return new ControlPoint { Location = points[u, v] };
        }
    }

    public struct ControlPoint
    {
        public Point3d Location { get; set; }
    }

    public struct Box
    {
        readonly Plane plane;
        readonly Interval[] sizes;

        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            plane = basePlane;
            sizes = new[] { xSize, ySize, zSize };
        }

        /// <summary>Six faces with outward normals.</summary>
        public Brep ToBrep()
        {
            Plane plane = this.plane;
            Interval[] sizes = this.sizes;
            // Corner c takes bit 0, 1 and 2 for the high end of x, y and z; each face's corners run
            // counter-clockwise seen from outside.
            var corners = Enumerable.Range(0, 8).Select(c => plane.PointAt(
                (c & 1) == 0 ? sizes[0].T0 : sizes[0].T1, (c & 2) == 0 ? sizes[1].T0 : sizes[1].T1,
                (c & 4) == 0 ? sizes[2].T0 : sizes[2].T1)).ToArray();
            var brep = new Brep();
            foreach (var face in new[] { "0231", "4576", "0154", "2673", "0462", "1375" })
            {
                var loop = face.Append(face[0]).Select(c => corners[c - '0']);
                brep.Append(Brep.CreatePlanarBreps(new PolylineCurve(loop), 0.0)[0]);
            }
            return brep;
        }
    }

    public class PlaneSurface
    {
        readonly Plane plane;
        readonly Interval x, y;

        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
        {
            this.plane = plane;
            x = xExtents;
            y = yExtents;
        }

        /// <summary>One rectangle on the plane.</summary>
        public Brep ToBrep()
        {
            var corners = new[] { plane.PointAt(x.T0, y.T0), plane.PointAt(x.T1, y.T0), plane.PointAt(x.T1, y.T1), plane.PointAt(x.T0, y.T1) };
            return new Brep(new[] { new BrepFace(plane, new[] { new BrepLoop(corners) }) });
        }
    }

    [Flags]
    public enum SilhouetteType
    {
        None = 0,
        Projecting = 1,
        TangentProjects = 2,
        Tangent = 4,
        Crease = 8,
        Boundary = 16
    }

    public class Silhouette
    {
        public Curve Curve { get; private set; }

        /// <summary>The outline seen from above: one silhouette for each loop of the faces' union projected onto world XY.</summary>
        public static Silhouette[] Compute(GeometryBase geometry, SilhouetteType silhouetteType, Point3d perspectiveCameraLocation,
            double tolerance, double angleToleranceRadians)
        {
            // The silhouette type, camera location and both tolerances are ignored, and the
            // outline is always taken straight down onto world XY. RhinoCommon looks from the
            // given camera location instead.
            var plane = Plane.WorldXY;
            var union = Brep.Clip(ClipType.Union, FillRule.NonZero, plane, Brep.Paths(((Brep)geometry).Faces, plane), new PathsD());
            return union.SelectMany(b => b.Faces[0].Loops).Select(l => new Silhouette { Curve = l.To3dCurve() }).ToArray();
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>Points where the curve's segments cross faces inside their loops; no overlaps.</summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            var points = new List<Point3d>();
            var polyline = curve.Polyline();
            for (int i = 0; i + 1 < polyline.Length; i++)
            {
                foreach (var face in brep.Faces)
                {
                    double d0 = face.Plane.ToLocal(polyline[i]).Z, d1 = face.Plane.ToLocal(polyline[i + 1]).Z;
                    if (d0 * d1 > 0 || d0 == d1)
                    {
                        continue;
                    }
                    var point = polyline[i] + (polyline[i + 1] - polyline[i]) * (d0 / (d0 - d1));
                    if (face.Contains(point, tolerance))
                    {
                        points.Add(point);
                    }
                }
            }
            // Overlap curves are always empty and the result is always true. A segment lying in a
            // face's plane is skipped at the d0 == d1 test, whereas RhinoCommon reports such a
            // piece as an overlap curve.
            overlapCurves = new Curve[0];
            intersectionPoints = points.ToArray();
            return true;
        }
    }
}
