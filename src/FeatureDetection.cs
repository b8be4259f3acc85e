/*
 * Finds the flat regions of a solid part as seen from above: the outer outline, through holes, and
 * pockets with the Z height of their floors. Every upward-facing face is copied and moved down so
 * its top sits at Z=0, and its original height is kept as the feature's Bottom; the union of these
 * copies becomes the outline. The outline is then worked through level by level from the highest
 * face down. At each level the faces at that height are subtracted, and the regions left over
 * become pockets at the next lower height. Whatever survives the last level becomes a hole.
 * Repeated pockets and pockets that match holes are then discarded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Geometry;

namespace BraleTec;

/// <summary>
/// A flat region in the XY plane with the heights it spans. A Bottom of double.MinValue marks a
/// through hole, and any other Bottom makes it a pocket whose floor is at that height.
/// </summary>
class InteriorFeature
{
    /// <summary>
    /// Leaves Bottom at double.MinValue, so a feature built this way counts as a hole.
    /// </summary>
    public InteriorFeature(Brep boundary)
    {
        Top = double.MaxValue;
        Bottom = double.MinValue; // subtractive run to start from exteme bottom
        Boundary = boundary;
    }

    /// <summary>
    /// Bottom decides the classification: double.MinValue makes a hole, and any other value makes a
    /// pocket floored at that height.
    /// </summary>
    public InteriorFeature(Brep boundary, double top, double bottom)
    {
        Top = top;
        Bottom = bottom;
        Boundary = boundary;
    }

    public Brep Boundary { get; set; }
    public double Top { get; set; }
    public double Bottom { get; set; }
    public bool IsHole => Bottom == double.MinValue;
    public bool IsPocket => !IsHole;
    /// <summary>
    /// Recomputed from the boundary brep on every access, using the accurate box.
    /// </summary>
    public BoundingBox BoundingBox => Boundary.GetBoundingBox(true);
}

public static class FeatureDetection
{
    /// <summary>
    /// Finds the outer boundary, through holes and pockets with their floor heights. Only faces
    /// whose normal at the middle of their domain, corrected for reversed orientation, points
    /// within about 8 degrees of +Z count as tops.
    /// </summary>
    public static void DetectFeatures(Brep b, out List<Brep> boundaries, out List<Brep> pockets, out List<Brep> holes, out List<double> pocket_depths)
    {
        // Move top faces to Z=0. 
        // Store original Z for top faces.
        List<InteriorFeature> interior_faces = new List<InteriorFeature>();
        foreach (BrepFace f in b.Faces)
        {
            // The normal is sampled only at the middle of the face's parameter domain, so a face
            // that curves or tilts elsewhere is judged by that one point.
            var normal = f.NormalAt(f.Domain(0).Mid, f.Domain(1).Mid);
            // A reversed face's surface normal points into the solid, so it is flipped to get the
            // outward direction.
            if (f.OrientationIsReversed)
            {
                normal *= -1;
            }
            // NormalAt gives a unit vector, so this dot product is the cosine of the face's tilt
            // away from +Z.
            if (normal * Vector3d.ZAxis > .99)
            {
                // The copy is moved so its highest point lands on Z=0, and that original height is
                // stored as Bottom; a top face at Z=12 gives a flat copy at Z=0 with Bottom 12.
                var b_copy = f.DuplicateFace(false);
                var bbox = b_copy.GetBoundingBox(false);
                var orig_tz = bbox.Max.Z;
                var xform = Transform.Translation(0.0, 0.0, -orig_tz);
                b_copy.Transform(xform);
                interior_faces.Add(new InteriorFeature(b_copy, double.MaxValue, orig_tz));
            }
        }

        holes = new List<Brep>();
        var basic_pockets = new List<Brep>();
        var basic_pocket_depths = new List<double>();

        boundaries = new List<Brep>();
        // The outline is the union of all flattened top faces, so it covers every area that has an
        // upward face at some height and leaves openings where none exists.
        var outline = DetectOuterBoundary_FaceUnionMethod(b, interior_faces);
        if (outline != null)
        {
            boundaries.Add(outline);
        }

        // Each inner loop of the outline encloses an area with no upward face at any height, and
        // is turned into a planar brep recorded as a hole.
        foreach (var bd in boundaries)
        {
            foreach (var bdface in bd.Faces)
            {
                foreach (var loop in bdface.Loops)
                {
                    if (loop == bdface.OuterLoop)
                    {
                        // not a cut out
                        continue;
                    }

                    // CreatePlanarBreps may return several breps for one loop; a null result adds
                    // nothing.
                    var hole = Rhino.Geometry.Brep.CreatePlanarBreps(loop.To3dCurve(), _Globals.tol);
                    if (hole != null)
                    {
                        holes.AddRange(hole);
                    }
                }
            }
        }


        // This call sorts interior_faces in place by descending Bottom.
        var basic_features = DetectPocketsAndHoles_PlaneDifferenceMethod(boundaries, interior_faces);

        foreach (var feature in basic_features)
        {
            // Holes go straight to the hole list. Of the rest, only features whose floor lies
            // farther than tol from zero become pockets, so a floor at 0.005 is discarded while
            // one at 4 is kept.
            if (feature.IsHole)
            {
                holes.Add(feature.Boundary);
            }
            else if (Math.Abs(feature.Bottom) > _Globals.tol)
            {
                basic_pockets.Add(feature.Boundary);
                basic_pocket_depths.Add(feature.Bottom);
            }
        }

        pockets = new List<Brep>();
        pocket_depths = new List<double>();

        // Fix up pockets so that pockets that are holes in disguise get classified correctly
        for (int pi = 0; pi < basic_pockets.Count; pi++)
        {
            // Each pocket is joined with every hole found so far, and every returned piece is
            // recorded with this pocket's floor height. Pieces that are just unjoined hole copies
            // are removed by the hole-matching pass below.
            List<Brep> joinable = new List<Brep>();
            joinable.Add(basic_pockets[pi]);
            foreach (var h in holes)
            {
                joinable.Add(h);
            }

            var joined = Rhino.Geometry.Brep.JoinBreps(joinable, _Globals.tol);
            if (joined != null)
            {
                foreach (var j in joined)
                {
                    // Merging coplanar faces turns joined planar pieces into single faces before
                    // the box and area comparisons below.
                    j.MergeCoplanarFaces(_Globals.tol);
                    pockets.Add(j);
                    pocket_depths.Add(basic_pocket_depths[pi]);
                }
            }
            else
            {
                // When joining fails, the pocket is kept unchanged with its own height.
                pockets.Add(basic_pockets[pi]);
                pocket_depths.Add(basic_pocket_depths[pi]);
            }
        }

        // Removes repeated pockets. Pocket pi is dropped when another pocket object with a floor
        // no higher than its own matches it within tolerance, so the lowest floor survives;
        // matching pockets at floors 3 and 5 leave only the one at 3.
        for (int pi = pockets.Count - 1; pi >= 0; pi--)
        {
            for (int pj = pockets.Count - 1; pj >= 0; pj--)
            {
                // Reference equality keeps a pocket from being compared with itself. With equal
                // floors, whichever of the pair is reached first as pi is removed, and the other
                // survives.
                if (pockets[pi] == pockets[pj] || pocket_depths[pi] < pocket_depths[pj])
                {
                    continue;
                }

                if (IsBrepGeometricallyWithinTolerance(pockets[pi], pockets[pj]))
                {
                    pockets.RemoveAt(pi);
                    pocket_depths.RemoveAt(pi);
                    break;
                }
            }
        }

        // Any pocket that coincides with a hole is discarded, which also removes the hole copies
        // produced by the join step.
        for (int pi = pockets.Count - 1; pi >= 0; pi--)
        {
            for (int hi = holes.Count - 1; hi >= 0; hi--)
            {
                if (IsBrepGeometricallyWithinTolerance(pockets[pi], holes[hi]))
                {
                    pockets.RemoveAt(pi);
                    pocket_depths.RemoveAt(pi);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Cuts the part into horizontal slabs between consecutive distinct heights and turns each
    /// slab's intersection with the part into a feature. The heights are the bottom and top of the
    /// part's box inflated by 1, plus every face floor. Each feature is the slice's silhouette
    /// outline and spans the slice's height range; all of them then go through the plane-difference
    /// pass against the part's own outline. For example, a part box at Z 0..10 with floors 4 and 10
    /// gives levels -1, 4, 10, 11 and three slabs.
    /// </summary>
    static List<InteriorFeature> DetectPocketsAndHoles_SlabMethod(Brep part, List<InteriorFeature> active_faces)
    {
        var interior_results = new List<InteriorFeature>();
        var slices = new List<Brep>();

        var bb = part.GetBoundingBox(true);
        bb.Inflate(1);

        // The HashSet drops only exactly equal heights, so floors that differ by less than tol
        // still form separate, very thin slabs.
        var z_values = new HashSet<double>();
        z_values.Add(bb.Min.Z);
        z_values.Add(bb.Max.Z);

        foreach (var i in active_faces)
        {
            // only consider interior faces
            if (i.Bottom > double.MinValue)
            {
                z_values.Add(i.Bottom);
            }
        }

        var z_list = new List<double>(z_values);
        z_list.Sort();
        for (int zi = 0; zi < z_list.Count - 1; zi++)
        {
            var slab_plane = new Plane(new Point3d(0, 0, z_list[zi]), Vector3d.ZAxis);
            // The slab spans the inflated part box in X and Y and runs from this level up to the
            // next.
            var slab = new Box(slab_plane, new Interval(bb.Min.X, bb.Max.X), new Interval(bb.Min.Y, bb.Max.Y),
                new Interval(0, z_list[zi + 1] - z_list[zi]));

            // A failed intersection returns null, and that slab contributes nothing.
            var si = Brep.CreateBooleanIntersection(part, slab.ToBrep(), _Globals.tol);
            if (si != null)
            {
                foreach (var s in si)
                {
                    slices.Add(s);
                }
            }
        }

        foreach (var j in slices)
        {
            var bbox = j.GetBoundingBox(true);
            var outer = DetectOuterBoundary(j);
            var feature_top_z = bbox.Max.Z;
            var feature_bottom_z = bbox.Min.Z;
            interior_results.Add(new InteriorFeature(outer, feature_top_z, feature_bottom_z));
            _Globals.DebugAddObject(outer);
        }

        var exterior_features =
            DetectPocketsAndHoles_PlaneDifferenceMethod(new List<Brep> { DetectOuterBoundary(part) },
                interior_results);

        return exterior_features;
    }

    /// <summary>
    /// Two breps count as the same when their bounding-box centres, minimum corners and maximum
    /// corners each lie within tol of each other and their areas differ by at most area_tol.
    /// Different outlines with equal boxes and equal area also pass.
    /// </summary>
    static bool IsBrepGeometricallyWithinTolerance(Brep a, Brep b)
    {
        // let's check for coincidence
        var a_bbox = a.GetBoundingBox(true);
        var b_bbox = b.GetBoundingBox(true);
        if (Math.Abs((a_bbox.Center - b_bbox.Center).Length) > _Globals.tol)
        {
            return false;
        }

        if (Math.Abs((a_bbox.Min - b_bbox.Min).Length) > _Globals.tol)
        {
            return false;
        }

        if (Math.Abs((a_bbox.Max - b_bbox.Max).Length) > _Globals.tol)
        {
            return false;
        }

        var a_area = a.GetArea();
        var b_area = b.GetArea();
        if (Math.Abs(a_area - b_area) > _Globals.area_tol)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Performs one step of the downward pass and changes all three lists in place. It unions the
    /// faces at the current height. A working-layer region that matches a union region is removed
    /// and recorded as a pocket floored at working_layer_elevation, unless that is double.MinValue.
    /// The union is then subtracted from the working layer, and each leftover region is recorded as
    /// a feature floored at pocket_elevation. The leftovers replace the working layer and diff_list
    /// is emptied.
    /// </summary>
    private static void PlaneDifference(ref List<Brep> diff_list, ref List<Brep> working_layer,
        double working_layer_elevation,
        double pocket_elevation, ref List<InteriorFeature> pockets)
    {
        // When the union fails, the regions are subtracted one by one.
        var diff_union = Rhino.Geometry.Brep.CreateBooleanUnion(diff_list, _Globals.tol) ?? diff_list.ToArray();
        foreach (var d in diff_union)
        {
            d.MergeCoplanarFaces(_Globals.tol);
        }

        // Scanning backwards keeps indices valid while regions are removed, and the break means
        // each working region is matched against at most one union region.
        for (int l = working_layer.Count - 1; l >= 0; l--)
        {
            for (int d = diff_union.Length - 1; d >= 0; d--)
            {
                if (IsBrepGeometricallyWithinTolerance(working_layer[l], diff_union[d]))
                {
                    working_layer.RemoveAt(l);
                    if (working_layer_elevation > double.MinValue)
                    {
                        pockets.Add(
                            new InteriorFeature(diff_union[d], double.MaxValue, working_layer_elevation));
                    }

                    break;
                }
            }
        }

        // Regions matched above are already gone from the working layer, so they are not
        // subtracted again or reported a second time as leftovers.
        var new_layer = Rhino.Geometry.Brep.CreateBooleanDifference(working_layer, diff_union, _Globals.tol);
        // Nothing remains after the subtraction, so the working layer is cleared for later passes.
        if (new_layer == null || new_layer.Length == 0)
        {
            // empty diff list
            _Globals.DebugAddObjects(working_layer, Color.Empty, "working_layer");
            _Globals.DebugAddObjects(diff_union, Color.Empty, "diff_list");

            working_layer.Clear();
            diff_list.Clear();
            return;
        }
        else
        {
            // When pocket_elevation is double.MinValue, as on the final pass, these leftovers are
            // classed as holes.
            foreach (var l in new_layer)
            {
                l.MergeCoplanarFaces(_Globals.tol);
                pockets.Add(new InteriorFeature(l, double.MaxValue, pocket_elevation));
            }

            working_layer.Clear();
            working_layer.AddRange(new_layer);
            diff_list.Clear();
        }
    }

    /// <summary>
    /// Walks the faces from the highest floor to the lowest, grouping those within tol of the
    /// height that started the current group. When a lower face appears, PlaneDifference subtracts
    /// the group from the working layer and labels the leftovers with the new, lower height. For
    /// example, floors 10, 10, 6, 2 give a pass at 10 labelled 6, a pass at 6 labelled 2, and a
    /// last pass at 2 labelled double.MinValue, so whatever no face covers becomes a hole.
    /// </summary>
    static List<InteriorFeature> DetectPocketsAndHoles_PlaneDifferenceMethod(List<Brep> boundaries,
        List<InteriorFeature> active_faces)
    {
        var working_layer = new List<Brep>();
        var results = new List<InteriorFeature>();
        working_layer.AddRange(boundaries);

        _Globals.DebugAddObjects(boundaries, Color.Empty, "boundaries");

        // Sorting in descending order puts the highest floor first and reorders the caller's list.
        active_faces.Sort((a, b) => b.Bottom.CompareTo(a.Bottom));

        if (active_faces == null || active_faces.Count == 0)
        {
            Rhino.RhinoApp.WriteLine("Error: no active faces detected in model.");
            return results;
        }

        var current_height = active_faces[0].Bottom;

        List<Brep> diff_list = new List<Brep>();
        var debug_id = 0;
        _Globals.DebugAddObjects(diff_list, Color.Empty, $"diff_list {debug_id}");
        foreach (var face in active_faces)
        {
            // Grouping compares each face to the first height of the group, not to the previous
            // face, so a drift of more than tol across several faces starts a new group.
            if (Math.Abs(face.Bottom - current_height) < _Globals.tol)
            {
                diff_list.Add(face.Boundary);
            }
            else
            {
                debug_id++;
                _Globals.DebugAddObjects(diff_list, Color.Empty, $"diff_list {debug_id}");
                _Globals.DebugAddObjects(working_layer, Color.Empty, $"working_layer {debug_id}");

                PlaneDifference(ref diff_list, ref working_layer, current_height, face.Bottom, ref results);
                current_height = face.Bottom;
                diff_list.Add(face.Boundary);
            }
        }

        // diff_list holds the last group whenever any face was seen, since both branches of the
        // loop end by adding the face.
        if (diff_list.Count > 0)
        {
            debug_id++;
            _Globals.DebugAddObjects(diff_list, Color.Empty, $"diff_list {debug_id}");
            _Globals.DebugAddObjects(working_layer, Color.Empty, $"working_layer {debug_id}");

            PlaneDifference(ref diff_list, ref working_layer, current_height, double.MinValue, ref results);
        }

        return results;
    }

    static Brep DetectOuterBoundary(Brep brep)
    {
        return DetectOuterBoundary_SilhouetteMethod(brep);
    }

    /// <summary>
    /// Unions the flattened boundaries of all given features and returns the first resulting brep
    /// with its coplanar faces merged. Any further separate regions are dropped, and null is
    /// returned when the union fails or yields nothing.
    /// </summary>
    static Brep DetectOuterBoundary_FaceUnionMethod(Brep brep, List<InteriorFeature> active_faces)
    {
        var results = new List<Brep>();

        var feature_boundaries = new List<Brep>();
        foreach (var feature in active_faces)
        {
            feature_boundaries.Add(feature.Boundary);
        }

        results.AddRange(Brep.CreateBooleanUnion(feature_boundaries, _Globals.tol) ?? new Brep[0]);
        if (results.Count > 0)
        {
            results[0].MergeCoplanarFaces(_Globals.tol);
            return results[0];
        }

        return null;
    }

    /// <summary>
    /// Builds a flat outline of the part. Its silhouette, boundary and crease curves are computed
    /// as seen from the point (0,0,100) and flattened onto world XY. A rectangle inflated by 10 in
    /// X and Y beyond the curves' box is split with them, and the outer frame piece is discarded.
    /// For example, curves spanning X 0..50 and Y 0..20 give a rectangle of X -10..60 and Y
    /// -10..30.
    /// </summary>
    static Brep DetectOuterBoundary_SilhouetteMethod(Brep brep)
    {
        var silhouettes = Rhino.Geometry.Silhouette.Compute(brep,
            Rhino.Geometry.SilhouetteType.Projecting | Rhino.Geometry.SilhouetteType.TangentProjects |
            Rhino.Geometry.SilhouetteType.Tangent | Rhino.Geometry.SilhouetteType.Crease |
            Rhino.Geometry.SilhouetteType.Boundary,
            new Point3d(0, 0, 100),
            _Globals.tol, _Globals.angle_tol_radians);

        // Projection along -Z onto world XY flattens every curve to Z=0 and keeps its X and Y.
        var final_xform = Transform.ProjectAlong(Rhino.Geometry.Plane.WorldXY, -Vector3d.ZAxis);

        var curves = new List<Curve>();

        var outer_bb = BoundingBox.Unset;

        Brep plane_brep = null;
        if (silhouettes == null)
        {
            RhinoApp.WriteLine("Unable to compute silhouettes.");
        }
        else
        {
            foreach (var s in silhouettes)
            {
                Curve c = s.Curve.Duplicate() as Curve;
                c.Transform(final_xform);

                var bb = c.GetBoundingBox(true);
                // BoundingBox.Unset means no curve has been seen yet, so the first curve's box
                // starts the union.
                if (outer_bb.Equals(BoundingBox.Unset))
                {
                    outer_bb = bb;
                }
                else
                {
                    outer_bb = BoundingBox.Union(outer_bb, bb);
                }

                curves.Add(c);
            }
        }

        outer_bb.Inflate(10.0, 10.0, 0.0);

        plane_brep = new PlaneSurface(Rhino.Geometry.Plane.WorldXY,
            new Interval(outer_bb.Min.X, outer_bb.Max.X),
            new Interval(outer_bb.Min.Y, outer_bb.Max.Y)).ToBrep();

        var splits = plane_brep.Faces[0].Split(curves, _Globals.tol);
        if (splits == null)
        {
            _Globals.DebugAddObject(plane_brep, Color.Empty, "plane_brep");
            _Globals.DebugAddObjects(curves, Color.Empty, "silhouettes");
            RhinoApp.WriteLine("Error: Unable to split faces.");
        }
        else
        {
            for (int i = 0; i < splits.Faces.Count; i++)
            {
                // Every curve lies at least 10 inside the rectangle, so a face whose box exactly
                // equals the inflated box is the frame around the outline; only the first such
                // face is removed.
                if (splits.Faces[i].GetBoundingBox(true).Equals(outer_bb))
                {
                    splits.Faces.RemoveAt(i);
                    break;
                }
            }
        }

        // If the split failed, splits is null here and null is returned.
        splits?.MergeCoplanarFaces(_Globals.tol);

        return splits;
    }
}
