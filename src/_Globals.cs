/*
 * Holds the shared tolerances, the Rhino document handle and a debug switch, and adds geometry to
 * that document. AddObject puts geometry on the document's current layer, applying a color and a
 * name only when they are given. The debug overloads do nothing unless DEBUG is true. Otherwise
 * they forward to AddObject, except the point overload, which adds the point directly. doc and
 * DEBUG are plain static fields, so a caller sets doc before anything can be added.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BraleTec;

public static class _Globals
{
    public static void AddObject(GeometryBase geometry)
    {
        AddObject(geometry, Color.Empty, null);
    }

    public static void AddObject(GeometryBase geometry, System.Drawing.Color color)
    {
        AddObject(geometry, color, null);
    }

    public static void AddObject(GeometryBase geometry, System.Drawing.Color color, string name)
    {
        // With no document set, the object is skipped and a message is printed instead.
        if (doc is null)
        {
            RhinoApp.WriteLine("DebugAddObject failed; doc is null");
            return;
        }

        var attributes = new ObjectAttributes();
        attributes.LayerIndex = doc.Layers.CurrentLayerIndex;

        // Color.Empty means no color was given, so the object keeps the color its layer supplies.
        if (color != Color.Empty)
        {
            attributes.ColorSource = ObjectColorSource.ColorFromObject;
            attributes.ObjectColor = color;
        }

        // Null, empty or whitespace names leave the object without a name.
        if (!string.IsNullOrWhiteSpace(name))
        {
            attributes.Name = name;
        }

        doc.Objects.Add(geometry, attributes);
    }

    public static void DebugAddObject(GeometryBase geometry)
    {
        DebugAddObject(geometry, Color.Empty, "");
    }

    /// <summary>
    /// Adds the point with default attributes, bypassing AddObject's layer, color and name
    /// handling.
    /// </summary>
    public static void DebugAddObject(Point3d pt)
    {
        if (!DEBUG)
        {
            return;
        }

        doc.Objects.AddPoint(pt);
    }

    public static void DebugAddObjects(IEnumerable<GeometryBase> geometries)
    {
        foreach (var geometry in geometries)
        {
            DebugAddObject(geometry);
        }
    }

    public static void DebugAddObjects(IEnumerable<GeometryBase> geometries, Color color, string name)
    {
        foreach (var geometry in geometries)
        {
            DebugAddObject(geometry, color, name);
        }
    }

    public static void DebugAddObjects(IEnumerable<Brep> geometries, Color color, string name)
    {
        foreach (var geometry in geometries)
        {
            DebugAddObject(geometry, color, name);
        }
    }

    public static void DebugAddObjects(IEnumerable<Curve> geometries, Color color, string name)
    {
        foreach (var geometry in geometries)
        {
            DebugAddObject(geometry, color, name);
        }
    }

    public static void DebugAddObjects(IEnumerable<Brep> geometries)
    {
        foreach (var geometry in geometries)
        {
            DebugAddObject(geometry);
        }
    }


    public static void DebugAddObject(GeometryBase geometry, Color color)
    {
        DebugAddObject(geometry, color, "");
    }

    public static void DebugAddObject(GeometryBase geometry, Color color, string name)
    {
        if (!DEBUG)
        {
            return;
        }

        AddObject(geometry, color, name);
    }

    /// <summary>
    /// Distance tolerance for Boolean operations, splits, grouping floor heights and coincidence
    /// checks.
    /// </summary>
    public static readonly double tol = 0.01;
    /// <summary>
    /// Largest area difference for two breps to still count as coincident.
    /// </summary>
    public static readonly double area_tol = 0.1;
    /// <summary>
    /// Angle tolerance in radians, passed to the silhouette computation.
    /// </summary>
    public static readonly double angle_tol_radians = 0.001;
    /// <summary>
    /// Target document for all added objects; it stays null until a caller assigns it.
    /// </summary>
    public static RhinoDoc doc = null;
    /// <summary>
    /// When true, turns on every debug drawing call.
    /// </summary>
    public static bool DEBUG = false;
}
