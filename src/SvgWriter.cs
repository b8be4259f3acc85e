/*
 * Builds an SVG document in memory and turns Rhino curves and brep faces into SVG path elements.
 * The constructor picks a factor that converts document units to inches, millimeters or
 * centimeters. It then writes the XML declaration, the DOCTYPE, a comment and a root svg element
 * sized to the scaled page. Drawing calls pass geometry through CurveToSvgPath, which scales each
 * point, flips Y against the page height and emits move, line, arc and cubic commands;
 * SetAttributes then adds stroke and fill. Elements go under the root or under a group from
 * CreateGroup, and ToString serializes the document as indented text.
 */
using Rhino;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace BraleTec
{
  /// <summary>
  /// Page width and height are fixed in the constructor, and every later coordinate is flipped
  /// against that height, so all drawing must happen after construction.
  /// </summary>
  internal class SvgWriter : XmlDocument
  {
    /// <summary>
    /// Construct new XmlDocument ready for writing Scalable Vector Graphics (SVG) data
    /// </summary>
    /// <param name="pageWidth">Width of clipping region in document units</param>
    /// <param name="pageHeight">Height of clipping region in document units</param>
    /// <param name="rhinoUnitSystem">Document units</param>
    public SvgWriter(double pageWidth, double pageHeight, UnitSystem rhinoUnitSystem, string comment)
    {
      // Feet are written as inches with a factor of 12, so a 2 ft page becomes 24in. Inches,
      // millimeters and centimeters pass through with a factor of 1.
      switch (rhinoUnitSystem)
      {
        case UnitSystem.Inches:
          m_unit_conversion_factor = 1.0;
          SvgUnitSystemName = "in";
          m_svg_unit_system = UnitSystem.Inches;
          break;
        case UnitSystem.Feet:
          m_unit_conversion_factor = 12.0;
          SvgUnitSystemName = "in";
          m_svg_unit_system = UnitSystem.Inches;
          break;
        case UnitSystem.Millimeters:
          m_unit_conversion_factor = 1.0;
          SvgUnitSystemName = "mm";
          m_svg_unit_system = UnitSystem.Millimeters;
          break;
        case UnitSystem.Centimeters:
          m_unit_conversion_factor = 1.0;
          SvgUnitSystemName = "cm";
          m_svg_unit_system = UnitSystem.Centimeters;
          break;
        // Any other unit is converted to millimeters, so meters give a factor of 1000.
        // m_svg_unit_system keeps its field default of Millimeters here.
        default:
          // no SVG equivalents to other rhino unit systems, so we scale-back units upon saving
          m_unit_conversion_factor = RhinoMath.UnitScale(rhinoUnitSystem, UnitSystem.Millimeters);
          SvgUnitSystemName = "mm";
          break;
      }
      // the width and height of the page
      m_width = Scale(pageWidth);
      m_height = Scale(pageHeight);

      // XML declaration and DOCTYPE
      AppendChild(CreateXmlDeclaration("1.0", "UTF-8", "no"));
      // With no resolver, the document does not try to fetch external resources such as the DTD
      // named in the DOCTYPE.
      XmlResolver = null;
      AppendChild(CreateDocumentType("svg", "-//W3C//DTD SVG 1.1//EN",
        "http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd", null));

      // Root svg element
      m_svg_root = CreateElement("svg", "http://www.w3.org/2000/svg");
      // The comment node is appended before the root, so it sits between the DOCTYPE and the svg
      // element.
      AppendChild(CreateComment(comment));
      AppendChild(this.m_svg_root);
      this.AppendAttribute(m_svg_root, "version", "1.1");
      this.AppendAttribute(m_svg_root, "width", string.Format(CultureInfo.InvariantCulture, "{0}{1}", m_width, SvgUnitSystemName));
      this.AppendAttribute(m_svg_root, "height", string.Format(CultureInfo.InvariantCulture, "{0}{1}", m_height, SvgUnitSystemName));
      // viewBox uses bare numbers equal to the unit-suffixed width and height, so one user unit is
      // one SVG unit. A 210 by 297 mm page gives width 210mm and viewBox "0 0 210 297".
      this.AppendAttribute(m_svg_root, "viewBox", string.Format(CultureInfo.InvariantCulture, "0 0 {0} {1}", m_width, m_height));
      this.AppendAttribute(m_svg_root, "enable-background", string.Format(CultureInfo.InvariantCulture, "new 0 0 {0} {1}", m_width, m_height));
      this.AppendAttribute(m_svg_root, "xml:space", "preserve");
    }
    /// <summary>
    /// Gets the root SVG element, which is a wrapper for all SVG objects.
    /// </summary>
    public XmlElement SvgElement
    {
      get { return m_svg_root; }
    }

    /// <summary>
    /// Holds "in", "mm" or "cm", as chosen by the constructor's switch.
    /// </summary>
    public string SvgUnitSystemName { get; private set; }


    /// <summary>
    /// Takes finished path data as is, with no scaling or flipping, and always appends the element
    /// to the root.
    /// </summary>
    public XmlElement WritePath(string path, System.Drawing.Color strokeColor, float strokeWidth, Color fillColor)
    {
      var path_element = CreateElement("path", this.DocumentElement.NamespaceURI);
      var attr_path = CreateAttribute("d");
      attr_path.Value = path;
      path_element.Attributes.Append(attr_path);
      SetAttributes(path_element, strokeColor, strokeWidth, fillColor);
      m_svg_root.AppendChild(path_element);
      return path_element;
    }

    /// <summary>
    /// A null parent means the root svg element.
    /// </summary>
    private void Append(XmlElement childElement, XmlElement parentElement)
    {
      if (parentElement == null)
        m_svg_root.AppendChild(childElement);
      else
        parentElement.AppendChild(childElement);
    }

    /// <summary>
    /// Creates an SVG group element.
    /// </summary>
    public XmlElement CreateGroup(XmlElement parentElement)
    {
      var group = CreateElement("g", DocumentElement.NamespaceURI);
      Append(group, parentElement);
      return group;
    }

    /// <summary>
    /// Draw one Curve into the Scalable Vector Graphics document.
    /// </summary>
    public XmlElement DrawCurve(Curve curve, System.Drawing.Color strokeColor, float strokeWidth, System.Drawing.Color fillColor)
    {
      return DrawCurve(curve, strokeColor, strokeWidth, fillColor, null);
    }

    /// <summary>
    /// Draw one Curve into the Scalable Vector Graphics document.
    /// </summary>
    public XmlElement DrawCurve(Curve curve, System.Drawing.Color strokeColor, float strokeWidth, System.Drawing.Color fillColor, XmlElement parentElement)
    {
      var path_element = CurveToPathElement(curve, strokeColor, strokeWidth, fillColor);
      Append(path_element, parentElement);
      // Keeps the stroke width constant under any transform applied to the element or its groups.
      // DrawBrepFace does not set this.
      path_element.SetAttribute("vector-effect", "non-scaling-stroke");
      SetAttributes(path_element, strokeColor, strokeWidth, fillColor);
      return path_element;
    }

    /// <summary>
    /// Draw one BrepFace into the SVG.
    /// </summary>
    /// <param name="face"></param>
    public XmlElement DrawBrepFace(BrepFace face, System.Drawing.Color strokeColor, float strokeWidth, System.Drawing.Color fillColor)
    {
      return DrawBrepFace(face, strokeColor, strokeWidth, fillColor, null);
    }
    /// <summary>
    /// Draw one BrepFace into the SVG.
    /// </summary>
    /// <param name="face"></param>
    public XmlElement DrawBrepFace(BrepFace face, System.Drawing.Color strokeColor, float strokeWidth, System.Drawing.Color fillColor, XmlElement parentElement)
    {
      // All loops of the face share one path element; each loop's subpath starts with its own M
      // command.
      var path_element = BrepFaceToPathElement(face, strokeColor, strokeWidth, fillColor);
      Append(path_element, parentElement);
      return path_element;
    }

    /// <summary>
    /// Return SVG into string.
    /// </summary>
    public override string ToString()
    {
      XmlWriterSettings xws = new XmlWriterSettings();
      xws.Indent = true;
      using (StringWriter sw = new StringWriter())
      {
        using (XmlWriter xw = XmlWriter.Create(sw, xws))
        {
          WriteTo(xw);
          // The writer is flushed before the builder is read, so buffered output is included in
          // the returned string.
          xw.Flush();
          return sw.GetStringBuilder().ToString();
        }
      }
    }

    #region Helper Functions
    /// <summary>
    /// Append an attribute to an element.
    /// </summary>
    public XmlAttribute AppendAttribute(XmlElement element, string name, string value)
    {
      var attribute = CreateAttribute(name);
      attribute.Value = value;
      element.Attributes.Append(attribute);
      return attribute;
    }

    /// <summary>
    /// Append an attribute to an element.
    /// </summary>
    public XmlAttribute AppendAttribute(XmlElement element, string name, string value, string namespaceUri)
    {
      var attribute = CreateAttribute(name, namespaceUri);
      attribute.Value = value;
      element.Attributes.Append(attribute);
      return attribute;
    }

    /// <summary>
    /// Append an attribute to an element.
    /// </summary>
    public XmlAttribute AppendAttribute(XmlElement element, string name, double value)
    {
      // The invariant culture keeps the decimal separator a dot in every locale.
      return AppendAttribute(element, name, value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Append an attribute to an element.
    /// </summary>
    public XmlAttribute AppendAttribute(XmlElement element, string name, double value, string namespaceUri)
    {
      return AppendAttribute(element, name, value.ToString(CultureInfo.InvariantCulture), namespaceUri);
    }

    /// <summary>
    /// SVG's Y axis points down, so Y is mirrored about the page height, which is already in SVG
    /// units. Points must be scaled first: with a height of 297, y = 10 becomes 287. Z is dropped.
    /// </summary>
    private Point2d LocalCoordinate(Point2d p)
    {
      return new Point2d(p.X, m_height - p.Y);
    }
    private Point2d LocalCoordinate(Point3d p)
    {
      return new Point2d(p.X, m_height - p.Y);
    }

    /// <summary>
    /// Multiplies by the constructor's factor, taking document units to SVG units.
    /// </summary>
    public double Scale(double val)
    {
      return val * m_unit_conversion_factor;
    }
    public Point3d Scale(Point3d val)
    {
      return val * m_unit_conversion_factor;
    }

    public Point2d Scale(Point2d val)
    {
      return val * m_unit_conversion_factor;
    }

    /// <summary>
    /// Uses a separate conversion from any unit system straight into the SVG unit system and
    /// ignores m_unit_conversion_factor.
    /// </summary>
    public double ScaleFrom(double val, UnitSystem fromUnitSystem)
    {
      var conversion = RhinoMath.UnitScale(fromUnitSystem, m_svg_unit_system);
      return val * conversion;
    }

    private XmlElement BrepFaceToPathElement(BrepFace face, System.Drawing.Color strokeColor, float strokeWidth, Color fillColor)
    {
      var path_element = CreateElement("path", DocumentElement.NamespaceURI);
      string path = "";
      // Paths are joined with no separator; this relies on each one starting with M.
      for (int i = 0; i < face.Loops.Count; i++)
      {
        BrepLoop loop = face.Loops[i];
        path += CurveToSvgPath(loop.To3dCurve());
      }
      var attr_path = CreateAttribute("d");
      attr_path.Value = path;
      path_element.Attributes.Append(attr_path);

      SetAttributes(path_element, strokeColor, strokeWidth, fillColor);
      return path_element;
    }

    /// <summary>
    /// Convert a Curve object to its equivalent path data string.
    /// </summary>
    public string CurveToSvgPath(Curve curve)
    {
      // Segments are handled one at a time, so a polycurve can mix line, arc and cubic commands in
      // one path.
      var segs = curve.DuplicateSegments();
      var path = new StringBuilder();
      // The path opens at the curve start; each segment command then continues from the previous
      // segment's end.
      var start = LocalCoordinate(Scale(curve.PointAtStart));

      path.Append(string.Format(CultureInfo.InvariantCulture, "M{0},{1}", start.X, start.Y));
      foreach (var seg in segs)
      {
        // A straight segment needs only its end point.
        if (seg.IsLinear())
        {
          var end = LocalCoordinate(Scale(seg.PointAtEnd));
          path.Append(string.Format(CultureInfo.InvariantCulture, "L{0},{1}", end.X, end.Y));
        }
        else if (seg.IsCircle())
        {
          // A full circle cannot be one SVG arc command, because its start and end coincide. It is
          // written as a move to the leftmost point and two half arcs, through the rightmost point
          // and back.
          if (!seg.TryGetCircle(out Circle circle)) continue;

          var center = LocalCoordinate(Scale(circle.Center));
          var rad = Scale(circle.Radius);

          path.Append(string.Format(CultureInfo.InvariantCulture, "M{0},{1}", center.X - rad, center.Y));
          path.Append(string.Format(CultureInfo.InvariantCulture, "A{0},{0},0,{1},{2},{3},{4}", rad, 0, 1, center.X + rad, center.Y));
          path.Append(string.Format(CultureInfo.InvariantCulture, "A{0},{0},0,{1},{2},{3},{4}", rad, 0, 1, center.X - rad, center.Y));
        }
        else if (seg.IsArc())
        {
          if (!seg.TryGetArc(out Arc arc)) continue;

          var sweepFlag = 0;
          var arcFlag = 0;

          // Despite the name, toMid points from the start to the center. Only the Z of the cross
          // product is read, so the arc is judged as seen in the XY plane. For a counterclockwise
          // quarter arc from (1,0) to (0,1) around the origin, Z = -1, so sweep stays 0 and
          // large-arc stays 0.
          var toMid = arc.Center - arc.StartPoint;
          var toEnd = arc.EndPoint - arc.StartPoint;

          var sign = Vector3d.CrossProduct(toMid, toEnd);
          if (sign.Z > 0)
          {
            sweepFlag = 1;
          }

          // Beyond 180 degrees the center lies on the other side of the chord from the sweep
          // direction, so the large-arc flag is set and the sweep flag inverted.
          if (Math.Abs(arc.AngleDegrees) > 180.0)
          {
            arcFlag = 1;
            sweepFlag = Math.Abs(sweepFlag - 1);
          }

          var end = LocalCoordinate(Scale(arc.EndPoint));
          path.Append(string.Format(CultureInfo.InvariantCulture, "A{0},{0},0,{1},{2},{3},{4}", Scale(arc.Radius), arcFlag, sweepFlag, end.X, end.Y));
        }
        else
        {
          // Any other segment is approximated by cubic Bezier spans using the given tolerances.
          var bzs = BezierCurve.CreateCubicBeziers(seg, 0.001, 0.1);
          foreach (var bz in bzs)
          {
            // Only spans with four control vertices are written; any others are skipped.
            if (bz.ControlVertexCount == 4)
            {
              path.Append("C");
              // Vertex 0 is the current pen position, so the C command takes vertices 1 to 3. Each
              // pair ends with a space.
              for (int i = 1; i < bz.ControlVertexCount; i++)
              {
                var cvi = LocalCoordinate(Scale(bz.GetControlVertex2d(i)));
                path.Append(string.Format(CultureInfo.InvariantCulture, "{0},{1} ", cvi.X, cvi.Y));
              }
            }
          }
        }
      }

      // Closed curves end with Z, which joins back to the last M.
      if (curve.IsClosed) path.Append("Z");
      return path.ToString();
    }

    /// <summary>
    /// Adds strokeColor, fill and stroke-width to an element.
    /// </summary>
    private XmlElement SetAttributes(XmlElement elem, System.Drawing.Color strokeColor, float strokeWidth, Color fillColor)
    {
      // Stroke attributes
      if (strokeWidth != 0 && strokeColor.A != 0)
      {
        // Black is the default stroke for a negative width, which also writes a width of 0pt. A
        // positive width uses strokeColor instead, lowercased.
        XmlAttribute attrstroke = CreateAttribute("stroke");
        attrstroke.Value = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.Black).ToLower();
        if (strokeWidth > 0) attrstroke.Value = System.Drawing.ColorTranslator.ToHtml(strokeColor).ToLower();
        elem.Attributes.Append(attrstroke);

        XmlAttribute attrstrokeWidth = CreateAttribute("stroke-width");
        // The width carries a pt suffix, so it does not follow the document's unit system.
        float width = strokeWidth > 0 ? strokeWidth : 0;
        attrstrokeWidth.Value = width.ToString(CultureInfo.InvariantCulture) + "pt";
        elem.Attributes.Append(attrstrokeWidth);

        // Opacity is only written for translucent strokes: an alpha of 128 gives 128/255, about
        // 0.502.
        if (strokeWidth > 0 && strokeColor.A < 255)
        {
          XmlAttribute attrstrokeOpacity = CreateAttribute("stroke-opacity");
          attrstrokeOpacity.Value = (strokeColor.A / 255.0).ToString(CultureInfo.InvariantCulture);
          elem.Attributes.Append(attrstrokeOpacity);
        }
      }

      // Fill attributes
      if (fillColor == System.Drawing.Color.Empty)
      {
        // Only Color.Empty itself gives fill none. A fully transparent color built from ARGB
        // values gets a fill with opacity 0.
        XmlAttribute attrfill = CreateAttribute("fill");
        attrfill.Value = "none";
        elem.Attributes.Append(attrfill);
      }
      else
      {
        XmlAttribute attrfill = CreateAttribute("fill");
        // Unlike the stroke, the fill string is not lowercased.
        attrfill.Value = System.Drawing.ColorTranslator.ToHtml(fillColor);
        elem.Attributes.Append(attrfill);

        AppendAttribute(elem, "fill-opacity", fillColor.A / 255.0);
      }
      return elem;
    }

    /// <summary>
    /// Create an SVG path element from a Curve.
    /// </summary>
    private XmlElement CurveToPathElement(Curve curve, System.Drawing.Color strokeColor, float strokeWidth, Color fillColor)
    {
      var path_element = CreateElement("path", DocumentElement.NamespaceURI);
      var attr_path = CreateAttribute("d");
      attr_path.Value = CurveToSvgPath(curve);
      path_element.Attributes.Append(attr_path);

      SetAttributes(path_element, strokeColor, strokeWidth, fillColor);

      return path_element;
    }

    #endregion

    /// <summary>
    /// Multiplier from document units to SVG units, set once by the constructor.
    /// </summary>
    private double m_unit_conversion_factor = 1.0;
    /// <summary>
    /// Read only by ScaleFrom, as the target of its conversion.
    /// </summary>
    private UnitSystem m_svg_unit_system = UnitSystem.Millimeters;
    private XmlElement m_svg_root;
    /// <summary>
    /// Page size in SVG units; m_height is the mirror line used by LocalCoordinate.
    /// </summary>
    double m_width;
    double m_height;
  }
}
