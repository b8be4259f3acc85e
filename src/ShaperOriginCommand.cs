/*
 * Implements a Rhino command that asks for a surface and optional curves, maps them into
 * coordinates based on a work plane built from the chosen face, and then writes an SVG of the
 * detected features or, when saving is off, adds the same shapes to the document. RunCommand
 * gathers input and sets _Globals.doc and _Globals.DEBUG before DoSvgExport runs, because the
 * export adds preview objects through _Globals. DoSvgExport splits the brep into boundaries,
 * pockets and holes with FeatureDetection. It draws each group through SvgWriter in that order,
 * then draws the loose curves, and labels each pocket face with its depth. EvaluateFace classifies
 * a face by casting a vertical ray through it.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry.Intersect;
using System.IO;
using System.Xml;
using System.Reflection;

namespace BraleTec
{
  /// <summary>
  /// The fixed Guid gives this command a stable identity in Rhino, separate from the derived test
  /// command's Guid.
  /// </summary>
  [System.Runtime.InteropServices.Guid("DE1D3911-5E0C-47DA-A23A-3AAAD3D1CF04")]
  public class ShaperOriginCommand : Command
  {
    public ShaperOriginCommand()
    { }
    /// <summary>
    /// The command is typed as ShaperSvg; TestShaperSvgExport inherits this class and overrides the
    /// name.
    /// </summary>
    public override string EnglishName => "ShaperSvg";
    /// <summary>
    /// Maps depth linearly onto a grey from 64 at min to 192 at max. For example, min 0, max 1 and
    /// depth 0.5 give val 0.5 and mod 64, so the result is RGB(128,128,128). DoSvgExport passes the
    /// top Z as min, so deeper pockets come out lighter.
    /// </summary>
    private Color colorFromDepth(double min, double max, double depth)
    {
      var val = (depth - min) / (max - min);
      var mod = 128 * val;
      return Color.FromArgb(64 + (int)mod, 64 + (int)mod, 64 + (int)mod);
    }
    /// <summary>
    /// Expects the brep and curves to be aligned to world XY already, with Z as depth. It returns
    /// Success whenever it finishes; exceptions propagate to the catch in RunCommand.
    /// </summary>
    protected Result DoSvgExport(RhinoDoc doc, Brep brep, List<Curve> curves, string svgFilename, bool saveFile, bool debug)
    {
      BoundingBox bbBrep = brep.GetBoundingBox(true);
      Point3d bbMin = bbBrep.Min;
      Point3d bbMax = bbBrep.Max;
      List<Brep> boundaries;
      List<Brep> holes;
      List<Brep> pockets;
      List<double> elevations;
      // Pockets and elevations are read by the same index below, as parallel lists.
      FeatureDetection.DetectFeatures(brep, out boundaries, out pockets, out holes, out elevations);

      string generator = String.Format("Generator: Rhino {0}, BraleTec Plug-in, Version {1}",
          RhinoApp.Version, typeof(SvgWriter).Assembly.GetName().Version);
      // The SVG canvas is sized to the brep's X and Y extents in model units.
      var svgFile = new SvgWriter(bbMax.X - bbMin.X, bbMax.Y - bbMin.Y, doc.ModelUnitSystem, generator);

      string nsShaper = "http://www.shapertools.com/namespaces/shaper";
      string nsXLink = "http://www.w3.org/1999/xlink";
      // The namespace prefixes are declared on the root so that the namespaced cutDepth attributes
      // serialize with the shaper prefix.
      svgFile.DocumentElement.SetAttribute("xmlns:shaper", nsShaper);
      svgFile.DocumentElement.SetAttribute("xmlns:xlink", nsXLink);

      XmlElement mainGroup = svgFile.SvgElement;
      svgFile.AppendAttribute(mainGroup, "x", "0" + svgFile.SvgUnitSystemName);
      svgFile.AppendAttribute(mainGroup, "y", "0" + svgFile.SvgUnitSystemName);
      // SVG paints later elements on top, so boundaries go first and pockets, holes and curves are
      // drawn over them.
      foreach (Brep boundary in boundaries)
      {
        foreach (var face in boundary.Faces)
        {
          svgFile.DrawBrepFace(face, Color.Empty, 0, Color.Black);
        }
        // With saving off, the same geometry is added to the document as a coloured preview
        // instead.
        if (!saveFile)
        {
          _Globals.AddObject(boundary, Color.Black);
        }
      }
      for (int i = 0; i < pockets.Count; i++)
      {
        var pocket = pockets[i];
        var elevation = elevations[i];
        Color color = colorFromDepth(bbMax.Z, bbMin.Z, elevation);
        foreach (var face in pocket.Faces)
        {
          // Each face gets its own group, which holds the face outline and, later, its label
          // subgroup.
          XmlElement pocketGroup = svgFile.CreateGroup(svgFile.SvgElement);
          XmlElement el = svgFile.DrawBrepFace(face, Color.Empty, .01f, color, pocketGroup);
          // The depth attribute carries the negated elevation, so a floor at Z = -0.25 is scaled
          // from 0.25.
          svgFile.AppendAttribute(el, "cutDepth", svgFile.Scale(-elevation), nsShaper);

          var fillColor = System.Drawing.Color.LightBlue;
          // Pockets below the middle of the box are labelled in blue. For a box spanning Z 0 to 1,
          // an elevation of 0.3 is below 0.5 and gets Blue.
          if (elevation < (bbMax.Z + bbMin.Z) / 2)
          {
            fillColor = System.Drawing.Color.Blue;
          }
          var greatestCircle = GreatestCircle.FindMax(face, _Globals.tol);
          // A pocket too narrow for any circle gets no label.
          if (greatestCircle == null)
          {
            continue;
          }
          Circle circle = new Circle(greatestCircle.Point, greatestCircle.CentroidDistance);
          // The label is the depth to three decimals: an elevation of -0.25 gives "0.250". It is
          // centred on the widest inscribed point of the face.
          Curve[] textCurves = TextInCircle(string.Format("{0:N3}", -elevation), doc, circle, svgFile.ScaleFrom(0.06, UnitSystem.Inches));
          XmlElement textSubGroup = svgFile.CreateGroup(pocketGroup);
          foreach (Curve crv in textCurves)
          {
            var el2 = svgFile.DrawCurve(crv, fillColor, .01f, Color.Empty, textSubGroup);
            // Round caps and joins keep the stroked letter outlines smooth.
            svgFile.AppendAttribute(el2, "stroke-linecap", "round");
            svgFile.AppendAttribute(el2, "stroke-linejoin", "round");
            svgFile.AppendAttribute(el2, "stroke-miterlimit", "288");
            if (!saveFile)
            {
              _Globals.AddObject(crv, fillColor);
            }
          }
        }
        if (!saveFile)
        {
          _Globals.AddObject(pocket, color);
        }
      }
      foreach (Brep hole in holes)
      {
        foreach (var face in hole.Faces)
        {
          // Holes are drawn after the pockets, so their white fill covers any pocket beneath them.
          svgFile.DrawBrepFace(face, Color.Black, .01f, Color.White);
        }
        if (!saveFile)
        {
          _Globals.AddObject(hole, Color.White);
        }
      }


      // Loose user curves are drawn last, as grey outlines with no fill.
      foreach (Curve crv in curves)
      {
        svgFile.DrawCurve(crv, Color.Gray, .01f, Color.Empty);
        if (!saveFile)
        {
          _Globals.AddObject(crv, Color.Gray);
        }
      }
      // Nothing is written when saving is off; the filename is then empty.
      if (saveFile)
      {
        File.WriteAllText(svgFilename, svgFile.ToString());
      }
      return Result.Success;
    }

    protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
      try
      {
        // _Globals.doc must be set before any preview objects are added.
        _Globals.doc = doc;
        var brepGo = new GetObject();
        brepGo.GeometryFilter = ObjectType.Surface;
        brepGo.SetCommandPrompt("Select surface to cut");
        var debug = new OptionToggle(false, "No", "Yes");
        var saveFile = new OptionToggle(true, "No", "Yes");
        // Toggling an option returns GetResult.Option, which the loop below handles by prompting
        // again.
        brepGo.AddOptionToggle("Debug", ref debug);
        brepGo.AddOptionToggle("SaveFile", ref saveFile);
        GetResult getResult;
        BrepFace brepFace = null;
        Brep brep = null;
        while (true)
        {
          getResult = brepGo.Get();
          if (getResult == GetResult.Object)
          {
            var objref = brepGo.Object(0);
            // Face 0 is forced as the selected component, so Face() returns the first face of the
            // picked object.
            ComponentIndex ci = new ComponentIndex(ComponentIndexType.BrepFace, 0);
            objref.SetSelectionComponent(ci);
            brepFace = objref.Face();
            brep = objref.Brep();
            break;
          }
          if (getResult == GetResult.Option)
          {
            continue;
          }
          if (getResult == GetResult.Cancel)
          {
            return Result.Cancel;
          }
          break;
        }
        var curveGo = new GetObject { GeometryFilter = Rhino.DocObjects.ObjectType.Curve };
        curveGo.SetCommandPrompt("Select curves to cut. Press Enter when done.");
        // With the bounds 0 and 0, the user may pick any number of curves, including none.
        getResult = curveGo.GetMultiple(0, 0);

        var rhObjs = curveGo.Objects();
        List<Curve> curves = new List<Curve>();
        foreach (var rhObj in rhObjs)
        {
          curves.Add(rhObj.Curve());
        }
        _Globals.DEBUG = debug.CurrentValue;
        string filename = "";
        // A cancelled dialog aborts the command. A chosen name without the extension gets it
        // added, so "part" becomes "part.svg".
        if (saveFile.CurrentValue)
        {
          var dlg = new Rhino.UI.SaveFileDialog();
          dlg.Filter = "SVG Files (*.svg)|*.svg";
          dlg.DefaultExt = ".svg";
          bool result = dlg.ShowSaveDialog();
          if (result)
          {
            filename = dlg.FileName;
            if (!filename.EndsWith(".svg", StringComparison.InvariantCultureIgnoreCase))
            {
              filename += ".svg";
            }
          }
          else
          {
            return Result.Cancel;
          }
        }
        // These world-aligned boxes are the defaults; the NURBS branch replaces them with
        // plane-aligned boxes when the plane fit succeeds.
        BoundingBox bboxBrep = brep.GetBoundingBox(true);
        BoundingBox bboxFace = brepFace.OuterLoop.To3dCurve().GetBoundingBox(true);
        Plane workPlane;
        // For NURBS-capable faces, a plane fitted to the control points sets the orientation, and
        // it is flipped to agree with the face normal at the middle of its domain.
        if (brepFace.HasNurbsForm() > 0)
        {
          // Every control point of the NURBS form is collected for the plane fit.
          var controlPoints = brepFace.ToNurbsSurface().Points;
          List<Point3d> points = new List<Point3d>();
          for (int i = 0; i < controlPoints.CountU; i++)
          {
            for (int j = 0; j < controlPoints.CountV; j++)
            {
              points.Add(controlPoints.GetControlPoint(i, j).Location);
            }
          }
          var result = Plane.FitPlaneToPoints(points, out Plane plane);
          // The normal is sampled at the middle of both domains and flipped for reversed faces, so
          // it points out of the solid.
          var normal = brepFace.NormalAt(brepFace.Domain(0).Mid, brepFace.Domain(1).Mid);
          if (brepFace.OrientationIsReversed)
          {
            normal *= -1;
          }
          if ((plane.Normal * normal) < 0)
          {
            plane.Flip();
          }
          if (result == PlaneFitResult.Success)
          {
            bboxBrep = brep.GetBoundingBox(plane);
            bboxFace = brepFace.OuterLoop.To3dCurve().GetBoundingBox(plane);
          }
          // The corner takes the brep's minimum X and Y with the face outline's minimum Z, all in
          // plane coordinates. It is then converted to world coordinates to become the plane's
          // origin.
          Point3d bottomCorner = new Point3d(bboxBrep.Min.X, bboxBrep.Min.Y, bboxFace.Min.Z);
          Transform planeToWorldCoordinates = Transform.ChangeBasis(plane, Plane.WorldXY);
          bottomCorner.Transform(planeToWorldCoordinates);
        
          _Globals.DebugAddObject(bottomCorner);
          workPlane = plane;
          workPlane.Origin = bottomCorner;
        }
        else
        {
          // Without a NURBS form, the world box corner is projected onto the face, and the plane
          // sits at that point with the face's outward normal there.
          Point3d bottomCorner = new Point3d(bboxBrep.Min.X, bboxBrep.Min.Y, bboxFace.Min.Z);
          brepFace.ClosestPoint(bottomCorner, out double u, out double v);
          var normal = brepFace.NormalAt(u, v);
          if (brepFace.OrientationIsReversed)
          {
            normal *= -1;
          }
          var point = brepFace.PointAt(u, v);
          workPlane = new Plane(point, normal);
        }
        // The brep is mapped from work-plane coordinates into world XY, so the face orientation
        // sets the Z axis that DoSvgExport reads as depth.
        Transform faceToWorldXY = Transform.ChangeBasis(Plane.WorldXY, workPlane);
        brep.Transform(faceToWorldXY);
        _Globals.DebugAddObject(brep);
        // The curves get the same transform so they stay registered with the brep.
        foreach (var crv in curves)
        {
          try
          {
            crv.Transform(faceToWorldXY);
          }
          catch (Exception)
          {

          }
        }

        return DoSvgExport(doc, brep, curves, filename, saveFile.CurrentValue, debug.CurrentValue);
      }
      catch (Exception ex)
      {
        // Any exception shows the exception text and stack trace in a dialog titled with the
        // assembly version, and the command fails.
        Rhino.UI.Dialogs.ShowTextDialog(
          string.Format(
        "Please copy and paste the text below, and post the error **and your model** at\n" +
        "https://discourse.mcneel.com/t/shaper-origin-svg-export/\n\n{0}\n{1}", ex.ToString(), ex.StackTrace),
        string.Format("ShaperSVG {0} Error", Assembly.GetExecutingAssembly().GetName().Version));
        return Result.Failure;
      }
    }
    /// <summary>
    /// Builds a centred text entity on a plane through the circle's centre with a world Z normal,
    /// and explodes it into curves for drawing. Only the centre of the circle is read; the height
    /// stays at initialSize.
    /// </summary>
    Curve[] TextInCircle(string text, RhinoDoc doc, Circle location, double initialSize)
    {
      TextEntity textEnt = new TextEntity();
      textEnt.Font = Rhino.DocObjects.Font.FromQuartetProperties("SLF-RHN Architect", false, false);
      textEnt.TextHorizontalAlignment = Rhino.DocObjects.TextHorizontalAlignment.Center;
      textEnt.TextVerticalAlignment = Rhino.DocObjects.TextVerticalAlignment.Middle;
      textEnt.PlainText = text;
      textEnt.Plane = new Plane(location.Center, Vector3d.ZAxis);
      textEnt.TextHeight = initialSize;
      return textEnt.Explode();
    }
    /// <summary>
    /// Returns faces whose normal at (0,0), corrected for reversed orientation, is within about 2.6
    /// degrees of direction; direction is expected to be unit length.
    /// </summary>
    private List<BrepFace> GetPresentingFaces(Brep brep, Vector3d direction)
    {
      List<BrepFace> result = new List<BrepFace>();
      for (int i = 0; i < brep.Faces.Count; i++)
      {
        var face = brep.Faces[i];
        var normal = face.NormalAt(0, 0);
        if (face.OrientationIsReversed)
        {
          normal *= -1;
        }
        if ((normal * direction) > .999)
        {
          result.Add(face);
        }
      }
      return result;
    }
    /// <summary>
    /// Sets elevation to the top of the face's box. It sets visible to 1 when the topmost hit of a
    /// vertical ray through the face's widest point matches that elevation, 0 when it does not, and
    /// -1 when the ray misses. A face too thin for a circle returns 0 and 0.
    /// </summary>
    void EvaluateFace(BrepFace face, Brep brep, out double elevation, out int visible)
    {
      var bbBrep = brep.GetBoundingBox(true);
      // Inflating the box by 1 makes the ray start below and end above the whole brep.
      bbBrep.Inflate(1);
      Point3d bbMin = bbBrep.Min;
      Point3d bbMax = bbBrep.Max;

      var bbFace = face.GetBoundingBox(true);
      elevation = bbFace.Max.Z;

      // Find the center of the greatest circle we can fit and do an intersection
      var greatestCircle = GreatestCircle.FindMax(face, 0.05);
      if (greatestCircle == null)
      {
        elevation = 0;
        visible = 0;
        return;
      }

      double currentMax = double.MinValue;
      bool found = false;
      Point3d from = new Point3d(greatestCircle.Point.X, greatestCircle.Point.Y, bbMin.Z);
      Point3d to = new Point3d(greatestCircle.Point.X, greatestCircle.Point.Y, bbMax.Z);

      Point3d[] intersections;
      Curve[] overlaps;
      Intersection.CurveBrep(new LineCurve(from, to), brep, _Globals.tol, out overlaps, out intersections);
      foreach (var pt in intersections)
      {
        currentMax = Math.Max(currentMax, pt.Z);
        found = true;
      }
      if (found)
      {
        // A higher hit means some other part of the brep lies above this face.
        if (Math.Abs(currentMax - elevation) < _Globals.tol)
        {
          visible = 1;
          return;
        }
        else
        {
          visible = 0;
          return;
        }
      }
      else
      {
        visible = -1;
      }
    }
  }
}
