/*
 * Wraps a brep and its faces for SVG work, caching geometric queries so each is computed at most
 * once per object. SvgBrep builds one SvgFace per brep face when it is constructed, and each face
 * keeps a reference back to it. A face is visible when a vertical ray through the centre of its
 * largest inscribed circle hits the face at the brep's topmost point. GetVisibleFaces filters on
 * that test.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace BraleTec
{
  internal class SvgBrep
  {
    private Brep m_brep;
    /// <summary>
    /// The box is computed on first use and then kept, so later changes to the brep are not
    /// reflected.
    /// </summary>
    private BoundingBox? m_bbox;
    public SvgBrep(Brep brep)
    {
      this.m_brep = brep;
      this.Faces = new List<SvgFace>();
      foreach (BrepFace f in brep.Faces)
      {
        this.Faces.Add(new SvgFace(f, this));
      }
    }
    private BoundingBox BoundingBox
    {
      get
      {
        if(!m_bbox.HasValue)
        {
          m_bbox = m_brep.GetBoundingBox(true);
        }
        return m_bbox.Value;
      }
    }
    /// <summary>
    /// Returns the highest Z where a vertical line through p crosses the brep, or double.MinValue
    /// when it misses.
    /// </summary>
    public double MaxElevation(Point3d p)
    {
      // Extending the line by 1 past the box on each end makes it start and end outside the brep.
      Point3d from = new Point3d(p.X, p.Y, this.BoundingBox.Min.Z - 1);
      Point3d to = new Point3d(p.X, p.Y, this.BoundingBox.Max.Z + 1);
      Curve[] overlaps;
      Point3d[] intersections;
      Rhino.Geometry.Intersect.Intersection.CurveBrep(new LineCurve(from, to), m_brep, _Globals.tol, out overlaps, out intersections);
      double currentMax = double.MinValue;
      foreach (var pt in intersections)
      {
        currentMax = Math.Max(currentMax, pt.Z);
      }
      return currentMax;
    }
    public List<SvgFace> Faces { get; set; }
    /// <summary>
    /// Yields lazily; each face's visibility test runs on first enumeration and is cached
    /// afterwards.
    /// </summary>
    public IEnumerable<SvgFace> GetVisibleFaces()
    {
      foreach (SvgFace face in this.Faces)
      {
        if (face.Visible)
        {
          yield return face;
        }
      }
    }
  }
  internal class SvgFace
  {
    public BrepFace m_brepFace;
    /// <summary>
    /// A default Circle is invalid, so IsValid doubles as the not-yet-computed flag.
    /// </summary>
    private Circle m_greatestCircle;
    private bool? m_visible;
    private double? m_elevation;
    public SvgFace(BrepFace brepFace, SvgBrep parentBrep)
    {
      this.m_brepFace = brepFace;
      this.Brep = parentBrep;
    }
    public SvgBrep Brep { get; private set; }
    public Circle GreatestCircle
    {
      get
      {
        // A failed search is not cached, so each later access searches again and throws again.
        if (!m_greatestCircle.IsValid)
        {
          var searchCell = BraleTec.GreatestCircle.FindMax(m_brepFace, _Globals.tol);
          if(searchCell == null)
          {
            throw new ArgumentException("GreatestCircle cannot be calculated");
          }
          m_greatestCircle = new Circle(searchCell.Point, searchCell.CentroidDistance);
        }
        return m_greatestCircle;
      }
    }
    public double Elevation
    {
      get
      {
        if (!m_elevation.HasValue)
        {
          var bbox = m_brepFace.GetBoundingBox(true);
          // The elevation is the top of the face's world box.
          m_elevation = bbox.Max.Z;
        }
        return m_elevation.Value;
      }
    }
    public Curve BoundaryCurve
    {
      get
      {
        // A new curve is built on every access.
        return m_brepFace.OuterLoop.To3dCurve();
      }
    }
    public bool Visible
    {
      get
      {
        if (!m_visible.HasValue)
        {
          var brepBbox = m_brepFace.Brep.GetBoundingBox(true);
          double minZ = brepBbox.Min.Z - 1;
          double maxZ = brepBbox.Max.Z + 1;

          // Find the center of the greatest circle we can fit and do an intersection
          Circle greatestCircle;
          try
          {
            greatestCircle = this.GreatestCircle;
          }
          catch(ArgumentException)
          {
            // A face too small for any circle is cached as hidden.
            m_visible = false;
            return m_visible.Value;
          }

          Point3d from = new Point3d(greatestCircle.Center.X, greatestCircle.Center.Y, minZ);
          Point3d to = new Point3d(greatestCircle.Center.X, greatestCircle.Center.Y, maxZ);

          Point3d[] intersections;
          Curve[] overlaps;

          LineCurve ray = new LineCurve(from, to);
          double currentMax = double.MinValue;

          Rhino.Geometry.Intersect.Intersection.CurveBrep(ray, m_brepFace.Brep, _Globals.tol, out overlaps, out intersections);
          foreach (var pt in intersections)
          {
            currentMax = Math.Max(currentMax, pt.Z);
          }
          // Visible only when nothing lies above the face where the ray crosses it at its widest
          // point; a miss leaves MinValue and so counts as hidden. The result is cached after the
          // first call.
          Point3d[] faceHits;
          // Only the face's first hit is compared, within _Globals.tol, against the topmost hit on
          // the whole brep.
          Rhino.Geometry.Intersect.Intersection.CurveBrep(ray, m_brepFace.DuplicateFace(false), _Globals.tol, out overlaps, out faceHits);
          if (faceHits.Length > 0 && Math.Abs(currentMax - faceHits[0].Z) < _Globals.tol)
          {
            m_visible = true;
          }
          else
          {
            m_visible = false;
          }
        }
        return m_visible.Value;
      }
    }
  }
}
