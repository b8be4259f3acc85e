// Plays Rhino's part for the BraleTec plug-in: a document with a sample part, the plug-in loaded,
// and each line of standard input run at the (stand-in) command line.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BraleTec.Example
{
    public static class Host
    {
        const double Tolerance = 0.01;

        /// <summary>Lists the document's objects at the end: layer, name, geometry type, colour, bounding box.</summary>
        public static void Main()
        {
            var doc = CreateDocument();
            new BraleTecPlugin();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                RhinoApp.RunScript(line, true);
            }
            foreach (var rhinoObject in doc.Objects)
            {
                var attributes = rhinoObject.Attributes;
                var box = rhinoObject.Geometry.GetBoundingBox(true);
                Console.WriteLine(string.Join(" ", doc.Layers[attributes.LayerIndex].Name, attributes.Name ?? "-",
                    rhinoObject.Geometry.GetType().Name,
                    attributes.ColorSource == ObjectColorSource.ColorFromObject ? attributes.ObjectColor.Name : "ByLayer",
                    Format(box.Min), Format(box.Max)));
            }
        }

        static string Format(Point3d p)
        {
            return FormattableString.Invariant($"{p.X:0.###},{p.Y:0.###},{p.Z:0.###}");
        }

        /// <summary>A document in millimetres holding "part", the circle "circle" and the line "line" on the Default layer.</summary>
        public static RhinoDoc CreateDocument()
        {
            var doc = RhinoDoc.Create(null);
            doc.ModelUnitSystem = UnitSystem.Millimeters;
            doc.Objects.Add(SamplePart(), new ObjectAttributes { Name = "part" });
            doc.Objects.Add(new ArcCurve(new Circle(new Point3d(85, 10, 20), 4)), new ObjectAttributes { Name = "circle" });
            doc.Objects.Add(new LineCurve(new Point3d(5, 5, 20), new Point3d(10, 55, 20)), new ObjectAttributes { Name = "line" });
            return doc;
        }

        /// <summary>
        /// A closed 100 x 60 x 20 block of planar faces, top face first, with a 30 x 20 pocket 5 deep
        /// (x 15..45, y 20..40) and a 10 x 10 through hole (x 70..80, y 25..35).
        /// </summary>
        public static Brep SamplePart()
        {
            var part = Brep.CreateBooleanDifference(new[] { Planar(Rect(0, 0, 100, 60, 20)) },
                new[] { Planar(Rect(15, 20, 45, 40, 20)), Planar(Rect(70, 25, 80, 35, 20)) }, Tolerance)[0];
            part.Append(Planar(Rect(15, 20, 45, 40, 15)));
            part.Append(Brep.CreateBooleanDifference(new[] { Planar(Rect(0, 0, 100, 60, 0).Reverse()) },
                new[] { Planar(Rect(70, 25, 80, 35, 0)) }, Tolerance)[0]);
            Walls(part, Rect(0, 0, 100, 60, 0), 20, false);
            Walls(part, Rect(15, 20, 45, 40, 15), 5, true);
            Walls(part, Rect(70, 25, 80, 35, 0), 20, true);
            return part;
        }

        /// <summary>The four walls standing on a rectangle, facing out of it or into it.</summary>
        static void Walls(Brep part, Point3d[] bottom, double height, bool inward)
        {
            var up = new Vector3d(0, 0, height);
            for (int i = 0; i < 4; i++)
            {
                Point3d a = bottom[i], b = bottom[(i + 1) % 4];
                var wall = new[] { a, b, b + up, a + up };
                part.Append(Planar(inward ? wall.Reverse() : wall));
            }
        }

        /// <summary>Corners counter-clockwise seen from above.</summary>
        public static Point3d[] Rect(double x0, double y0, double x1, double y1, double z)
        {
            return new[] { new Point3d(x0, y0, z), new Point3d(x1, y0, z), new Point3d(x1, y1, z), new Point3d(x0, y1, z) };
        }

        public static Brep Planar(IEnumerable<Point3d> corners)
        {
            return Brep.CreatePlanarBreps(new PolylineCurve(corners.Append(corners.First())), Tolerance)[0];
        }
    }
}
