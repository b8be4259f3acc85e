// Stand-in of RhinoCommon (Rhino's API), which no registry serves: values, planes and transforms.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino
{
    public enum UnitSystem
    {
        None = 0,
        Millimeters = 2,
        Centimeters = 3,
        Meters = 4,
        Inches = 8,
        Feet = 9
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;

        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            return Meters(from) / Meters(to);
        }

        static double Meters(UnitSystem unit)
        {
            switch (unit)
            {
                case UnitSystem.Millimeters: return 0.001;
                case UnitSystem.Centimeters: return 0.01;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                default: return 1.0;
            }
        }
    }
}

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public void Transform(Transform xform)
        {
            this = xform * this;
        }

        public double DistanceTo(Point3d other)
        {
            return (this - other).Length;
        }

        public static Vector3d operator -(Point3d a, Point3d b)
        {
            return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Point3d operator +(Point3d a, Vector3d v)
        {
            return new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        }

        public static Point3d operator *(Point3d a, double factor)
        {
            return new Point3d(a.X * factor, a.Y * factor, a.Z * factor);
        }
    }

    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public double DistanceTo(Point2d other)
        {
            return Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
        }

        public static Point2d operator *(Point2d a, double factor)
        {
            return new Point2d(a.X * factor, a.Y * factor);
        }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Length => Math.Sqrt(this * this);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        internal Vector3d Unit => this * (1 / Length);

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>Dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static Vector3d operator *(Vector3d a, double factor)
        {
            return new Vector3d(a.X * factor, a.Y * factor, a.Z * factor);
        }

        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3d operator -(Vector3d a)
        {
            return a * -1;
        }
    }

    public struct Interval
    {
        public Interval(double t0, double t1)
        {
            T0 = t0;
            T1 = t1;
        }

        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Mid => (T0 + T1) / 2;
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min;
            Max = max;
        }

        internal BoundingBox(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            Min = new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z));
            Max = new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z));
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public Point3d Center => (Min + (Max - Min) * 0.5);

        public static BoundingBox Unset => new BoundingBox(
            new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue),
            new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue));

        public void Inflate(double amount)
        {
            Inflate(amount, amount, amount);
        }

        public void Inflate(double xAmount, double yAmount, double zAmount)
        {
            var delta = new Vector3d(xAmount, yAmount, zAmount);
            Min = Min + -delta;
            Max = Max + delta;
        }

        /// <summary>
        /// Both boxes' Min and Max are used exactly as they are, so a union with BoundingBox.Unset
        /// stretches out to the unset value. Rhino's union instead ignores an invalid box and
        /// returns the other one.
        /// </summary>
        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            return new BoundingBox(new[] { a.Min, a.Max, b.Min, b.Max });
        }
    }

    public enum PlaneFitResult
    {
        Success = 0,
        Inconclusive = 1,
        Failure = -1
    }

    public struct Plane
    {
        /// <summary>
        /// For normal +Z the X axis is world X; otherwise X is world Y cross normal (world X when
        /// the normal is along Y), and YAxis = ZAxis x XAxis.
        /// </summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            var z = normal.Unit;
            var x = Vector3d.CrossProduct(new Vector3d(0, 1, 0), z);
            x = x.Length < 1e-9 ? new Vector3d(1, 0, 0) : x.Unit;
            Origin = origin;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
            ZAxis = z;
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; private set; }
        public Vector3d YAxis { get; private set; }
        public Vector3d ZAxis { get; private set; }
        public Vector3d Normal => ZAxis;
        public static Plane WorldXY => new Plane(new Point3d(0, 0, 0), Vector3d.ZAxis);

        public void Flip()
        {
            var x = XAxis;
            XAxis = YAxis;
            YAxis = x;
            ZAxis = -ZAxis;
        }

        public Point3d PointAt(double u, double v, double w = 0)
        {
            return Origin + XAxis * u + YAxis * v + ZAxis * w;
        }

        /// <summary>The point's coordinates measured in this plane.</summary>
        internal Point3d ToLocal(Point3d point)
        {
            var d = point - Origin;
            return new Point3d(d * XAxis, d * YAxis, d * ZAxis);
        }

        internal Plane Transformed(Transform xform)
        {
            var plane = this;
            plane.Origin = xform * Origin;
            plane.XAxis = xform.Linear(XAxis).Unit;
            plane.YAxis = xform.Linear(YAxis).Unit;
            plane.ZAxis = xform.Linear(ZAxis).Unit;
            return plane;
        }

        /// <summary>
        /// Least-squares plane through the centroid: its normal is the eigenvector of the smallest
        /// eigenvalue of the points' covariance, turned to the positive side of its largest component.
        /// </summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            var list = points.ToList();
            plane = default;
            if (list.Count < 3)
            {
                return PlaneFitResult.Failure;
            }
            var c = new Point3d(list.Average(p => p.X), list.Average(p => p.Y), list.Average(p => p.Z));
            var m = new double[3, 3];
            foreach (var p in list)
            {
                var d = new[] { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        m[i, j] += d[i] * d[j];
            }
            // Smallest eigenvalue of the symmetric 3x3 matrix, by the trigonometric method.
            double q = (m[0, 0] + m[1, 1] + m[2, 2]) / 3;
            double p1 = m[0, 1] * m[0, 1] + m[0, 2] * m[0, 2] + m[1, 2] * m[1, 2];
            double p2 = Math.Pow(m[0, 0] - q, 2) + Math.Pow(m[1, 1] - q, 2) + Math.Pow(m[2, 2] - q, 2) + 2 * p1;
            double s = Math.Sqrt(p2 / 6);
            double smallest = q;
            if (s > 0)
            {
                var b = new double[3, 3];
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        b[i, j] = (m[i, j] - (i == j ? q : 0)) / s;
                double r = (b[0, 0] * (b[1, 1] * b[2, 2] - b[1, 2] * b[2, 1]) - b[0, 1] * (b[1, 0] * b[2, 2] - b[1, 2] * b[2, 0])
                    + b[0, 2] * (b[1, 0] * b[2, 1] - b[1, 1] * b[2, 0])) / 2;
                smallest = q + 2 * s * Math.Cos(Math.Acos(Math.Max(-1, Math.Min(1, r))) / 3 + 2 * Math.PI / 3);
            }
            // The eigenvector is the longest cross product of two rows of (m - smallest * I).
            var rows = Enumerable.Range(0, 3).Select(i => new Vector3d(
                m[i, 0] - (i == 0 ? smallest : 0), m[i, 1] - (i == 1 ? smallest : 0), m[i, 2] - (i == 2 ? smallest : 0))).ToArray();
            var normal = new[] { Vector3d.CrossProduct(rows[0], rows[1]), Vector3d.CrossProduct(rows[0], rows[2]),
                Vector3d.CrossProduct(rows[1], rows[2]) }.OrderByDescending(v => v.Length).First();
            if (normal.Length < 1e-12 * (1 + q * q))
            {
                return PlaneFitResult.Failure;
            }
            var largest = new[] { normal.X, normal.Y, normal.Z }.OrderByDescending(Math.Abs).First();
            plane = new Plane(c, largest < 0 ? -normal : normal);
            return PlaneFitResult.Success;
        }
    }

    /// <summary>An affine transform kept as the three rows of a 3x4 matrix.</summary>
    public struct Transform
    {
        /// <summary>
        /// default(Transform) leaves this array null, so applying such a transform throws, unlike
        /// Rhino, whose default transform is an all-zero matrix.
        /// </summary>
        readonly double[] m;

        Transform(params double[] rows)
        {
            m = rows;
        }

        public static Transform Translation(double dx, double dy, double dz)
        {
            return new Transform(1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz);
        }

        public static Transform Translation(Vector3d motion)
        {
            return Translation(motion.X, motion.Y, motion.Z);
        }

        /// <summary>Maps a point's coordinates measured in plane0 to its coordinates measured in plane1.</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            var rows = new double[12];
            var axes = new[] { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            for (int i = 0; i < 3; i++)
            {
                rows[4 * i] = axes[i] * plane0.XAxis;
                rows[4 * i + 1] = axes[i] * plane0.YAxis;
                rows[4 * i + 2] = axes[i] * plane0.ZAxis;
                rows[4 * i + 3] = axes[i] * (plane0.Origin - plane1.Origin);
            }
            return new Transform(rows);
        }

        /// <summary>Moves points along direction onto plane.</summary>
        public static Transform ProjectAlong(Plane plane, Vector3d direction)
        {
            var n = plane.ZAxis;
            var k = 1 / (direction * n);
            double[] d = { direction.X, direction.Y, direction.Z }, nn = { n.X, n.Y, n.Z };
            var offset = (plane.Origin - new Point3d(0, 0, 0)) * n;
            var rows = new double[12];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    rows[4 * i + j] = (i == j ? 1 : 0) - k * d[i] * nn[j];
                }
                rows[4 * i + 3] = k * d[i] * offset;
            }
            return new Transform(rows);
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            var v = t.Linear(p - new Point3d(0, 0, 0));
            return new Point3d(v.X + t.m[3], v.Y + t.m[7], v.Z + t.m[11]);
        }

        internal Vector3d Linear(Vector3d v)
        {
            return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[4] * v.X + m[5] * v.Y + m[6] * v.Z,
                m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }
    }

    public struct Circle
    {
        /// <summary>The circle lies in a plane parallel to world XY.</summary>
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }

        public Circle(Plane plane, double radius)
        {
            Plane = plane;
            Radius = radius;
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public bool IsValid => Radius > 0;
    }

    /// <summary>Runs counter-clockwise about the plane's normal from its X axis.</summary>
    public struct Arc
    {
        public Arc(Plane plane, double radius, double angleRadians)
        {
            Plane = plane;
            Radius = radius;
            AngleRadians = angleRadians;
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public double AngleRadians { get; set; }
        public double AngleDegrees => AngleRadians * 180 / Math.PI;
        public Point3d Center => Plane.Origin;
        public Point3d StartPoint => PointAt(0);
        public Point3d EndPoint => PointAt(AngleRadians);

        public Point3d PointAt(double t)
        {
            return Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        }
    }

    public enum ComponentIndexType
    {
        InvalidType = 0,
        BrepFace = 3
    }

    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index)
        {
            ComponentIndexType = type;
            Index = index;
        }

        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
    }
}
