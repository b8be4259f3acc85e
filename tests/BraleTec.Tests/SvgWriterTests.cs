/*
 * Exercises SvgWriter and SvgBrep. It covers page size conversion from document units and the Y
 * flip from model to page. It also checks how circles and arcs become SVG arc commands with their
 * flags, that a face lying under another one is hidden, and how DrawCurve turns width and colour
 * into stroke and fill attributes.
 */
using System;
using System.Drawing;
using BraleTec.Example;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace BraleTec.Tests
{
    public class SvgWriterTests
    {
        [Fact]
        public void FeetAreWrittenInInchesAndMetersInMillimetres()
        {
            var feet = new SvgWriter(2, 1, UnitSystem.Feet, "");
            var meters = new SvgWriter(2, 1, UnitSystem.Meters, "");

            Assert.Equal("24in", feet.SvgElement.GetAttribute("width"));
            Assert.Equal("12in", feet.SvgElement.GetAttribute("height"));
            Assert.Equal("2000mm", meters.SvgElement.GetAttribute("width"));
            Assert.Equal("1000mm", meters.SvgElement.GetAttribute("height"));
        }

        [Fact]
        public void YIsFlippedAgainstThePageHeight()
        {
            var svg = new SvgWriter(50, 100, UnitSystem.Millimeters, "");

            // With page height 100, model y 10 and 20 map to 100 − 10 = 90 and 100 − 20 = 80,
            // while X is unchanged.
            Assert.Equal("M0,90L5,80", svg.CurveToSvgPath(new LineCurve(new Point3d(0, 10, 0), new Point3d(5, 20, 0))));
        }

        [Fact]
        public void FullCircleBecomesTwoHalfArcs()
        {
            var svg = new SvgWriter(100, 100, UnitSystem.Millimeters, "");

            var path = svg.CurveToSvgPath(new ArcCurve(new Circle(new Point3d(50, 50, 0), 10)));

            // A single SVG arc cannot start and end at the same point, so the circle becomes two
            // half arcs through (60, 50).
            Assert.EndsWith("M40,50A10,10,0,0,1,60,50A10,10,0,0,1,40,50Z", path);
        }

        [Fact]
        public void MinorAndMajorArcsGetTheirLargeArcAndSweepFlags()
        {
            var svg = new SvgWriter(100, 100, UnitSystem.Millimeters, "");
            var plane = new Plane(new Point3d(50, 50, 0), Vector3d.ZAxis);
            var clockwise = plane;
            // Flipping the plane reverses the arc direction, so the last two arcs expect sweep
            // flag 1.
            clockwise.Flip();

            // The quarter arc ends at model (50, 60), which the Y flip puts at (50, 40).
            Assert.EndsWith("A10,10,0,0,0,50,40", svg.CurveToSvgPath(new ArcCurve(new Arc(plane, 10, Math.PI / 2))));
            Assert.EndsWith("A10,10,0,1,0,50,60", svg.CurveToSvgPath(new ArcCurve(new Arc(plane, 10, Math.PI * 1.5))));
            Assert.EndsWith("A10,10,0,0,1,60,50", svg.CurveToSvgPath(new ArcCurve(new Arc(clockwise, 10, Math.PI / 2))));
            Assert.EndsWith("A10,10,0,1,1,40,50", svg.CurveToSvgPath(new ArcCurve(new Arc(clockwise, 10, Math.PI * 1.5))));
        }

        [Fact]
        public void UnobstructedSlopedFaceIsVisibleAndTheFloorBelowItHidden()
        {
            var roof = Host.Planar(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 5), new Point3d(0, 10, 5) });
            // The floor at z = −1 lies straight under the roof, so only the roof should be
            // returned.
            roof.Append(Host.Planar(Host.Rect(0, 0, 10, 10, -1)));

            Assert.Equal(5, Assert.Single(new SvgBrep(roof).GetVisibleFaces()).Elevation, 6);
        }

        [Fact]
        public void StrokeAndFillFollowWidthAndColour()
        {
            var svg = new SvgWriter(100, 100, UnitSystem.Millimeters, "");
            var line = new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 1, 0));

            // Zero width or a fully transparent colour drops the stroke, while a negative width
            // gives a black 0pt stroke.
            Assert.False(svg.DrawCurve(line, Color.Red, 0, Color.Empty).HasAttribute("stroke"));
            Assert.False(svg.DrawCurve(line, Color.FromArgb(0, Color.Red), 1, Color.Empty).HasAttribute("stroke"));
            var negative = svg.DrawCurve(line, Color.Red, -1, Color.Empty);
            Assert.Equal("black", negative.GetAttribute("stroke"));
            Assert.Equal("0pt", negative.GetAttribute("stroke-width"));
            var partly = svg.DrawCurve(line, Color.FromArgb(128, Color.Red), 0.5f, Color.Empty);
            Assert.Equal("0.5pt", partly.GetAttribute("stroke-width"));
            // Alpha 128 gives 128 / 255 ≈ 0.502, so only the leading digits are checked.
            Assert.StartsWith("0.50", partly.GetAttribute("stroke-opacity"));
            Assert.Equal("none", partly.GetAttribute("fill"));
            Assert.Equal("1", svg.DrawCurve(line, Color.Red, 1, Color.White).GetAttribute("fill-opacity"));
        }
    }
}
