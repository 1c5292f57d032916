/*
 * Converts a single ACadSharp drawing entity into flat 2D shape records and appends them to the
 * matching list on a CadEntityData (Lines, Arcs, Polylines, Circles, Texts, Hatches or Solids).
 * Every coordinate passes through a local wrapper around the shared TransformPoint, with the
 * caller's offset, scale and rotation, and only X and Y are read. The type tests run top to bottom
 * and only the first match applies, so their order matters: Polyline skips PolyfaceMesh so the
 * later mesh branch receives it, and the linear and aligned dimensions are tested before the
 * general Dimension branch. Ellipses, splines and meshes hand their geometry to
 * ApproximateEllipse, EvaluateSpline, ProcessPolyfaceMesh and ProcessMesh.
 */
using ACadSharp.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadConverter.Services;

public static partial class CadConverterService
{
    /// <summary>
    /// Converts one drawing entity into model shapes; entities of a type not matched below, and
    /// invisible ones, add nothing. The offset, scale and rotation parameters feed the local
    /// TransformPoint and TransformAngle, which turn radians into the degrees ArcData holds.
    /// </summary>
    private static void ReadEntity(Entity entity, CadEntityData data, double offsetX, double offsetY, double scaleX, double scaleY, double rotation)
    {
        (double X, double Y) TransformPoint(double x, double y) =>
            CadConverterService.TransformPoint(x, y, offsetX, offsetY, scaleX, scaleY, rotation);
        // Scales the cosine and sine parts of a direction separately, so a mirror flips the angle.
        // For example, angle 0 with scaleX = -1 gives atan2(0, -1) = π, which is 180° before
        // rotation is added.
        double TransformAngle(double angle) =>
            (Math.Atan2(Math.Sin(angle) * scaleY, Math.Cos(angle) * scaleX) + rotation) * 180 / Math.PI;

        // Invisible entities leave before any colour, line weight or geometry is read.
        if (!CadConverterUtils.IsEntityVisible(entity))
            return;

        // Colour and line weight are shared by every branch; the dimension branches may replace
        // the colour per part from their style.
        int color = CadConverterUtils.GetEntityColor(entity);
        double lw = CadConverterUtils.GetEntityLineWeight(entity);

        if (entity is Line line)
        {
            var (x1, y1) = TransformPoint(line.StartPoint.X, line.StartPoint.Y);
            var (x2, y2) = TransformPoint(line.EndPoint.X, line.EndPoint.Y);
            data.Lines.Add(new LineData(x1, y1, x2, y2, color, lw));
        }
        else if (entity is Arc arc)
        {
            var (cx, cy) = TransformPoint(arc.Center.X, arc.Center.Y);
            double startAngle = TransformAngle(arc.StartAngle);
            double endAngle = TransformAngle(arc.EndAngle);
            // A negative product means exactly one axis is mirrored, which reverses the sweep
            // direction. For example, scale (-1, 1) gives -1, so clockwise is true, while (-1, -1)
            // gives 1 and stays counter-clockwise.
            bool clockwise = (scaleX * scaleY) < 0;
            // The radius uses the larger absolute scale, so a non-uniform scale still yields a
            // circular arc. For example, scale (2, -3) multiplies the radius by 3.
            data.Arcs.Add(new ArcData(cx, cy, arc.Radius * Math.Max(Math.Abs(scaleX), Math.Abs(scaleY)), startAngle, endAngle, color, lw, clockwise));
        }
        else if (entity is Ellipse ellipse)
        {
            var points = ApproximateEllipse(ellipse).Select(p => TransformPoint(p.X, p.Y)).ToList();
            // The ellipse counts as closed when its parameter span is a full turn (2π) within
            // 0.01.
            var isClosed = Math.Abs(Math.Abs(ellipse.EndParameter - ellipse.StartParameter) - 2 * Math.PI) < 0.01;
            data.Polylines.Add(new PolylineData(points, isClosed, color, lw));
        }
        else if (entity is Circle circle)
        {
            var (cx, cy) = TransformPoint(circle.Center.X, circle.Center.Y);
            data.Circles.Add(new CircleData(cx, cy, circle.Radius * Math.Max(Math.Abs(scaleX), Math.Abs(scaleY)), color, lw));
        }
        else if (entity is Point point)
        {
            var (x, y) = TransformPoint(point.Location.X, point.Location.Y);
            // A point becomes a circle with a fixed radius of 0.1 that the scale does not change.
            data.Circles.Add(new CircleData(x, y, 0.1, color, lw));
        }
        else if (entity is LwPolyline lwPoly)
        {
            // Each vertex contributes only its location, so every segment comes out as a straight
            // line between vertices.
            var points = lwPoly.Vertices.Select(v => TransformPoint(v.Location.X, v.Location.Y)).ToList();
            data.Polylines.Add(new PolylineData(points, lwPoly.IsClosed, color, lw));
        }
        else if (entity is Polyline poly && entity is not PolyfaceMesh)
        {
            // PolyfaceMesh is excluded in the test above so it reaches the mesh branch near the
            // end.
            var points = poly.Vertices.Select(v => TransformPoint(v.Location.X, v.Location.Y)).ToList();
            data.Polylines.Add(new PolylineData(points, poly.IsClosed, color, lw));
        }
        else if (entity is Spline spline)
        {
            var points = EvaluateSpline(spline).Select(p => TransformPoint(p.X, p.Y)).ToList();
            // A spline that evaluates to fewer than two points adds nothing.
            if (points.Count >= 2)
                data.Polylines.Add(new PolylineData(points, spline.IsClosed, color, lw));
        }
        else if (entity is MText mtext)
        {
            // The MText value is reduced to plain text first, and text that is empty or only
            // whitespace is dropped.
            string plainText = CadConverterUtils.GetMTextPlainText(mtext.Value);
            if (!string.IsNullOrWhiteSpace(plainText))
            {
                var (x, y) = TransformPoint(mtext.InsertPoint.X, mtext.InsertPoint.Y);
                // Only the vertical scale is applied to text height; a mirrored scale keeps it positive.
                data.Texts.Add(new TextData(x, y, plainText, mtext.Height * Math.Abs(scaleY), color));
            }
        }
        else if (entity is TextEntity text)
        {
            // Attribute definitions are text entities but add no text here.
            if (entity is AttributeDefinition) return;

            var (x, y) = TransformPoint(text.InsertPoint.X, text.InsertPoint.Y);
            data.Texts.Add(new TextData(x, y, text.Value, text.Height * Math.Abs(scaleY), color));
        }
        else if (entity is Hatch hatch)
        {
            // Each boundary path becomes one point list, with the points of its edges appended in
            // edge order; edge types other than line, polyline and arc add no points.
            var paths = new List<List<(double X, double Y)>>();
            foreach (var boundaryPath in hatch.Paths)
            {
                var pathPoints = new List<(double X, double Y)>();
                foreach (var edge in boundaryPath.Edges)
                {
                    if (edge is Hatch.BoundaryPath.Line l)
                    {
                        // Both endpoints are added, so an endpoint shared with the next edge
                        // appears twice in a row.
                        pathPoints.Add(TransformPoint(l.Start.X, l.Start.Y));
                        pathPoints.Add(TransformPoint(l.End.X, l.End.Y));
                    }
                    else if (edge is Hatch.BoundaryPath.Polyline p)
                    {
                        foreach (var v in p.Vertices)
                            pathPoints.Add(TransformPoint(v.X, v.Y));
                    }
                    else if (edge is Hatch.BoundaryPath.Arc a)
                    {
                        // Hatch arc angles are read as degrees and converted to radians for the
                        // trigonometry below.
                        double sa = a.StartAngle * Math.PI / 180.0;
                        double ea = a.EndAngle * Math.PI / 180.0;
                        // An end below the start means the arc wraps past zero, so a full turn is
                        // added. For example, 350° to 10° becomes 350° to 370°, a 20° sweep.
                        if (ea < sa) ea += 2 * Math.PI;
                        // Sixteen segments give seventeen points, and both ends of the arc are
                        // included.
                        int seg = 16;
                        for (int i = 0; i <= seg; i++)
                        {
                            // Points are spaced evenly in drawing coordinates and transformed one
                            // by one, so any scale or mirror is applied to each point.
                            double angle = sa + (ea - sa) * i / seg;
                            double px = a.Center.X + a.Radius * Math.Cos(angle);
                            double py = a.Center.Y + a.Radius * Math.Sin(angle);
                            pathPoints.Add(TransformPoint(px, py));
                        }
                    }
                }
                // A path with fewer than three points cannot enclose an area and is left out.
                if (pathPoints.Count >= 3)
                    paths.Add(pathPoints);
            }

            // A hatch with no usable path adds nothing.
            if (paths.Count > 0)
            {
                // A null pattern or null name gives false; ToUpper makes the match on SOLID ignore
                // case.
                bool isSolid = hatch.Pattern?.Name?.ToUpper() == "SOLID";
                data.Hatches.Add(new HatchData(paths, color, isSolid));
            }
        }
        else if (entity is Solid solid)
        {
            var p1 = TransformPoint(solid.FirstCorner.X, solid.FirstCorner.Y);
            var p2 = TransformPoint(solid.SecondCorner.X, solid.SecondCorner.Y);
            var p3 = TransformPoint(solid.ThirdCorner.X, solid.ThirdCorner.Y);
            var corners = new List<(double X, double Y)> { p1, p2, p3 };
            // When the fourth corner equals the third within 0.001 in both X and Y, the shape is a
            // triangle and the repeated corner is left out. Otherwise the outline runs first,
            // second, fourth, third corner, so the fourth goes before the third.
            if (Math.Abs(solid.FourthCorner.X - solid.ThirdCorner.X) > 0.001 || Math.Abs(solid.FourthCorner.Y - solid.ThirdCorner.Y) > 0.001)
                corners.Insert(2, TransformPoint(solid.FourthCorner.X, solid.FourthCorner.Y));

            data.Solids.Add(new SolidData(corners, color));
        }
        else if (entity is Face3D face3d)
        {
            var p1 = TransformPoint(face3d.FirstCorner.X, face3d.FirstCorner.Y);
            var p2 = TransformPoint(face3d.SecondCorner.X, face3d.SecondCorner.Y);
            var p3 = TransformPoint(face3d.ThirdCorner.X, face3d.ThirdCorner.Y);
            var corners = new List<(double X, double Y)> { p1, p2, p3 };
            // Unlike Solid, a distinct fourth corner is appended last, so the order stays first,
            // second, third, fourth.
            if (Math.Abs(face3d.FourthCorner.X - face3d.ThirdCorner.X) > 0.001 || Math.Abs(face3d.FourthCorner.Y - face3d.ThirdCorner.Y) > 0.001)
                corners.Add(TransformPoint(face3d.FourthCorner.X, face3d.FourthCorner.Y));

            data.Solids.Add(new SolidData(corners, color));
        }
        else if (entity is DimensionLinear dimLinear)
        {
            var defPoint = TransformPoint(dimLinear.DefinitionPoint.X, dimLinear.DefinitionPoint.Y);
            var p1 = TransformPoint(dimLinear.FirstPoint.X, dimLinear.FirstPoint.Y);
            var p2 = TransformPoint(dimLinear.SecondPoint.X, dimLinear.SecondPoint.Y);

            double rot = dimLinear.Rotation;

            // Dimension parts take their colours from the dimension style, and the entity colour
            // is used when there is no style.
            int dimLineColor = dimLinear.Style?.DimensionLineColor.Index ?? color;
            int extLineColor = dimLinear.Style?.ExtensionLineColor.Index ?? color;
            int textColor = dimLinear.Style?.TextColor.Index ?? color;

            // Colour index 0 (ByBlock in the AutoCAD colour index) falls back to the entity's own
            // colour.
            if (dimLineColor == 0) dimLineColor = color;
            if (extLineColor == 0) extLineColor = color;
            if (textColor == 0) textColor = color;

            // Rotations are in radians, which the comparison with π/2 below depends on.
            double totalRot = rotation + rot;

            // Within 0.1 rad of ±90° or ±270° the dimension is drawn as vertical: the dimension
            // line sits at defPoint.X and spans p1.Y to p2.Y, with horizontal extension lines. Any
            // other angle is drawn horizontally. For example, totalRot 1.55 differs from π/2 by
            // about 0.02, so it is drawn vertical.
            if (Math.Abs(Math.Abs(totalRot) - Math.PI / 2) < 0.1 || Math.Abs(Math.Abs(totalRot) - 3 * Math.PI / 2) < 0.1)
            {
                data.Lines.Add(new LineData(defPoint.X, p1.Y, defPoint.X, p2.Y, dimLineColor));
                data.Lines.Add(new LineData(p1.X, p1.Y, defPoint.X, p1.Y, extLineColor));
                data.Lines.Add(new LineData(p2.X, p2.Y, defPoint.X, p2.Y, extLineColor));
            }
            else
            {
                data.Lines.Add(new LineData(p1.X, defPoint.Y, p2.X, defPoint.Y, dimLineColor));
                data.Lines.Add(new LineData(p1.X, p1.Y, p1.X, defPoint.Y, extLineColor));
                data.Lines.Add(new LineData(p2.X, p2.Y, p2.X, defPoint.Y, extLineColor));
            }

            double m = dimLinear.Measurement;
            if (m > 0)
            {
                var tm = TransformPoint(dimLinear.TextMiddlePoint.X, dimLinear.TextMiddlePoint.Y);
                // F0 rounds the measurement to a whole number with no decimals.
                string textStr = m.ToString("F0");
                double height = dimLinear.Style?.TextHeight ?? 2.5;
                double scale = dimLinear.Style?.ScaleFactor ?? 100.0;
                // A style height under 10 is multiplied by the scale factor, and 10 or more is
                // used as it is. For example, 2.5 with factor 100 gives 250. The result ignores
                // scaleX and scaleY.
                double textHeight = height < 10 ? height * scale : height;
                // A height of zero or less, for example from a zero scale factor, falls back to
                // 150.
                if (textHeight <= 0) textHeight = 150;
                data.Texts.Add(new TextData(tm.X, tm.Y, textStr, textHeight, textColor));
            }
        }
        else if (entity is DimensionAligned dimAligned)
        {
            var defPoint = TransformPoint(dimAligned.DefinitionPoint.X, dimAligned.DefinitionPoint.Y);
            var p1 = TransformPoint(dimAligned.FirstPoint.X, dimAligned.FirstPoint.Y);
            var p2 = TransformPoint(dimAligned.SecondPoint.X, dimAligned.SecondPoint.Y);

            int dimLineColor = dimAligned.Style?.DimensionLineColor.Index ?? color;
            int extLineColor = dimAligned.Style?.ExtensionLineColor.Index ?? color;
            int textColor = dimAligned.Style?.TextColor.Index ?? color;

            if (dimLineColor == 0) dimLineColor = color;
            if (extLineColor == 0) extLineColor = color;
            if (textColor == 0) textColor = color;

            // The unit vector along the measured points and its left normal (-ny, nx) place the
            // dimension line parallel to p1 to p2.
            double vX = p2.X - p1.X;
            double vY = p2.Y - p1.Y;
            double len = Math.Sqrt(vX * vX + vY * vY);
            // When the two points coincide, no lines are drawn, though the measurement text below
            // can still be added.
            if (len > 0)
            {
                double nx = vX / len;
                double ny = vY / len;
                double vecX = defPoint.X - p1.X;
                double vecY = defPoint.Y - p1.Y;
                double perpX = -ny;
                double perpY = nx;
                // dot is the signed distance from the measured line to the definition point along
                // the normal. For example, with p1 (0,0), p2 (10,0) and def (5,3): the normal is
                // (0,1), dot is 3, and the dimension line runs from (0,3) to (10,3).
                double dot = vecX * perpX + vecY * perpY;
                
                double d1x = p1.X + perpX * dot;
                double d1y = p1.Y + perpY * dot;
                double d2x = p2.X + perpX * dot;
                double d2y = p2.Y + perpY * dot;

                data.Lines.Add(new LineData(d1x, d1y, d2x, d2y, dimLineColor));
                data.Lines.Add(new LineData(p1.X, p1.Y, d1x, d1y, extLineColor));
                data.Lines.Add(new LineData(p2.X, p2.Y, d2x, d2y, extLineColor));
            }

            double m = dimAligned.Measurement;
            if (m > 0)
            {
                var tm = TransformPoint(dimAligned.TextMiddlePoint.X, dimAligned.TextMiddlePoint.Y);
                string textStr = m.ToString("F0");
                double height = dimAligned.Style?.TextHeight ?? 2.5;
                double scale = dimAligned.Style?.ScaleFactor ?? 100.0;
                double textHeight = height < 10 ? height * scale : height;
                if (textHeight <= 0) textHeight = 150;
                data.Texts.Add(new TextData(tm.X, tm.Y, textStr, textHeight, textColor));
            }
        }
        else if (entity is Dimension dimension)
        {
            // Other dimension types add only their measurement text, using the same height rules
            // as above; no lines are drawn.
            var tm = TransformPoint(dimension.TextMiddlePoint.X, dimension.TextMiddlePoint.Y);
            double m = dimension.Measurement;
            int textColor = dimension.Style?.TextColor.Index ?? color;
            if (textColor == 0) textColor = color;
            if (m > 0)
            {
                string textStr = m.ToString("F0");
                double height = dimension.Style?.TextHeight ?? 2.5;
                double scale = dimension.Style?.ScaleFactor ?? 100.0;
                double textHeight = height < 10 ? height * scale : height;
                if (textHeight <= 0) textHeight = 150;
                data.Texts.Add(new TextData(tm.X, tm.Y, textStr, textHeight, textColor));
            }
        }
        else if (entity is Leader leader)
        {
            // Consecutive leader vertices become separate line records; a leader with fewer than
            // two vertices adds nothing.
            var points = leader.Vertices.Select(v => TransformPoint(v.X, v.Y)).ToList();
            if (points.Count >= 2)
            {
                for (int i = 0; i < points.Count - 1; i++)
                {
                    data.Lines.Add(new LineData(points[i].X, points[i].Y, points[i + 1].X, points[i + 1].Y, color));
                }
            }
        }
        else if (entity is MLine mline)
        {
            // Only each vertex position is read, so a multiline becomes one line per segment
            // between consecutive vertices.
            var vertices = mline.Vertices.ToList();
            if (vertices.Count >= 2)
            {
                for (int i = 0; i < vertices.Count - 1; i++)
                {
                    var p1 = TransformPoint(vertices[i].Position.X, vertices[i].Position.Y);
                    var p2 = TransformPoint(vertices[i + 1].Position.X, vertices[i + 1].Position.Y);
                    data.Lines.Add(new LineData(p1.X, p1.Y, p2.X, p2.Y, color));
                }
            }
        }
        else if (entity is PolyfaceMesh mesh)
        {
            // The local TransformPoint is passed along so the mesh helpers apply the same offset,
            // scale and rotation as every other branch.
            ProcessPolyfaceMesh(mesh, data, color, TransformPoint);
        }
        else if (entity is Mesh meshEnt)
        {
            ProcessMesh(meshEnt, data, color, TransformPoint);
        }
    }
}
