/*
 * Converts a PDF into a DXF drawing by reading each page's vector paths and letters with PdfPig
 * and writing them as netDxf entities. The entry method opens the PDF and gives each page a
 * vertical offset so the pages stack downward. It passes each page with its offset to the page
 * routine. That routine turns stroked subpaths into polylines, some closed fills into solids or
 * thin outlines, and runs of nearby letters into text entities. Bezier segments are flattened into
 * points, and PdfPig colours become RGB and then AutoCAD colour indices through RgbToAci.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;

namespace CadConverter.Services
{
    public static partial class CadConverterService
    {
        /// <summary>
        /// Returns a result instead of throwing. Any exception while opening, reading a page or
        /// saving is caught, and the result carries only its message, with Success false.
        /// </summary>
        private static ConvertResult ConvertPdfToCadViaPdfPig(string inputPath, string outputPath, bool binary = false)
        {
            try
            {
                // 创建 DXF 文档
                var dxf = new DxfDocument();
                dxf.DrawingVariables.AcadVer = netDxf.Header.DxfVersion.AutoCad2010;

                // Pages are numbered from 1 in PdfPig, so the loop runs from 1 through
                // NumberOfPages inclusive.
                using (var document = PdfDocument.Open(inputPath))
                {
                    // Page 1 keeps offset 0. For pages of height 842, page 2 gets -842 and page 3
                    // gets -1684, and every Y coordinate of that page is shifted by this amount.
                    double currentYOffset = 0;

                    for (int i = 1; i <= document.NumberOfPages; i++)
                    {
                        var page = document.GetPage(i);
                        // 移动到下一页（纵向拼接）: each page after the first is shifted down by its
                        // own height, so its top meets the bottom of the page before, with no gap.
                        if (i > 1) currentYOffset -= page.Height;
                        ProcessPdfPage(page, dxf, currentYOffset);
                    }
                }

                // The binary flag picks binary or ASCII DXF output. The file is written only after
                // every page has been processed.
                dxf.Save(outputPath, binary);
                return new ConvertResult { Success = true, OutputPath = outputPath };
            }
            catch (Exception ex)
            {
                return new ConvertResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Adds the page's paths first and then its text, all shifted by yOffset.
        /// </summary>
        private static void ProcessPdfPage(Page page, DxfDocument dxf, double yOffset)
        {
            // 1. 提取所有绘图路径（矢量线条）
            var pathList = new List<PdfPath>();
            try
            {
                // If reading the paths throws, the page still gets its letters converted below.
                pathList.AddRange(page.ExperimentalAccess.Paths);
            }
            catch
            {
                // 如果无矢量数据（例如纯扫描件），忽略
            }

            // Colour, fill and line weight are worked out once per path and shared by all of its
            // subpaths.
            foreach (var pdfPath in pathList)
            {
                // A path drawn in the default colour (black) carries no colour, so it takes ByLayer,
                // which layer 0 shows as colour 7.
                bool stroke = pdfPath.IsStroked;
                bool fill = pdfPath.IsFilled;
                var strokeColor = pdfPath.StrokeColor != null
                    ? RgbToAci(ToSystemColor(pdfPath.StrokeColor))
                    : AciColor.ByLayer;
                var fillColor = pdfPath.FillColor != null
                    ? RgbToAci(ToSystemColor(pdfPath.FillColor))
                    : AciColor.ByLayer;

                // 根据 PDF 线条宽度计算 DXF 线宽 (PDF 1pt ≈ 0.3527mm)
                double lineWeightMm = pdfPath.LineWidth * 0.3527;
                // For example, a 1 pt line gives 0.3527 mm, which the utility maps to a DXF
                // lineweight.
                var strokeLineweight = CadConverterUtils.MapToDxfLineWeight(lineWeightMm);

                // Each subpath becomes its own entity, so one path with two closed loops yields
                // two polylines.
                foreach (var subPath in pdfPath)
                {
                    var points = new List<Vector2>();
                    foreach (var cmd in subPath.Commands)
                    {
                        // 使用模式匹配处理路段指令
                        if (cmd is PdfSubpath.Move m) points.Add(new Vector2(m.Location.X, m.Location.Y + yOffset));
                        else if (cmd is PdfSubpath.Line l) points.Add(new Vector2(l.To.X, l.To.Y + yOffset));
                        else if (cmd is PdfSubpath.BezierCurve c)
                        {
                            // The curve starts from the last point already in the list, so a Move
                            // or Line must come before it for the curve to be sampled.
                            AddBezierAsPolyline(points, c, yOffset);
                        }
                        else
                        {
                            // 兜底逻辑：尝试通过通用属性获取坐标
                            var t = cmd.GetType();
                            // Properties are tried in this order, and the first that holds a
                            // PdfPoint supplies the point. Commands with none of them, such as
                            // Close, add nothing.
                            var prop = t.GetProperty("Location") ?? t.GetProperty("To") ?? t.GetProperty("EndPoint");
                            if (prop != null)
                            {
                                var pt = prop.GetValue(cmd);
                                if (pt is PdfPoint pdfPt) points.Add(new Vector2(pdfPt.X, pdfPt.Y + yOffset));
                            }
                        }
                    }

                    // 判断该子路径是否闭合
                    bool isClosed = subPath.Commands.LastOrDefault() is PdfSubpath.Close;

                    // A subpath that is only a Move, or a lone curve with nothing before it, has
                    // one point and is skipped.
                    if (points.Count < 2) continue;

                    // 过滤掉页面大小的巨大背景矩形
                    if (IsPageSizedRectangle(points, page.Width, page.Height, yOffset))
                        continue;

                    // Unstroked subpaths never produce a polyline. If they are open or have no
                    // fill, they are dropped entirely.
                    if (!stroke)
                    {
                        // 只有填充，没有描边：疑似文本字符的小形状只画轮廓，其余作为实心部分
                        if (fill && isClosed)
                        {
                            // Small closed fills, such as glyphs drawn as vector shapes, get a
                            // thin outline rather than a solid.
                            if (IsLikelyTextGlyphShape(points, page.Width, page.Height))
                            {
                                TryAddThinOutline(dxf, points, fillColor);
                            }
                            else
                            {
                                // TryAddSolid quietly adds nothing unless the shape reduces to 3
                                // or 4 corners.
                                TryAddSolid(dxf, points, fillColor);
                            }
                        }
                        continue;
                    }

                    var polyline = new Polyline2D(points)
                    {
                        Color = strokeColor,
                        Lineweight = strokeLineweight,
                        IsClosed = isClosed
                    };
                    // Added before the optional solid below, so both use the same points.
                    dxf.Entities.Add(polyline);

                    // 若存在填充色且为闭合区域，且填充色与描边色不同，补一层实心（排除文本字符填充）
                    if (fill && isClosed && fillColor.Index != strokeColor.Index && !IsLikelyTextGlyphShape(points, page.Width, page.Height))
                    {
                        TryAddSolid(dxf, points, fillColor);
                    }
                }
            }

            // 2. 提取文字
            var letters = page.Letters
                .OrderByDescending(l => l.StartBaseLine.Y) // PDF 从下往上排，CAD 需从上往下；按基线排序，同一行的字母不被拆开
                .ThenBy(l => l.GlyphRectangle.Left)
                .ToList();

            // Letters are merged into runs. Each run takes its position, height and colour from
            // its first letter, and a run is written when the next letter breaks it and once more
            // after the loop.
            if (letters.Count > 0)
            {
                string text = "";
                double x = 0, y = 0, h = 0;
                IColor? textColor = null;

                // 初始化第一个文字块
                var first = letters[0];
                text = first.Value ?? "";
                x = first.GlyphRectangle.Left;
                y = first.GlyphRectangle.Bottom;
                h = first.GlyphRectangle.Height;
                textColor = first.Color;

                for (int i = 1; i < letters.Count; i++)
                {
                    var curr = letters[i];
                    var prev = letters[i - 1];

                    // 判定是否在同一行（基线接近）且水平距离小
                    bool sameLine = Math.Abs(curr.StartBaseLine.Y - prev.StartBaseLine.Y) < 2.0;
                    // The gap from the previous glyph's right edge must be less than half the
                    // current glyph's width plus 2. Example: prev right 100, curr left 104, width
                    // 6 gives 4 < 5, so the letter joins the run.
                    bool closeX = curr.GlyphRectangle.Left - prev.GlyphRectangle.Right < (curr.GlyphRectangle.Width * 0.5) + 2.0;

                    if (sameLine && closeX)
                    {
                        // Joined letters are appended with no inserted space.
                        text += curr.Value;
                    }
                    else
                    {
                        AddTextToDxf(dxf, text, x, y + yOffset, h, textColor);
                        text = curr.Value ?? "";
                        x = curr.GlyphRectangle.Left;
                        y = curr.GlyphRectangle.Bottom;
                        h = curr.GlyphRectangle.Height;
                        textColor = curr.Color;
                    }
                }
                AddTextToDxf(dxf, text, x, y + yOffset, h, textColor);
            }
        }

        /// <summary>
        /// Flattens a cubic Bezier into points appended to the list. The start point is taken from
        /// the list and already carries the offset, so yOffset is added only to the control and end
        /// points.
        /// </summary>
        private static void AddBezierAsPolyline(List<Vector2> points, PdfSubpath.BezierCurve curve, double yOffset)
        {
            if (points.Count == 0)
            {
                // With no start point the curve cannot be sampled, so only its end point is
                // recorded.
                var endPt = GetPdfPoint(curve, "EndPoint", "To", "End");
                points.Add(new Vector2(endPt.X, endPt.Y + yOffset));
                return;
            }

            var p0Vec = points[points.Count - 1];
            var p0 = new PdfPoint(p0Vec.X, p0Vec.Y);

            var p1 = GetPdfPoint(curve, "FirstControlPoint", "ControlPoint1", "Point1", "Control1");
            var p2 = GetPdfPoint(curve, "SecondControlPoint", "ControlPoint2", "Point2", "Control2");
            var p3 = GetPdfPoint(curve, "EndPoint", "To", "End");

            // GetPdfPoint returns (0,0) when no property matched, so an end point at the origin is
            // treated as not found and nothing is added.
            if (p3.X == 0 && p3.Y == 0) return;

            // If either control point is at the origin, the curve is reduced to a straight step to
            // its end point.
            if ((p1.X == 0 && p1.Y == 0) || (p2.X == 0 && p2.Y == 0))
            {
                points.Add(new Vector2(p3.X, p3.Y + yOffset));
                return;
            }

            var adjP1 = new PdfPoint(p1.X, p1.Y + yOffset);
            var adjP2 = new PdfPoint(p2.X, p2.Y + yOffset);
            var adjP3 = new PdfPoint(p3.X, p3.Y + yOffset);

            double distX = adjP3.X - p0.X;
            double distY = adjP3.Y - p0.Y;
            double dist = Math.Sqrt(distX * distX + distY * distY);

            // Roughly one segment per 0.5 units of chord length, clamped to 32..500. A chord of 10
            // gives 20, raised to 32. A chord of 100 gives 200, and one of 1000 gives 2000, cut to
            // 500.
            int segments = (int)Math.Clamp(Math.Ceiling(dist / 0.5), 32, 500);

            // Sampling starts at s = 1 because t = 0 is the start point, which is already in the
            // list. The last sample, t = 1, lands on the end point.
            for (int s = 1; s <= segments; s++)
            {
                double t = s / (double)segments;
                var pt = CalculateBezier(p0, adjP1, adjP2, adjP3, t);
                points.Add(new Vector2(pt.X, pt.Y));
            }
        }

        /// <summary>
        /// Reads a point by reflection, trying the given property names in order and returning the
        /// first PdfPoint value. If none match it falls back to EndPoint and then to (0,0), which
        /// callers read as missing.
        /// </summary>
        private static PdfPoint GetPdfPoint(object obj, params string[] propertyNames)
        {
            foreach (var name in propertyNames)
            {
                var prop = obj.GetType().GetProperty(name);
                if (prop != null)
                {
                    var val = prop.GetValue(obj);
                    if (val is PdfPoint pt) return pt;
                }
            }
            var endProp = obj.GetType().GetProperty("EndPoint")?.GetValue(obj);
            if (endProp is PdfPoint endPt) return endPt;
            return new PdfPoint(0, 0);
        }

        /// <summary>
        /// True only for a 4- or 5-point outline whose bounding box is within 5 units of the page
        /// width and height. On a 595 x 842 page, a 593 x 840 box counts.
        /// </summary>
        private static bool IsPageSizedRectangle(List<Vector2> points, double pageWidth, double pageHeight, double yOffset)
        {
            if (points.Count < 4) return false;
            double minX = points.Min(p => p.X);
            double maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y);
            double maxY = points.Max(p => p.Y);
            double width = maxX - minX;
            double height = maxY - minY;

            // Shapes with more than 5 points, such as flattened curves, are never treated as the
            // page background.
            if (points.Count > 5) return false;
            if (Math.Abs(width - pageWidth) < 5 && Math.Abs(height - pageHeight) < 5) return true;
            return false;
        }

        /// <summary>
        /// 判断是否为极小的轮廓（通常是文本字符），此类形状不画实心以减少噪线。
        /// </summary>
        private static bool IsLikelyTextGlyphShape(List<Vector2> points, double pageWidth, double pageHeight)
        {
            // Needs at least 4 points and a box with positive width and height. Both sides must
            // fit within 5% of page width, 8% of page height and 80 units. On a 595 x 842 page the
            // limits are 29.75 x 67.36.
            if (points.Count < 4) return false;
            double minX = points.Min(p => p.X);
            double maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y);
            double maxY = points.Max(p => p.Y);
            double width = maxX - minX;
            double height = maxY - minY;

            if (width <= 0 || height <= 0) return false;

            double maxW = pageWidth * 0.05;
            double maxH = pageHeight * 0.08;
            if (width > maxW || height > maxH) return false;
            if (width > 80 || height > 80) return false;

            return true;
        }

        /// <summary>
        /// The true argument closes the outline. The default lineweight keeps glyph outlines thin
        /// whatever the path's line width.
        /// </summary>
        private static void TryAddThinOutline(DxfDocument dxf, List<Vector2> points, AciColor color)
        {
            if (points.Count < 2) return;
            var outline = new Polyline2D(points, true)
            {
                Color = color,
                Lineweight = Lineweight.Default
            };
            dxf.Entities.Add(outline);
        }

        /// <summary>
        /// Writes a filled Solid only for shapes that reduce to a triangle or quadrilateral. Other
        /// shapes add nothing.
        /// </summary>
        private static void TryAddSolid(DxfDocument dxf, List<Vector2> points, AciColor fillColor)
        {
            var cleaned = new List<Vector2>();
            foreach (var p in points)
            {
                if (cleaned.Count == 0) cleaned.Add(p);
                else
                {
                    var last = cleaned[cleaned.Count - 1];
                    // Drops consecutive points within 0.001 of each other on both axes, such as a
                    // Line that repeats the Move point.
                    if (Math.Abs(last.X - p.X) > 0.001 || Math.Abs(last.Y - p.Y) > 0.001) cleaned.Add(p);
                }
            }
            if (cleaned.Count >= 2)
            {
                var first = cleaned[0];
                var lastPt = cleaned[cleaned.Count - 1];
                // A closing point equal to the first is removed, so a rectangle drawn as Move,
                // three Lines and a Line back to the start goes from 5 points to 4.
                if (Math.Abs(first.X - lastPt.X) <= 0.001 && Math.Abs(first.Y - lastPt.Y) <= 0.001) cleaned.RemoveAt(cleaned.Count - 1);
            }

            if (cleaned.Count != 3 && cleaned.Count != 4) return;

            var c0 = new Vector2(cleaned[0].X, cleaned[0].Y);
            var c1 = new Vector2(cleaned[1].X, cleaned[1].Y);
            var c2 = new Vector2(cleaned[2].X, cleaned[2].Y);
            // For a triangle the third corner is repeated as the fourth, the usual way a Solid
            // holds three points. A Solid's outline runs first, second, fourth, third corner, so
            // the outline's last two corners are written swapped.
            var c3 = cleaned.Count == 4 ? new Vector2(cleaned[3].X, cleaned[3].Y) : new Vector2(cleaned[2].X, cleaned[2].Y);
            var solid = new Solid(c0, c1, c3, c2) { Color = fillColor };
            dxf.Entities.Add(solid);
        }

        private static void AddTextToDxf(DxfDocument dxf, string text, double x, double y, double height, IColor? color)
        {
            // A run made only of spaces creates no entity.
            if (string.IsNullOrWhiteSpace(text)) 
                return;

            // 预防性限制：文本高度为零或负数、或者为 NaN、无穷大等病态值会导致底层渲染引擎产生无限循环
            if (height <= 0 || double.IsNaN(height) || double.IsInfinity(height))
                height = 2.5; // 给定一个缺省的文本大小

            // 注入中文支持：保证生成的 DXF 文字的样式存在
            if (!dxf.TextStyles.TryGetValue("CHS", out TextStyle style))
            {
                // The CHS style is created on first use and then reused for all later text in the
                // same document.
                style = new TextStyle("CHS", "simsun.ttf");
                dxf.TextStyles.Add(style);
            }

            // The insertion point is the bottom-left of the first glyph's box, already shifted by
            // the page offset.
            var dxfText = new Text(text, new Vector2(x, y), height) { Style = style };

            if (color != null)
            {
                dxfText.Color = RgbToAci(ToSystemColor(color));
            }

            dxf.Entities.Add(dxfText);
        }

        /// <summary>
        /// Evaluates the cubic Bernstein form: t = 0 gives p0, t = 1 gives p3, and t = 0.5 gives
        /// (p0 + 3p1 + 3p2 + p3) / 8.
        /// </summary>
        private static PdfPoint CalculateBezier(PdfPoint p0, PdfPoint p1, PdfPoint p2, PdfPoint p3, double t)
        {
            double u = 1 - t;
            double tt = t * t;
            double uu = u * u;
            double uuu = uu * u;
            double ttt = tt * t;

            double x = uuu * p0.X + 3 * uu * t * p1.X + 3 * u * tt * p2.X + ttt * p3.X;
            double y = uuu * p0.Y + 3 * uu * t * p1.Y + 3 * u * tt * p2.Y + ttt * p3.Y;
            return new PdfPoint(x, y);
        }

        /// <summary>
        /// Channels in 0..1 are scaled to 0..255 and truncated, so 0.5 becomes 127. Colours that
        /// are not RGB, gray or CMYK are returned as black.
        /// </summary>
        private static System.Drawing.Color ToSystemColor(UglyToad.PdfPig.Graphics.Colors.IColor pdfColor)
        {
            if (pdfColor is UglyToad.PdfPig.Graphics.Colors.RGBColor rgb)
            {
                return System.Drawing.Color.FromArgb(
                    (int)(rgb.R * 255),
                    (int)(rgb.G * 255),
                    (int)(rgb.B * 255));
            }
            
            if (pdfColor is UglyToad.PdfPig.Graphics.Colors.GrayColor gray)
            {
                int grayValue = (int)(gray.Gray * 255);
                return System.Drawing.Color.FromArgb(grayValue, grayValue, grayValue);
            }
            
            if (pdfColor is UglyToad.PdfPig.Graphics.Colors.CMYKColor cmyk)
            {
                // CMYK uses the plain formula without a colour profile. For example, C = 1 and K =
                // 0 gives red 0 with green and blue at 255.
                int r = (int)(255 * (1 - cmyk.C) * (1 - cmyk.K));
                int g = (int)(255 * (1 - cmyk.M) * (1 - cmyk.K));
                int b = (int)(255 * (1 - cmyk.Y) * (1 - cmyk.K));
                return System.Drawing.Color.FromArgb(r, g, b);
            }
            
            // 默认返回黑色
            return System.Drawing.Color.Black;
        }
    }
}
