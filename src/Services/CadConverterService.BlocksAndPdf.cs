/*
 * Flattens block inserts into world-space drawing primitives, and renders the collected primitives
 * onto a single PDF page. ReadBlockEntitiesWithBoundsCheck composes each insert's scale, rotation
 * and offset with its parent's and recurses into nested inserts, passing down resolved ByBlock
 * colour and line weight. ConvertCadToPdf reads the file, tries an Inkscape SVG-to-PDF route when
 * no text has characters above 127, and otherwise draws in-process through DrawEntitiesToPdf.
 * Drawing runs in a fixed order (solids, hatches, lines, circles, arcs, polylines, text), so later
 * kinds paint over earlier ones. The PdfSharpCore font resolver is process-wide state that is set
 * on first in-process conversion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using ACadSharp;
using ACadSharp.Entities;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;
using PdfSharpCore.Pdf;
using Path = System.IO.Path;
using Pen = System.Drawing.Pen;
using Brush = System.Drawing.Brush;

namespace CadConverter.Services
{
    /// <summary>
    /// CAD格式转换服务
    /// </summary>
    public static partial class CadConverterService
    {
        /// <summary>
        /// 递归读取块内实体（带边界检查）
        /// </summary>
        private static void ReadBlockEntitiesWithBoundsCheck(Insert insert, CadEntityData data, int depth, 
            double validMinX, double validMaxX, double validMinY, double validMaxY,
            int? parentColor = null, double? parentLineWeight = null,
            double parentX = 0, double parentY = 0, double parentScaleX = 1, double parentScaleY = 1, double parentRotation = 0)
        {
            // Depth grows by one per nested insert, so content nested more than 10 levels deep is
            // dropped silently, and a block that inserts itself cannot recurse forever.
            if (depth > 10) return;
            
            // An insert without a resolved block definition contributes nothing.
            var block = insert.Block;
            if (block == null) return;

            // Any exception while setting up the transform drops this whole insert but leaves its
            // siblings and the caller untouched.
            try
            {
                // A nested insert is placed by its parent's transform, and the block's base point
                // lands on the insert point.
                var scaleX = parentScaleX * insert.XScale;
                // Scales multiply down the chain: a parent scale of 2 and an insert XScale of 3
                // give 6.
                var scaleY = parentScaleY * insert.YScale;
                // insert.Rotation is treated as degrees and converted to radians here, while
                // parentRotation is already in radians; for example 90 becomes π/2.
                var rotation = parentRotation + insert.Rotation * Math.PI / 180;
                // The insert point lives in the parent block's space, so only the parent transform
                // maps it to world space.
                var (insertX, insertY) = TransformPoint(insert.InsertPoint.X, insert.InsertPoint.Y, parentX, parentY, parentScaleX, parentScaleY, parentRotation);
                // The base point is scaled and rotated with no offset and then subtracted, so it
                // lands on the insert point. Example: base (1,0), scale 2, no rotation gives
                // (2,0); insert (10,5) gives origin (8,5), and block point (1,0) maps to 2+8=10,
                // 5.
                var (baseX, baseY) = TransformPoint(block.BlockEntity.BasePoint.X, block.BlockEntity.BasePoint.Y, 0, 0, scaleX, scaleY, rotation);
                insertX -= baseX;
                insertY -= baseY;
                
                var effectiveInsertColor = CadConverterUtils.GetEntityColor(insert);
                // Colour index 0 means ByBlock: a nested insert takes the parent's resolved
                // colour, while a top-level insert (parentColor null) keeps its own value.
                if (insert.Color.Index == 0 && parentColor.HasValue)
                    effectiveInsertColor = parentColor.Value;
                var effectiveInsertLineWeight = CadConverterUtils.GetEntityLineWeight(insert);
                // Same cascade for line weight: ByBlock inherits the parent's resolved weight when
                // one was passed down.
                if (insert.LineWeight == LineweightType.ByBlock && parentLineWeight.HasValue)
                    effectiveInsertLineWeight = parentLineWeight.Value;

                // These checks run after the origin and scales are known; an insert that fails any
                // of them adds nothing.
                if (!IsValidCoord(insertX) || !IsValidCoord(insertY)) return;
                // Scales under 1e-10 collapse the geometry and scales over 1e6 blow it up, so both
                // reject the insert.
                if (Math.Abs(scaleX) < 1e-10 || Math.Abs(scaleY) < 1e-10) return;
                if (Math.Abs(scaleX) > 1e6 || Math.Abs(scaleY) > 1e6) return;

                // Half the valid window's diagonal caps arc and circle radii. Example: a 300 by
                // 400 window has diagonal 500, so radii must be below 250.
                var viewportDiagonal = Math.Sqrt(Math.Pow(validMaxX - validMinX, 2) + Math.Pow(validMaxY - validMinY, 2));
                var maxReasonableSize = viewportDiagonal / 2;

                foreach (var entity in insert.Block.Entities)
                {
                    // Each entity has its own try, so one bad entity is skipped and the rest of
                    // the block still reads.
                    try
                    {
                        if (!CadConverterUtils.IsEntityVisible(entity)) continue;

                        var entityColor = CadConverterUtils.GetEntityColor(entity);
                        // Index 0 on a child entity means ByBlock, so it takes the insert's
                        // resolved colour.
                        if (entity.Color.Index == 0)
                            entityColor = effectiveInsertColor;
                        var entityLineWeight = CadConverterUtils.GetEntityLineWeight(entity);
                        // Child line weight of ByBlock likewise takes the insert's resolved
                        // weight.
                        if (entity.LineWeight == LineweightType.ByBlock)
                            entityLineWeight = effectiveInsertLineWeight;

                        if (entity is Line line)
                        {
                            // TransformPointSafe returns NaN for out-of-range input, which then
                            // fails IsValidCoord and drops the line.
                            var (x1, y1) = TransformPointSafe(line.StartPoint.X, line.StartPoint.Y, insertX, insertY, scaleX, scaleY, rotation);
                            var (x2, y2) = TransformPointSafe(line.EndPoint.X, line.EndPoint.Y, insertX, insertY, scaleX, scaleY, rotation);
                            if (IsValidCoord(x1) && IsValidCoord(y1) && IsValidCoord(x2) && IsValidCoord(y2))
                                data.Lines.Add(new LineData(x1, y1, x2, y2, entityColor, entityLineWeight));
                        }
                        else if (entity is Arc arc)
                        {
                            var (cx, cy) = TransformPointSafe(arc.Center.X, arc.Center.Y, insertX, insertY, scaleX, scaleY, rotation);
                            // The radius is scaled by |scaleX| alone and must be positive and
                            // under the diagonal cap.
                            var rScaled = arc.Radius * Math.Abs(scaleX);
                            if (IsValidCoord(cx) && IsValidCoord(cy) && rScaled > 0 && rScaled < maxReasonableSize)
                            {
                                // Arc angles are converted from radians to degrees and the total
                                // rotation is added; start π/2 with rotation π/2 gives 180. No
                                // wrapping happens here, because DrawEntitiesToPdf normalises the
                                // sweep.
                                double startAngle = arc.StartAngle * 180 / Math.PI + rotation * 180 / Math.PI;
                                double endAngle = arc.EndAngle * 180 / Math.PI + rotation * 180 / Math.PI;
                                data.Arcs.Add(new ArcData(cx, cy, rScaled, startAngle, endAngle, entityColor, entityLineWeight));
                            }
                        }
                        else if (entity is Circle circle)
                        {
                            var (cx, cy) = TransformPointSafe(circle.Center.X, circle.Center.Y, insertX, insertY, scaleX, scaleY, rotation);
                            var rScaled = circle.Radius * Math.Abs(scaleX);
                            if (IsValidCoord(cx) && IsValidCoord(cy) && rScaled > 0 && rScaled < maxReasonableSize)
                                data.Circles.Add(new CircleData(cx, cy, rScaled, entityColor, entityLineWeight));
                        }
                        else if (entity is LwPolyline lwPoly)
                        {
                            // Vertices are transformed one by one, and invalid ones are dropped
                            // individually rather than discarding the whole polyline.
                            var points = lwPoly.Vertices.Select(v =>
                                TransformPointSafe(v.Location.X, v.Location.Y, insertX, insertY, scaleX, scaleY, rotation))
                                .Where(p => IsValidCoord(p.X) && IsValidCoord(p.Y)).ToList();
                            // At least two surviving points are needed to form a path.
                            if (points.Count >= 2)
                                data.Polylines.Add(new PolylineData(points, lwPoly.IsClosed, entityColor, entityLineWeight));
                        }
                        else if (entity is TextEntity text)
                        {
                            // Attribute definitions are skipped here; the filled-in values come
                            // from insert.Attributes in the loop further down.
                            if (entity is AttributeDefinition)
                                continue;
                            var (tx, ty) = TransformPointSafe(text.InsertPoint.X, text.InsertPoint.Y, insertX, insertY, scaleX, scaleY, rotation);
                            if (IsValidCoord(tx) && IsValidCoord(ty))
                                data.Texts.Add(new TextData(tx, ty, text.Value, text.Height * Math.Abs(scaleY), entityColor));
                        }
                        else if (entity is Solid solid)
                        {
                            var (x1, y1) = TransformPointSafe(solid.FirstCorner.X, solid.FirstCorner.Y, insertX, insertY, scaleX, scaleY, rotation);
                            var (x2, y2) = TransformPointSafe(solid.SecondCorner.X, solid.SecondCorner.Y, insertX, insertY, scaleX, scaleY, rotation);
                            var (x3, y3) = TransformPointSafe(solid.ThirdCorner.X, solid.ThirdCorner.Y, insertX, insertY, scaleX, scaleY, rotation);
                            
                            // Only the first corner's coordinates decide whether the shape is
                            // kept.
                            if (IsValidCoord(x1) && IsValidCoord(y1))
                            {
                                var points = new List<(double X, double Y)> { (x1, y1), (x2, y2), (x3, y3) };
                                var (x4, y4) = TransformPointSafe(solid.FourthCorner.X, solid.FourthCorner.Y, insertX, insertY, scaleX, scaleY, rotation);
                                // A fourth corner within 0.001 of the third makes a triangle. For
                                // example, x3=5 and x4=5.0005 with equal Y gives three points;
                                // otherwise a quad is stored.
                                if (Math.Abs(x4 - x3) > 0.001 || Math.Abs(y4 - y3) > 0.001)
                                    points.Add((x4, y4));
                                
                                data.Solids.Add(new SolidData(points, entityColor));
                            }
                        }
                        else if (entity is Face3D face3D)
                        {
                            // Face3D is treated like Solid: Z is dropped and the face is stored in
                            // Solids, so it is drawn filled.
                            var (x1, y1) = TransformPointSafe(face3D.FirstCorner.X, face3D.FirstCorner.Y, insertX, insertY, scaleX, scaleY, rotation);
                            var (x2, y2) = TransformPointSafe(face3D.SecondCorner.X, face3D.SecondCorner.Y, insertX, insertY, scaleX, scaleY, rotation);
                            var (x3, y3) = TransformPointSafe(face3D.ThirdCorner.X, face3D.ThirdCorner.Y, insertX, insertY, scaleX, scaleY, rotation);
                            
                            if (IsValidCoord(x1) && IsValidCoord(y1))
                            {
                                var points = new List<(double X, double Y)> { (x1, y1), (x2, y2), (x3, y3) };
                                var (x4, y4) = TransformPointSafe(face3D.FourthCorner.X, face3D.FourthCorner.Y, insertX, insertY, scaleX, scaleY, rotation);
                                if (Math.Abs(x4 - x3) > 0.001 || Math.Abs(y4 - y3) > 0.001)
                                    points.Add((x4, y4));
                                
                                data.Solids.Add(new SolidData(points, entityColor));
                            }
                        }
                        else if (entity is PolyfaceMesh polyfaceMesh)
                        {
                            // The mesh helpers receive a closure that maps local x,y into world
                            // space with this insert's combined transform.
                            ProcessPolyfaceMesh(polyfaceMesh, data, entityColor, (x, y) => 
                                TransformPointSafe(x, y, insertX, insertY, scaleX, scaleY, rotation));
                        }
                        else if (entity is ACadSharp.Entities.Mesh mesh)
                        {
                            ProcessMesh(mesh, data, entityColor, (x, y) =>
                                TransformPointSafe(x, y, insertX, insertY, scaleX, scaleY, rotation));
                        }
                        else if (entity is Insert subInsert)
                        {
                            // Recursion passes the resolved colour and weight as the parent
                            // values, plus the base-adjusted origin and combined scale and
                            // rotation, so the nested transforms compose.
                            ReadBlockEntitiesWithBoundsCheck(subInsert, data, depth + 1, 
                                validMinX, validMaxX, validMinY, validMaxY, 
                                entityColor, entityLineWeight, insertX, insertY, scaleX, scaleY, rotation);
                        }
                    }
                    catch { }
                }

                // Attributes are stored already placed in the space that holds the insert, so only
                // the parent transform applies; they are kept only inside the valid range.
                foreach (var attrib in insert.Attributes)
                {
                    try
                    {
                        // Attributes with no text add nothing, and invisible ones are skipped
                        // next.
                        if (string.IsNullOrEmpty(attrib.Value)) continue;
                        
                        if (attrib.IsInvisible)
                            continue;
                        
                        var attrColor = CadConverterUtils.GetEntityColor(attrib);
                        
                        // Attribute positions already include the insert's own placement, so
                        // applying the insert transform again would double it.
                        var (x, y) = TransformPointSafe(attrib.InsertPoint.X, attrib.InsertPoint.Y, parentX, parentY, parentScaleX, parentScaleY, parentRotation);
                        
                        // Unlike block entities, attributes are also clipped to the valid window.
                        if (IsValidCoord(x) && IsValidCoord(y) &&
                            IsInValidRange(x, y))
                        {
                            // Attribute height uses the parent's vertical scale only, matching the
                            // position transform above.
                            data.Texts.Add(new TextData(x, y, attrib.Value, attrib.Height * Math.Abs(parentScaleY), attrColor));
                        }
                    }
                    catch { }
                }

                // The local function captures the valid window passed to this call.
                bool IsInValidRange(double x, double y)
                {
                    return x >= validMinX && x <= validMaxX && y >= validMinY && y <= validMaxY;
                }
            }
            catch { }
        }

        /// <summary>
        /// 坐标变换（绕原点旋转）
        /// </summary>
        private static (double X, double Y) TransformPoint(double x, double y, 
            double insertX, double insertY, double scaleX, double scaleY, double rotation)
        {
            // Scale first, then rotate counterclockwise about the origin, then translate. Example:
            // (1,0), scale 2, rotation π/2, offset (10,10) gives (2,0), then (0,2), then (10,12).
            var scaledX = x * scaleX;
            var scaledY = y * scaleY;
            
            var cos = Math.Cos(rotation);
            var sin = Math.Sin(rotation);
            var rotatedX = scaledX * cos - scaledY * sin;
            var rotatedY = scaledX * sin + scaledY * cos;
            
            return (rotatedX + insertX, rotatedY + insertY);
        }
        /// <summary>
        /// 坐标有效性检查
        /// </summary>
        private static bool IsValidCoord(double v)
        {
            // A coordinate is valid when it is finite and its magnitude is below 1e9.
            return !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) < 1e9;
        }

        /// <summary>
        /// 安全的坐标变换（带边界检查）
        /// </summary>
        private static (double X, double Y) TransformPointSafe(double x, double y, 
            double insertX, double insertY, double scaleX, double scaleY, double rotation)
        {
            // 检查输入坐标
            if (!IsValidCoord(x) || !IsValidCoord(y))
            {
                // The NaN pair acts as a reject marker that every caller's IsValidCoord check
                // discards.
                return (double.NaN, double.NaN);
            }
            
            var scaledX = x * scaleX;
            var scaledY = y * scaleY;
            
            var cos = Math.Cos(rotation);
            var sin = Math.Sin(rotation);
            var rotatedX = scaledX * cos - scaledY * sin;
            var rotatedY = scaledX * sin + scaledY * cos;
            
            return (rotatedX + insertX, rotatedY + insertY);
        }

        /// <summary>
        /// 将椭圆转换为多段线点集
        /// </summary>
        private static List<(double X, double Y)> ApproximateEllipse(Ellipse ellipse)
        {
            var points = new List<(double X, double Y)>();
            var cx = ellipse.Center.X;
            var cy = ellipse.Center.Y;
            // EndPoint is read as the major-axis vector relative to the centre, so its length is
            // the major radius and its angle sets the rotation.
            var majorAxis = ellipse.EndPoint;
            var majorRadius = Math.Sqrt(majorAxis.X * majorAxis.X + majorAxis.Y * majorAxis.Y);
            var minorRadius = majorRadius * ellipse.RadiusRatio;
            var rotation = Math.Atan2(majorAxis.Y, majorAxis.X);
            
            var startParam = ellipse.StartParameter;
            var endParam = ellipse.EndParameter;
            // An end at or before the start wraps one full turn: start 3π/2 and end π/2 give end
            // 5π/2, a sweep of π. Equal parameters give a full ellipse.
            if (endParam <= startParam) endParam += 2 * Math.PI;
            // 64 segments produce 65 points, including both endpoints.
            var segments = 64;
            
            for (var i = 0; i <= segments; i++)
            {
                // The parameter is the ellipse's eccentric angle, not the polar angle of the
                // resulting point.
                var param = startParam + (endParam - startParam) * i / segments;
                var localX = majorRadius * Math.Cos(param);
                var localY = minorRadius * Math.Sin(param);
                
                // Each local point is rotated by the major axis angle before being shifted to the
                // centre.
                var x = localX * Math.Cos(rotation) - localY * Math.Sin(rotation);
                var y = localX * Math.Sin(rotation) + localY * Math.Cos(rotation);
                
                points.Add((cx + x, cy + y));
            }
            
            return points;
        }

        /// <summary>
        /// CAD转PDF
        /// </summary>
        public static ConvertResult ConvertCadToPdf(string inputPath, string outputDir, ConvertOptions options)
        {
            // Any exception becomes a failed result carrying the exception message instead of
            // propagating.
            try
            {
                CadConverterUtils.EnsureDirectoryExists(outputDir);
                var baseName = Path.GetFileNameWithoutExtension(inputPath);
                var outputPath = BuildOutputPath(outputDir, baseName, "pdf", null, options.FileNameTemplate);

                // A null result from ReadCadFile is reported as unreadable rather than throwing.
                var data = ReadCadFile(inputPath);
                if (data == null)
                {
                    return new ConvertResult { Success = false, Message = "无法读取CAD文件" };
                }

                // 检查是否包含非ASCII文字（如中文）
                bool hasChineseText = data.Texts.Any(t => !string.IsNullOrEmpty(t.Content) && 
                    t.Content.Any(ch => ch > 127));
                
                // 如果没有复杂文字，且有Inkscape，优先用Inkscape转换
                var inkscapePath = CadConverterUtils.FindInkscapePath();
                // The Inkscape route runs only when no text has characters above 127 and Inkscape
                // is found; if it fails, execution falls through to in-process drawing.
                if (!hasChineseText && inkscapePath != null)
                {
                    var inkscapeResult = ConvertCadToPdfViaInkscape(inputPath, outputPath, options, inkscapePath);
                    if (inkscapeResult.Success)
                    {
                        inkscapeResult.Message = "转换成功";
                        return inkscapeResult;
                    }
                }

                var bounds = GetTightContentBounds(data);
                
                // Each content dimension is clamped to at least 1 so the fit scale never divides
                // by zero; the page is landscape when the content is wider than tall.
                var contentWidth = Math.Max(bounds.MaxX - bounds.MinX, 1);
                var contentHeight = Math.Max(bounds.MaxY - bounds.MinY, 1);
                var isLandscape = contentWidth > contentHeight;

                // The resolver is global to PdfSharpCore, so one that is already installed is left
                // alone.
                if (PdfSharpCore.Fonts.GlobalFontSettings.FontResolver == null)
                {
                    PdfSharpCore.Fonts.GlobalFontSettings.FontResolver = ChineseFontResolver.Instance;
                }

                using var document = new PdfSharpCore.Pdf.PdfDocument();
                var page = document.AddPage();
                
                CadConverterUtils.SetPageSize(page, options.PaperSize, isLandscape);
                
                using var gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(page);
                
                // The margin is 5% of the shorter page side; a 595 by 842 pt page gets 29.75 pt.
                var margin = Math.Min(page.Width, page.Height) * 0.05;
                // The scale fits the content into the page minus margins on both sides.
                var scale = CadConverterUtils.CalculateScale(bounds, page.Width - margin * 2, page.Height - margin * 2);
                
                var bgColor = options.BgColor == "黑色" ? PdfSharpCore.Drawing.XColors.Black : PdfSharpCore.Drawing.XColors.White;
                // The background is a full-page rectangle painted before any entity.
                gfx.DrawRectangle(new PdfSharpCore.Drawing.XSolidBrush(bgColor), 0, 0, page.Width.Point, page.Height.Point);
                
                var defaultPen = new PdfSharpCore.Drawing.XPen(
                    options.LineColor == "黑白" ? GetXColor(7, options.BgColor == "黑色") : PdfSharpCore.Drawing.XColors.Blue, 0.5);
                
                // The same margin is passed on so the centring offsets match the area the scale
                // was fitted to.
                DrawEntitiesToPdf(gfx, data, bounds, scale, page.Width, page.Height, options, defaultPen, margin);
                
                document.Save(outputPath);

                return new ConvertResult { Success = true, Message = "转换成功", OutputPath = outputPath };
            }
            catch (Exception ex)
            {
                return new ConvertResult { Success = false, Message = $"转换失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 将CAD数据绘制到PDF
        /// </summary>
        private static void DrawEntitiesToPdf(PdfSharpCore.Drawing.XGraphics gfx, CadEntityData data, 
            (double MinX, double MinY, double MaxX, double MaxY) bounds, double scale,
            double pageWidth, double pageHeight, ConvertOptions options, PdfSharpCore.Drawing.XPen defaultPen, double margin = 20)
        {
            // Sizes are re-clamped here with the same rule as the caller, so offsets agree with
            // the passed scale.
            var contentWidth = Math.Max(bounds.MaxX - bounds.MinX, 1.0);
            var contentHeight = Math.Max(bounds.MaxY - bounds.MinY, 1.0);
            var availableWidth = Math.Max(pageWidth - margin * 2, 1.0);
            var availableHeight = Math.Max(pageHeight - margin * 2, 1.0);
            
            var scaledContentWidth = contentWidth * scale;
            var scaledContentHeight = contentHeight * scale;
            
            // The offsets centre the scaled content in the available area, and they go negative if
            // the content overflows it.
            var offsetX = margin + (availableWidth - scaledContentWidth) / 2;
            var offsetY = margin + (availableHeight - scaledContentHeight) / 2;
            
            // 绘制实体填充
            foreach (var solid in data.Solids)
            {
                if (solid.Points.Count < 3) continue;
                // 黑白 draws in colour 7: black on a white page, white on a black one.
                var brush = new PdfSharpCore.Drawing.XSolidBrush(GetXColor(options.LineColor == "黑白" ? 7 : solid.Color, options.BgColor == "黑色"));
                
                // Y is flipped because PDF grows downward. Example: minY 0, scale 2, offsetY 50,
                // page height 842 puts y=10 at 842-50-20=772.
                var points = solid.Points.Select(p => new PdfSharpCore.Drawing.XPoint(
                    offsetX + (p.X - bounds.MinX) * scale,
                    pageHeight - offsetY - (p.Y - bounds.MinY) * scale)).ToArray();
                
                // Winding fill keeps self-overlapping outlines fully filled.
                gfx.DrawPolygon(brush, points, PdfSharpCore.Drawing.XFillMode.Winding);
            }

            // 绘制HATCH
            foreach (var hatch in data.Hatches)
            {
                var brush = new PdfSharpCore.Drawing.XSolidBrush(GetXColor(options.LineColor == "黑白" ? 7 : hatch.Color, options.BgColor == "黑色"));
                
                foreach (var boundary in hatch.Boundaries)
                {
                    if (boundary.Count < 3) continue;
                    var points = boundary.Select(p => new PdfSharpCore.Drawing.XPoint(
                        offsetX + (p.X - bounds.MinX) * scale,
                        pageHeight - offsetY - (p.Y - bounds.MinY) * scale)).ToArray();
                    
                    // Solid hatches fill every boundary of three or more points; pattern hatches
                    // are drawn only as 0.25 pt outlines.
                    if (hatch.IsSolid)
                    {
                        gfx.DrawPolygon(brush, points, PdfSharpCore.Drawing.XFillMode.Winding);
                    }
                    else
                    {
                        // 非实体填充绘制轮廓线
                        var hatchPen = new PdfSharpCore.Drawing.XPen(brush.Color, 0.25);
                        gfx.DrawPolygon(hatchPen, points);
                    }
                }
            }

            // Lines are drawn after the fills so they stay visible on top of them.
            foreach (var line in data.Lines)
            {
                var pen = GetPenForColor(line.Color, line.LineWeight, options, defaultPen);
                gfx.DrawLine(pen, 
                    offsetX + (line.X1 - bounds.MinX) * scale,
                    pageHeight - offsetY - (line.Y1 - bounds.MinY) * scale,
                    offsetX + (line.X2 - bounds.MinX) * scale,
                    pageHeight - offsetY - (line.Y2 - bounds.MinY) * scale);
            }

            foreach (var circle in data.Circles)
            {
                var pen = GetPenForColor(circle.Color, circle.LineWeight, options, defaultPen);
                var x = offsetX + (circle.CX - bounds.MinX) * scale;
                var y = pageHeight - offsetY - (circle.CY - bounds.MinY) * scale;
                var r = circle.Radius * scale;
                // The circle's bounding box is built from the scaled centre and radius.
                gfx.DrawEllipse(pen, x - r, y - r, r * 2, r * 2);
            }

            // ===== 绘制圆弧 =====
            foreach (var arc in data.Arcs)
            {
                var pen = GetPenForColor(arc.Color, arc.LineWeight, options, defaultPen);
                var x = offsetX + (arc.CX - bounds.MinX) * scale;
                var y = pageHeight - offsetY - (arc.CY - bounds.MinY) * scale;
                var r = arc.Radius * scale;
                
                // 计算扫描角度并规范化到(0, 360]
                double sweepAngle = arc.EndAngle - arc.StartAngle;
                while (sweepAngle <= 0) sweepAngle += 360;
                while (sweepAngle > 360) sweepAngle -= 360;
                
                // PDF的Y轴向下，角度需取负
                var pdfStart = (float)(-arc.StartAngle);
                
                // With Y flipped, a counterclockwise CAD arc becomes a negative sweep; arcs
                // flagged IsMirrored keep a positive sweep instead.
                float pdfSweep;
                if (arc.IsMirrored)
                {
                    // 镜像时反向
                    pdfSweep = (float)sweepAngle;
                }
                else
                {
                    pdfSweep = (float)(-sweepAngle);
                }
                
                gfx.DrawArc(pen, x - r, y - r, r * 2, r * 2, pdfStart, pdfSweep);
            }

            foreach (var polyline in data.Polylines)
            {
                if (polyline.Points.Count < 2) continue;
                var pen = GetPenForColor(polyline.Color, polyline.LineWeight, options, defaultPen);
                var points = polyline.Points.Select(p => new PdfSharpCore.Drawing.XPoint(
                    offsetX + (p.X - bounds.MinX) * scale,
                    pageHeight - offsetY - (p.Y - bounds.MinY) * scale)).ToArray();

                var path = new PdfSharpCore.Drawing.XGraphicsPath();
                path.AddLines(points);
                // Figures are closed only when flagged closed and at least three points exist.
                if (polyline.IsClosed && points.Length > 2)
                {
                    path.CloseFigure();
                }
                gfx.DrawPath(pen, path);
            }

            foreach (var text in data.Texts)
            {
                if (string.IsNullOrEmpty(text.Content)) continue;
                var brush = new PdfSharpCore.Drawing.XSolidBrush(GetXColor(options.LineColor == "黑白" ? 7 : text.Color, options.BgColor == "黑色"));
                // The font size is the scaled CAD height clamped to 1–72 pt: height 2.5 at scale 4
                // gives 10.
                var font = GetPdfFont(Math.Clamp(text.Height * scale, 1.0, 72.0));
                var x = offsetX + (text.X - bounds.MinX) * scale;
                var y = pageHeight - offsetY - (text.Y - bounds.MinY) * scale;
                // The bottom-left corner of the text box is anchored at the mapped insertion
                // point.
                gfx.DrawString(text.Content, font, brush, x, y, PdfSharpCore.Drawing.XStringFormats.BottomLeft);
            }
        }

        private static PdfSharpCore.Drawing.XPen GetPenForColor(int colorIndex, double lineWeight, ConvertOptions options, PdfSharpCore.Drawing.XPen defaultPen)
        {
            // Line weight in millimetres becomes points via ×72/25.4, so 0.5 mm gives about 1.42
            // pt; zero or negative weights fall back to 0.09 mm, about 0.26 pt.
            var penWidth = (lineWeight > 0 ? lineWeight : 0.09) * 72 / 25.4;
            // In 黑白 mode every stroke uses colour 7, which GetDrawingColor resolves against the
            // background.
            var penColor = GetXColor(options.LineColor == "黑白" ? 7 : colorIndex, options.BgColor == "黑色");
            
            var pen = new PdfSharpCore.Drawing.XPen(penColor, penWidth);
            // 圆角连接和端点，避免线条断开
            pen.LineJoin = PdfSharpCore.Drawing.XLineJoin.Round;
            pen.LineCap = PdfSharpCore.Drawing.XLineCap.Round;
            return pen;
        }

        private static PdfSharpCore.Drawing.XColor GetXColor(int colorIndex, bool isDarkBg)
        {
            // Only RGB is copied, so the resulting colour is fully opaque.
            var color = CadConverterUtils.GetDrawingColor(colorIndex, isDarkBg);
            return PdfSharpCore.Drawing.XColor.FromArgb(color.R, color.G, color.B);
        }

        private static PdfSharpCore.Drawing.XFont GetPdfFont(double size)
        {
            // Unicode encoding lets glyphs outside single-byte code pages appear in the PDF.
            var options = new PdfSharpCore.Drawing.XPdfFontOptions(PdfFontEncoding.Unicode);
            
            // The fonts are tried in order and the first constructor that does not throw wins; the
            // Arial fallback has no catch, so its failure reaches ConvertCadToPdf's handler.
            try { return new PdfSharpCore.Drawing.XFont("SimHei", size, PdfSharpCore.Drawing.XFontStyle.Regular, options); } catch { }
            try { return new PdfSharpCore.Drawing.XFont("Microsoft YaHei", size, PdfSharpCore.Drawing.XFontStyle.Regular, options); } catch { }
            try { return new PdfSharpCore.Drawing.XFont("SimSun", size, PdfSharpCore.Drawing.XFontStyle.Regular, options); } catch { }
            
            return new PdfSharpCore.Drawing.XFont("Arial", size, PdfSharpCore.Drawing.XFontStyle.Regular, options);
        }

        private static ConvertResult ConvertCadToPdfViaInkscape(string inputPath, string outputPath, ConvertOptions options, string inkscapePath)
        {
            // A GUID name avoids clashes between concurrent conversions, and the finally block
            // removes the file whatever happens.
            var tempSvg = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.svg");
            try
            {
                // Progress is reported at 10, 60 and 95 percent around the two external steps.
                options.ProgressCallback?.Invoke(10);
                
                var svgResult = ConvertCadToSvg(inputPath, tempSvg, options, false);
                // An SVG failure is returned as is, so the caller falls back to in-process
                // drawing.
                if (!svgResult.Success) return svgResult;
                
                options.ProgressCallback?.Invoke(60);
                
                var result = RunInkscape(inkscapePath, 
                    $"\"{tempSvg}\" --export-type=pdf --export-filename=\"{outputPath}\"", 120000);
                
                options.ProgressCallback?.Invoke(95);
                // Success is judged only by whether the output file exists, and the captured
                // Inkscape output is included in the failure message.
                return !File.Exists(outputPath) ? new ConvertResult { Success = false, Message = $"Inkscape转换失败: {result.output}" }
                    : new ConvertResult { Success = true, Message = "转换成功", OutputPath = outputPath };
            }
            finally { try { if (File.Exists(tempSvg)) File.Delete(tempSvg); } catch { } }
        }
    }
}
