/*
 * Rhino command that asks for a surface, treats loop 0 of the picked face as a boundary and every
 * further loop as an inner curve, and passes them with 0.05 to GreatestCircle.FindMax. The
 * returned point is added to the document, along with a circle around it whose radius is the
 * result's CentroidDistance.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;

namespace BraleTec
{
  public class TestTunaCommand : Command
  {
    public TestTunaCommand()
    {
    }

    public override string EnglishName
    {
      get { return "TestTuna"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var gs = new GetObject()
      {
        GeometryFilter = ObjectType.Surface
      };
      gs.SetCommandPrompt("Select curve or surface to test");
      if (gs.Get() != GetResult.Object) return gs.CommandResult();
      var o = gs.Objects()[0];
      // Marks face 0 of the picked object as the selected component before its geometry is read.
      var ci = new Rhino.Geometry.ComponentIndex(Rhino.Geometry.ComponentIndexType.BrepFace, 0);
      o.SetSelectionComponent(ci);

      var innerCurves = new List<Rhino.Geometry.Curve>();
      var curve = o.Curve();
      var srf = (Rhino.Geometry.BrepFace)o.Surface();

      if(srf != null)
      {
        // Loop 0 becomes the boundary curve and replaces any value from o.Curve(); loops from
        // index 1 onward become inner curves.
        curve = srf.Loops[0].To3dCurve();
        for (int i = 1; i < srf.Loops.Count; i++)
        {
          var innerLp = srf.Loops[i].To3dCurve();
          innerCurves.Add(innerLp);
        }
      }

      var res = GreatestCircle.FindMax(curve, innerCurves, 0.05);
      doc.Objects.AddPoint(res.Point);
      // The circle lies in the world XY plane, centered on the returned point.
      doc.Objects.AddCircle(new Rhino.Geometry.Circle(res.Point, res.CentroidDistance));

      return Result.Success;
    }
  }
}
