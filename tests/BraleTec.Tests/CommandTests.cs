/*
 * Drives the plug-in's commands through the stub host. Each test instance builds the sample
 * document with Host.CreateDocument, constructs BraleTecPlugin (its constructor registers the
 * commands), runs a script through RhinoApp.RunScript and reads Command.LastCommandResult.
 * Standard input is empty, so any prompt the script leaves unanswered gets Cancel. Assertions look
 * at the written SVG parsed as XML, at document objects past the first three, or at captured
 * console output. Each instance writes to its own temporary SVG path, which Dispose deletes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using BraleTec.Example;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace BraleTec.Tests
{
    /// <summary>Each command as a user runs it: the sample document, the plug-in loaded, a script at the command line.</summary>
    public class CommandTests : IDisposable
    {
        /// <summary>
        /// RhinoDoc.ActiveDoc is static, so each test's new document replaces the previous test's
        /// as the one the commands run on.
        /// </summary>
        readonly RhinoDoc doc = Host.CreateDocument();
        /// <summary>
        /// Command.Registered is static and keyed by English name, so each new plugin instance
        /// replaces the previous test's command objects.
        /// </summary>
        readonly BraleTecPlugin plugin = new BraleTecPlugin();
        readonly string svgPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".svg");

        public CommandTests()
        {
            // A prompt that the script leaves unanswered reads the end of input: Cancel.
            Console.SetIn(new StringReader(""));
        }

        public void Dispose()
        {
            File.Delete(svgPath);
        }

        Result Run(string script)
        {
            // The flag passed to RunScript only controls echo. The outcome comes from
            // LastCommandResult, which holds the result of the last command that ran in the
            // script.
            RhinoApp.RunScript(script, false);
            return Command.LastCommandResult;
        }

        Result Run(string script, out string output)
        {
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return Run(script);
            }
            finally
            {
                // Standard output is pointed back at the console before the captured text is read,
                // so later tests print normally again even if the command threw.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                output = writer.ToString();
            }
        }

        [Fact]
        public void LoadingSetsTheInstanceAndRegistersTheCommands()
        {
            Assert.Same(plugin, BraleTecPlugin.Instance);
            Assert.Equal(new[] { "ShaperSvg", "TestShaperSvg", "TestTuna" }, plugin.GetCommands().Select(c => c.EnglishName).OrderBy(n => n));
        }

        [Fact]
        public void ShaperSvgWritesOutlineHolePocketWithDepthAndCurves()
        {
            Assert.Equal(Result.Success, Run("ShaperSvg part circle line Enter " + svgPath));

            var svg = new XmlDocument();
            svg.Load(svgPath);
            var root = svg.DocumentElement;
            Assert.Equal("100mm", root.GetAttribute("width"));
            Assert.Equal("60mm", root.GetAttribute("height"));
            var paths = Elements(root);
            Assert.Equal("Black", paths[0].GetAttribute("fill"));
            // The outline path's data holds two move commands, that is, two subpaths in one filled
            // path.
            Assert.Equal(2, paths[0].GetAttribute("d").Count(c => c == 'M'));
            var pocket = Elements(paths[1])[0];
            Assert.Equal("5", pocket.GetAttribute("cutDepth", "http://www.shapertools.com/namespaces/shaper"));
            var label = Elements(Elements(paths[1])[1]);
            Assert.NotEmpty(label);
            Assert.All(label, e => Assert.Equal("lightblue", e.GetAttribute("stroke")));
            Assert.Equal(new[] { "White", "black" }, new[] { paths[2].GetAttribute("fill"), paths[2].GetAttribute("stroke") });
            Assert.Equal(new[] { "gray", "gray" }, paths.Skip(3).Select(p => p.GetAttribute("stroke")));
            // Two arc commands in the first gray path.
            Assert.Equal(2, paths[3].GetAttribute("d").Count(c => c == 'A'));
        }

        static System.Collections.Generic.List<XmlElement> Elements(XmlNode node)
        {
            return node.ChildNodes.OfType<XmlElement>().ToList();
        }

        [Fact]
        public void ShaperSvgWithSaveFileNoAddsTheItemsToTheModel()
        {
            // Success without a file name answered: no save dialog was shown.
            Assert.Equal(Result.Success, Run("ShaperSvg SaveFile=No part circle line Enter"));

            var added = doc.Objects.Skip(3).Select(o => o.Attributes.ObjectColor).ToList();
            Assert.Equal(1, added.Count(c => c == Color.Black));
            Assert.Equal(1, added.Count(c => c == Color.White));
            Assert.Equal(2, added.Count(c => c == Color.Gray));
            Assert.Contains(Color.LightBlue, added);
            Assert.Equal(1, added.Count(c => c.R == 96));
        }

        [Fact]
        public void ShaperSvgWithDebugAddsDebugGeometryAndWritesTheFile()
        {
            Assert.Equal(Result.Success, Run("ShaperSvg Debug=Yes part Enter " + svgPath));

            Assert.True(File.Exists(svgPath));
            var corner = Assert.IsType<Rhino.Geometry.Point>(doc.Objects.ElementAt(3).Geometry);
            Assert.Equal(20, corner.Location.Z, 6);
            Assert.Contains(doc.Objects, o => o.Attributes.Name == "boundaries");
        }

        [Fact]
        public void ShaperSvgWritesDecimalPointsInACommaCulture()
        {
            var part = Brep.CreateBooleanDifference(new[] { Host.Planar(Host.Rect(0, 0, 12.5, 7.5, 0)) },
                new[] { Host.Planar(Host.Rect(2, 2, 6, 5, 0)) }, 0.01)[0];
            part.Append(Host.Planar(Host.Rect(2, 2, 6, 5, -2.5)));
            RhinoDoc.Create(null).Objects.Add(part, new Rhino.DocObjects.ObjectAttributes { Name = "part" });
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes a comma as its decimal separator. Both expected values below, 12.5mm
            // and 2.5, have a decimal part, so culture-dependent formatting would show in them.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(Result.Success, Run("ShaperSvg part Enter " + svgPath));
            }
            finally
            {
                // Restored in finally so a failing command cannot leave the comma culture on this
                // thread for later tests.
                CultureInfo.CurrentCulture = culture;
            }

            var svg = new XmlDocument();
            svg.Load(svgPath);
            Assert.Equal("12.5mm", svg.DocumentElement.GetAttribute("width"));
            var pocket = Elements(Elements(svg.DocumentElement)[1])[0];
            Assert.Equal("2.5", pocket.GetAttribute("cutDepth", "http://www.shapertools.com/namespaces/shaper"));
        }

        [Fact]
        public void EmptyAnswerForTheSurfaceEndsInTheErrorDialogAndFailure()
        {
            // The stub's ShowTextDialog prints the title to standard output, so the error dialog's
            // title can be found in the captured text.
            Assert.Equal(Result.Failure, Run("ShaperSvg SaveFile=No Enter Enter", out string output));
            Assert.Contains("ShaperSVG 1.0.0.0 Error", output);
        }

        [Fact]
        public void TestShaperSvgPutsTheFeaturesOnTheLayerTest()
        {
            Run("TestShaperSvg");

            var test = doc.Layers.FindName("Test");
            var names = doc.Objects.Where(o => o.Attributes.LayerIndex == test.Index).Select(o => o.Attributes.Name);
            Assert.Equal(new[] { "BOUNDARY", "HOLE", "POCKET" }, names);
        }

        [Fact]
        public void TestShaperSvgWithoutLayerDefaultSolidOrTopFaceStopsWithoutAnException()
        {
            Run("ShaperSvg SaveFile=No part Enter");
            // The earlier ShaperSvg run with SaveFile=No has already added its items to this
            // document.
            Assert.Equal(Result.Nothing, Run("TestShaperSvg", out string noTopFace));
            Assert.Contains("no active faces", noTopFace);
            // The empty document becomes ActiveDoc, so the next two runs see no solid. After the
            // rename, there is also no layer named "Default".
            var empty = RhinoDoc.Create(null);
            Assert.Equal(Result.Failure, Run("TestShaperSvg", out string noSolid));
            empty.Layers.FindName("Default").Name = "Layer 01";
            Assert.Equal(Result.Failure, Run("TestShaperSvg", out string noLayer));
            // The stub's Command.Run prints any escaping exception with its type name, so the word
            // would appear in the output if one were thrown.
            Assert.DoesNotContain("Exception", noTopFace + noSolid + noLayer);
        }

        [Fact]
        public void TestTunaAddsTheLargestCircleBetweenPocketHoleAndEdge()
        {
            Assert.Equal(Result.Success, Run("TestTuna part"));

            var point = Assert.IsType<Rhino.Geometry.Point>(doc.Objects.ElementAt(3).Geometry).Location;
            var circle = Assert.IsType<ArcCurve>(doc.Objects.ElementAt(4).Geometry).Arc;
            // The tolerances allow for the result being computed numerically rather than exactly.
            Assert.Equal(14.91, circle.Radius, 0.05);
            Assert.Equal(59.02, point.X, 0.1);
            // The touched corners: the pocket's (45, 20 or 40) and the hole's (70, 25 or 35).
            var pocketCorner = new Point3d(45, point.Y < 30 ? 20 : 40, point.Z);
            var holeCorner = new Point3d(70, point.Y < 30 ? 25 : 35, point.Z);
            Assert.Equal(circle.Radius, point.DistanceTo(pocketCorner), 0.1);
            Assert.Equal(circle.Radius, point.DistanceTo(holeCorner), 0.1);
        }
    }
}
