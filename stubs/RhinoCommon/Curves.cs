// Stand-in of RhinoCommon (Rhino's API), which no registry serves: curves, points and text.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        public abstract bool Transform(Transform xform);

        /// <summary>The points whose box is the geometry's box.</summary>
        internal abstract IEnumerable<Point3d> BoxPoints();

        public BoundingBox GetBoundingBox(bool accurate)
        {
            // accurate is ignored. The box always comes from the geometry's own points, or an
            // arc's one-degree polyline, taken in world coordinates.
            return GetBoundingBox(Plane.WorldXY);
        }

        /// <summary>The box in the plane's coordinates.</summary>
        public BoundingBox GetBoundingBox(Plane plane)
        {
            return new BoundingBox(BoxPoints().Select(plane.ToLocal));
        }

        /// <summary>Transform replaces a geometry's points rather than changing them, so a shallow copy is enough.</summary>
        public virtual GeometryBase Duplicate()
        {
            return (GeometryBase)MemberwiseClone();
        }
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; set; }

        public override bool Transform(Transform xform)
        {
            Location = xform * Location;
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints()
        {
            return new[] { Location };
        }
    }

    public enum PointContainment
    {
        Unset,
        Inside,
        Outside,
        Coincident
    }

    /// <summary>A curve's parameter runs from 0 to End.</summary>
    public abstract class Curve : GeometryBase
    {
        internal abstract double End { get; }

        /// <summary>The curve's own points, or for an arc a polyline through it at one-degree steps.</summary>
        internal abstract Point3d[] Polyline();

        public abstract Point3d PointAt(double t);

        public Point3d PointAtStart => PointAt(0);
        public Point3d PointAtEnd => PointAt(End);
        public bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) < 1e-8;

        public virtual Curve[] DuplicateSegments()
        {
            return new[] { (Curve)Duplicate() };
        }

        /// <summary>
        /// Only LineCurve overrides this to true, so a straight PolylineCurve reports false here,
        /// while RhinoCommon decides from the curve's shape.
        /// </summary>
        public virtual bool IsLinear()
        {
            return false;
        }

        /// <summary>
        /// This is decided by type alone, so only an ArcCurve counts, whereas RhinoCommon also
        /// accepts other curves shaped as arcs. IsCircle, TryGetArc and TryGetCircle inherit this
        /// rule.
        /// </summary>
        public bool IsArc()
        {
            return this is ArcCurve;
        }

        public bool IsCircle()
        {
            return IsArc() && IsClosed;
        }

        public bool TryGetArc(out Arc arc)
        {
            arc = IsArc() ? ((ArcCurve)this).Arc : default;
            return IsArc();
        }

        public bool TryGetCircle(out Circle circle)
        {
            circle = IsCircle() ? new Circle(((ArcCurve)this).Arc.Plane, ((ArcCurve)this).Arc.Radius) : default;
            return IsCircle();
        }

        internal override IEnumerable<Point3d> BoxPoints()
        {
            return Polyline();
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            var points = Polyline();
            var best = double.MaxValue;
            t = 0;
            for (int i = 0; i + 1 < points.Length; i++)
            {
                var f = Nearest(points[i], points[i + 1], testPoint);
                var distance = (points[i] + (points[i + 1] - points[i]) * f).DistanceTo(testPoint);
                if (distance < best)
                {
                    best = distance;
                    t = (i + f) * End / (points.Length - 1);
                }
            }
            return true;
        }

        /// <summary>Decided in the plane's coordinates; Coincident within tolerance of the curve.</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed)
            {
                return PointContainment.Unset;
            }
            var p = Flat(plane.ToLocal(testPoint));
            var points = Polyline().Select(q => Flat(plane.ToLocal(q))).ToArray();
            var inside = false;
            for (int i = 0; i + 1 < points.Length; i++)
            {
                Point3d a = points[i], b = points[i + 1];
                if ((a + (b - a) * Nearest(a, b, p)).DistanceTo(p) <= tolerance)
                {
                    return PointContainment.Coincident;
                }
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                {
                    inside = !inside;
                }
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        static Point3d Flat(Point3d p)
        {
            return new Point3d(p.X, p.Y, 0);
        }

        /// <summary>The fraction along a-b of the point nearest p.</summary>
        static double Nearest(Point3d a, Point3d b, Point3d p)
        {
            var d = b - a;
            return d * d == 0 ? 0 : Math.Max(0, Math.Min(1, (p - a) * d / (d * d)));
        }

        /// <summary>The plane of a closed polyline, its normal by the right-hand rule; null unless planar.</summary>
        internal static Plane? LoopPlane(Point3d[] points, double tolerance)
        {
            var n = new Vector3d();
            for (int i = 0; i + 1 < points.Length; i++)
            {
                Point3d a = points[i], b = points[i + 1];
                n = n + new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            if (n.Length < 1e-12)
            {
                return null;
            }
            var plane = new Plane(points[0], n);
            return points.All(p => Math.Abs(plane.ToLocal(p).Z) <= tolerance) ? plane : null;
        }
    }

    /// <summary>Parameter i + f lies the fraction f along segment i.</summary>
    public class PolylineCurve : Curve
    {
        Point3d[] points;

        public PolylineCurve(IEnumerable<Point3d> points)
        {
            this.points = points.ToArray();
        }

        internal override double End => points.Length - 1;

        internal override Point3d[] Polyline()
        {
            return points;
        }

        public override Point3d PointAt(double t)
        {
            var i = Math.Max(0, Math.Min(points.Length - 2, (int)Math.Floor(t)));
            return points[i] + (points[i + 1] - points[i]) * (t - i);
        }

        public override Curve[] DuplicateSegments()
        {
            return Enumerable.Range(0, points.Length - 1).Select(i => (Curve)new LineCurve(points[i], points[i + 1])).ToArray();
        }

        public override bool Transform(Transform xform)
        {
            points = points.Select(p => xform * p).ToArray();
            return true;
        }
    }

    public class LineCurve : PolylineCurve
    {
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }

        public override bool IsLinear()
        {
            return true;
        }

        public override Curve[] DuplicateSegments()
        {
            return new[] { (Curve)Duplicate() };
        }
    }

    /// <summary>An arc or, at a full turn, a circle; its parameter is the angle in radians.</summary>
    public class ArcCurve : Curve
    {
        public ArcCurve(Arc arc)
        {
            Arc = arc;
        }

        public ArcCurve(Circle circle) : this(new Arc(circle.Plane, circle.Radius, 2 * Math.PI)) { }

        public Arc Arc { get; private set; }
        internal override double End => Arc.AngleRadians;

        public override Point3d PointAt(double t)
        {
            return Arc.PointAt(t);
        }

        internal override Point3d[] Polyline()
        {
            var n = Math.Max(2, (int)Math.Ceiling(Arc.AngleDegrees));
            return Enumerable.Range(0, n + 1).Select(i => PointAt(End * i / n)).ToArray();
        }

        public override bool Transform(Transform xform)
        {
            Arc = new Arc(Arc.Plane.Transformed(xform), Arc.Radius, Arc.AngleRadians);
            return true;
        }
    }

    public class AreaMassProperties
    {
        public Point3d Centroid { get; private set; }

        /// <summary>Null unless the curve is closed and planar.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            var points = closedPlanarCurve.Polyline();
            var plane = Curve.LoopPlane(points, 1e-6);
            if (!closedPlanarCurve.IsClosed || plane == null)
            {
                return null;
            }
            double area = 0, cx = 0, cy = 0;
            for (int i = 0; i + 1 < points.Length; i++)
            {
                Point3d a = plane.Value.ToLocal(points[i]), b = plane.Value.ToLocal(points[i + 1]);
                var cross = a.X * b.Y - b.X * a.Y;
                area += cross;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }
            return new AreaMassProperties { Centroid = plane.Value.PointAt(cx / (3 * area), cy / (3 * area)) };
        }
    }

    public class BezierCurve
    {
        readonly Point3d[] controlVertices;

        BezierCurve(params Point3d[] controlVertices)
        {
            this.controlVertices = controlVertices;
        }

        public int ControlVertexCount => controlVertices.Length;

        public Point2d GetControlVertex2d(int index)
        {
            return new Point2d(controlVertices[index].X, controlVertices[index].Y);
        }

        /// <summary>One straight cubic piece for each piece of the curve's polyline.</summary>
        public static BezierCurve[] CreateCubicBeziers(Curve sourceCurve, double distanceTolerance, double kinkTolerance)
        {
            // Both tolerances are ignored, and each polyline piece becomes a straight cubic with
            // control points at its thirds. An arc therefore comes back as one-degree chords
            // rather than curved spans as in RhinoCommon.
            var p = sourceCurve.Polyline();
            return Enumerable.Range(0, p.Length - 1).Select(i => new BezierCurve(p[i], p[i] + (p[i + 1] - p[i]) * (1.0 / 3),
                p[i] + (p[i + 1] - p[i]) * (2.0 / 3), p[i + 1])).ToArray();
        }
    }

    /// <summary>Explodes into seven-segment strokes: digits, '-', '.' and ','.</summary>
    public class TextEntity
    {
        // Strokes a to g of a cell one unit wide and two high, then a dot and a comma's tail.
        static readonly double[,] Strokes =
        {
            { 0, 2, 1, 2 }, { 1, 2, 1, 1 }, { 1, 1, 1, 0 }, { 0, 0, 1, 0 }, { 0, 1, 0, 0 }, { 0, 2, 0, 1 },
            { 0, 1, 1, 1 }, { .5, 0, .5, .2 }, { .5, 0, .3, -.3 }
        };
        const string Glyphs = "0123456789-.,";
        static readonly int[] GlyphStrokes = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F, 0x40, 0x80, 0x180 };

        public Font Font { get; set; }
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public TextVerticalAlignment TextVerticalAlignment { get; set; }
        public string PlainText { get; set; }
        public Plane Plane { get; set; }
        public double TextHeight { get; set; }

        public Curve[] Explode()
        {
            double unit = TextHeight / 2, advance = 1.6 * unit, width = PlainText.Length * advance - 0.6 * unit;
            var x0 = TextHorizontalAlignment == TextHorizontalAlignment.Center ? -width / 2
                : TextHorizontalAlignment == TextHorizontalAlignment.Right ? -width : 0;
            var y0 = TextVerticalAlignment == TextVerticalAlignment.Middle ? -TextHeight / 2
                : TextVerticalAlignment == TextVerticalAlignment.Top ? -TextHeight : 0;
            var curves = new List<Curve>();
            for (int c = 0; c < PlainText.Length; c++)
            {
                // The Font is never read. A character outside Glyphs gives -1 and draws no
                // strokes, yet still takes its advance, whereas RhinoCommon explodes the
                // characters as the font draws them.
                var glyph = Glyphs.IndexOf(PlainText[c]);
                var x = x0 + c * advance;
                for (int s = 0; s < Strokes.GetLength(0); s++)
                {
                    if (glyph >= 0 && (GlyphStrokes[glyph] >> s & 1) == 1)
                    {
                        curves.Add(new LineCurve(Plane.PointAt(x + Strokes[s, 0] * unit, y0 + Strokes[s, 1] * unit),
                            Plane.PointAt(x + Strokes[s, 2] * unit, y0 + Strokes[s, 3] * unit)));
                    }
                }
            }
            return curves.ToArray();
        }
    }
}
