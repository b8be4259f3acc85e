/*
 * Defines a test command that runs feature detection on the solid found on the Default layer,
 * without exporting an SVG. It adds the detected boundaries, holes and pockets to a Test layer,
 * creating that layer when absent. Each kind is named and coloured on its attributes: boundaries
 * dark grey, holes white, pockets mid grey. Holes are lowered by the solid's minimum Z, and each
 * pocket by its own elevation, before being added.
 */
using System.Drawing;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace BraleTec
{
    [System.Runtime.InteropServices.Guid("28D0F3D3-5904-41B2-8C65-0868FAEF21F3")]
    public class TestShaperSvgExport : ShaperOriginCommand
    {
        public TestShaperSvgExport()
        {
        }
        public override string EnglishName { get { return "TestShaperSvg"; } }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // Looks up the layer named "Default"; if no such layer exists the command fails.
            Rhino.DocObjects.Layer layer = doc.Layers.FindName("Default", 0);
            if (layer == null)
            {
                RhinoApp.WriteLine("Error: no layer named Default.");
                return Result.Failure;
            }
            Brep brep = null;
            List<Curve> curves = new List<Curve>();
            foreach (Rhino.DocObjects.RhinoObject rhObj in doc.Objects)
            {
                // Only objects on the Default layer are considered; curves are gathered and a brep
                // is taken from the same pass.
                if (rhObj.Attributes.LayerIndex == layer.Index)
                {
                    Curve crv = rhObj.Geometry as Curve;
                    if (crv != null)
                    {
                        curves.Add(crv);
                    }
                    Brep solid = rhObj.Geometry as Brep;
                    if (solid != null)
                    {
                        // When several breps are on the layer, the last one enumerated is used.
                        brep = solid;
                    }
                }
            }
            // Fails if no solid was found on the layer.
            if (brep == null)
            {
                RhinoApp.WriteLine("Error: no solid on the layer Default.");
                return Result.Failure;
            }
            BoundingBox box = brep.GetBoundingBox(true);
            // The globals are set before detection, as in the base command.
            _Globals.DEBUG = false;
            _Globals.doc = doc;
            List<Brep> boundaries;
            List<Brep> holes;
            List<Brep> pockets;
            List<double> elevations;
            FeatureDetection.DetectFeatures(brep, out boundaries, out pockets, out holes, out elevations);

            Layer layerTest = doc.Layers.FindName("Test");
            int layerTestIndex = 0;
            if (layerTest == null)
            {
                Layer lyr = new Layer();
                lyr.Name = "Test";
                // Add returns the new layer's index, which all the added objects use.
                layerTestIndex = doc.Layers.Add(lyr);
            }
            else
            {
                layerTestIndex = layerTest.Index;
            }
            foreach (Brep b in boundaries)
            {
                ObjectAttributes att = new ObjectAttributes();
                att.LayerIndex = layerTestIndex;
                att.Name = "BOUNDARY";
                att.ColorSource = ObjectColorSource.ColorFromObject;
                att.ObjectColor = Color.FromArgb(30, 30, 30);
                doc.Objects.Add(b, att);
            }
            foreach (Brep b in holes)
            {
                ObjectAttributes att = new ObjectAttributes();
                att.LayerIndex = layerTestIndex;
                att.Name = "HOLE";
                att.ColorSource = ObjectColorSource.ColorFromObject;
                att.ObjectColor = Color.White;
                // Holes are shifted by the solid's lowest Z, so for a box bottom at Z = 2 each
                // hole moves down 2 and the solid's base level lands on Z = 0.
                Transform move = Transform.Translation(new Vector3d(0, 0, -box.Min.Z));
                b.Transform(move);
                doc.Objects.Add(b, att);
            }
            // Assumes pockets and elevations are parallel lists of equal length, with pocket i cut
            // at elevation i.
            for (int i = 0; i < elevations.Count; i++)
            {
                Brep b = pockets[i];
                double elevation = elevations[i];
                ObjectAttributes att = new ObjectAttributes();
                att.LayerIndex = layerTestIndex;
                att.Name = "POCKET";
                att.ColorSource = ObjectColorSource.ColorFromObject;
                att.ObjectColor = Color.FromArgb(128, 128, 128);
                // Drops each pocket by its own elevation, so a pocket at Z = 0.25 is placed
                // 0.25 lower.
                Transform move = Transform.Translation(new Vector3d(0, 0, -elevation));
                b.Transform(move);
                doc.Objects.Add(b, att);
            }
            // Returns Nothing rather than Success once all results have been added.
            return Result.Nothing;
        }
    }
}
