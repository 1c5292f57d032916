/*
 * Turns a CAD file's parsed entities into an output file: either a raster image drawn with
 * ImageSharp, or an SVG document built with the Svg library. ConvertCadToImage picks the route. An
 * "svg" format goes to ConvertCadToSvg. Otherwise Inkscape is used when it can be found, and only
 * if it cannot is the file read with ReadCadFile and drawn by DrawEntitiesToImage. Both renderers
 * fit the content bounds from GetTightContentBounds onto the target area, flip CAD's upward Y
 * axis, and turn colour indexes into colours through CadConverterUtils.GetDrawingColor. The text
 * font is looked up once and cached in the shared _fontFamily field. The public entry and
 * ConvertCadToSvg turn any exception into a failed ConvertResult instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using Svg;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.PixelFormats;

namespace CadConverter.Services
{
    /// <summary>
    /// CAD格式转换服务
    /// </summary>
    public static partial class CadConverterService
    {
        /// <summary>
        /// CAD格式转图片
        /// </summary>
        public static ConvertResult ConvertCadToImage(string inputPath, string outputDir, ConvertOptions options)
        {
            // Every failure below, including I/O, parse and encoder errors, ends in the catch and
            // comes back as Success = false with the exception message.
            try
            {
                CadConverterUtils.EnsureDirectoryExists(outputDir);
                string baseName = Path.GetFileNameWithoutExtension(inputPath);
                // Normalises user-facing format strings so that, for example, " *.PNG" and "png"
                // both become "png"; the result picks both the output extension and the SVG
                // branch.
                string outputFormat = options.OutputFormat.ToLower().Replace("*.", "").Trim();
                string outputPath = BuildOutputPath(outputDir, baseName, outputFormat, null, options.FileNameTemplate);
                
                // SVG output always uses the vector renderer with thin default strokes, even when
                // Inkscape is installed.
                if (outputFormat == "svg")
                {
                    return ConvertCadToSvg(inputPath, outputPath, options, useThickLines: false);
                }
                
                // 优先尝试Inkscape转换
                string? inkscapePath = CadConverterUtils.FindInkscapePath();
                // Raster output goes through Inkscape when it is available; the ImageSharp drawing
                // below is only reached when no Inkscape path is found.
                if (inkscapePath != null)
                {
                    return ConvertCadToImageViaInkscape(inputPath, outputPath, options, inkscapePath);
                }
                
                // 备用方案：使用ImageSharp直接绘制
                CadEntityData? cadData = ReadCadFile(inputPath);
                // A null from ReadCadFile means the file could not be parsed; it becomes a failure
                // result rather than an exception.
                if (cadData == null)
                {
                    return new ConvertResult { Success = false, Message = "无法读取CAD文件" };
                }
                
                (double minX, double minY, double maxX, double maxY) bounds = GetTightContentBounds(cadData);
                
                int width, height;
                // Quality strings map to fixed canvas sizes; any unrecognised value, including the
                // ordinary-quality setting, falls to 1920×1080.
                switch (options.ImageQuality)
                {
                    case "高清":
                        width = 2560;
                        height = 1440;
                        break;
                    case "超清":
                        width = 3840;
                        height = 2160;
                        break;
                    default: // 普通
                        width = 1920;
                        height = 1080;
                        break;
                }
                
                // The image is disposed at the end of the try even when drawing or saving throws.
                using var image = new Image<Rgba32>(width, height);
                
                // 设置背景色
                Color bgColor = options.BgColor switch
                {
                    "黑色" => Color.Black,
                    "透明" => Color.Transparent,
                    _ => Color.White
                };
                
                image.Mutate(ctx => ctx.BackgroundColor(bgColor));
                
                // Fitting the bounds into width-40 by height-40 leaves a 20 px border on every
                // side, which matches the constant 20 offsets used in DrawEntitiesToImage.
                double scale = CadConverterUtils.CalculateScale(bounds, width - 40, height - 40);
                
                // 获取线条颜色（黑白：黑底用白色）
                Color defaultColor = options.LineColor == "黑白" ? GetImageColorForIndex(7, options.BgColor) : Color.Blue;
                // Three line-colour modes: colour mode uses each entity's own index;
                // black-and-white uses the index-7 colour resolved against the background;
                // anything else draws everything blue.
                bool useEntityColors = options.LineColor == "彩色";
                
                // All entities are drawn in one Mutate pass, so they are painted in the order
                // DrawEntitiesToImage visits the entity lists.
                image.Mutate(ctx =>
                {
                    // 绘制所有实体
                    DrawEntitiesToImage(ctx, cadData, bounds, scale, height, defaultColor, 
                        useEntityColors, options.BgColor, width);
                });
                
                // ImageSharp chooses the encoder from the path's extension; an extension it has no
                // encoder for throws and is reported through the catch.
                image.Save(outputPath);
                
                return new ConvertResult { Success = true, Message = "转换成功", OutputPath = outputPath };
            }
            catch (Exception ex)
            {
                return new ConvertResult { Success = false, Message = $"转换失败: {ex.Message}" };
            }
        }
        
        /// <summary>
        /// 绘制实体到图片
        /// </summary>
        private static void DrawEntitiesToImage(IImageProcessingContext ctx, CadEntityData data, 
            (double minX, double minY, double maxX, double maxY) bounds, double scale, int height,
            Color defaultColor, bool useEntityColors, string bgColor, int imageWidth)
        {
            // Converts a CAD line weight in millimetres to pixels at 96 per inch, with a floor of
            // 1 px. For example, 0.5 mm gives 0.5*96/25.4 ≈ 1.89 px. A weight of 0 or below is
            // treated as 0.25 mm, which is about 0.94 px and so is raised to 1.
            float GetLineWidth(double lineWeight)
            {
                if (lineWeight <= 0) lineWeight = 0.25;
                return Math.Max(1, (float)(lineWeight * 96 / 25.4));
            }
            
            // 绘制Solid
            foreach (var solid in data.Solids)
            {
                // Fewer than three points cannot enclose an area, so such solids are skipped.
                // Solids are drawn first, so every later entity paints over them.
                if (solid.Points.Count >= 3)
                {
                    Color color = useEntityColors ? GetImageColorForIndex(solid.Color, bgColor) : defaultColor;
                    // CAD-to-pixel mapping used for every entity here: X shifts right by the 20 px
                    // border; Y is flipped by subtracting from height-20. With height 1080, scale
                    // 2 and a point 100 units above minY, y = 1080-20-200 = 860.
                    var points = solid.Points.Select(p => new PointF(
                        (float)(20 + (p.X - bounds.minX) * scale),
                        (float)(height - 20 - (p.Y - bounds.minY) * scale)
                    )).ToArray();
                    
                    ctx.FillPolygon(color, points);
                }
            }
            
            // 绘制填充图案(Hatch)
            foreach (var hatch in data.Hatches)
            {
                Color color = useEntityColors ? GetImageColorForIndex(hatch.Color, bgColor) : defaultColor;
                
                // Each boundary loop of a hatch is drawn separately; loops with fewer than three
                // points are ignored.
                foreach (var boundary in hatch.Boundaries)
                {
                    if (boundary.Count >= 3)
                    {
                        var points = boundary.Select(p => new PointF(
                            (float)(20 + (p.X - bounds.minX) * scale),
                            (float)(height - 20 - (p.Y - bounds.minY) * scale)
                        )).ToArray();
                        
                        // Solid hatches are filled. Pattern hatches are shown only by their
                        // outline at a fixed 1 px, ignoring any line weight.
                        if (hatch.IsSolid)
                        {
                            // 实心填充
                            ctx.FillPolygon(color, points);
                        }
                        else
                        {
                            // 图案填充用轮廓线表示
                            ctx.DrawPolygon(color, 1f, points);
                        }
                    }
                }
            }
            
            // 绘制线条
            foreach (var line in data.Lines)
            {
                Color color = useEntityColors ? GetImageColorForIndex(line.Color, bgColor) : defaultColor;
                float lineThickness = GetLineWidth(line.LineWeight);
                // A line becomes a single two-point segment in the same flipped pixel space.
                var points = new[]
                {
                    new PointF((float)(20 + (line.X1 - bounds.minX) * scale), 
                               (float)(height - 20 - (line.Y1 - bounds.minY) * scale)),
                    new PointF((float)(20 + (line.X2 - bounds.minX) * scale), 
                               (float)(height - 20 - (line.Y2 - bounds.minY) * scale))
                };
                
                ctx.DrawLine(color, lineThickness, points);
            }
            
            // 绘制圆
            foreach (var circle in data.Circles)
            {
                Color color = useEntityColors ? GetImageColorForIndex(circle.Color, bgColor) : defaultColor;
                float lineThickness = GetLineWidth(circle.LineWeight);
                double centerX = 20 + (circle.CX - bounds.minX) * scale;
                double centerY = height - 20 - (circle.CY - bounds.minY) * scale;
                // The radius is scaled only, not offset, because it is a length rather than a
                // position.
                double r = circle.Radius * scale;
                
                // 生成圆的多边形点
                int segments = 64;
                // The circle is drawn as a 64-segment polyline. Taking segments+1 points makes the
                // last point equal the first (angles 0 and 2π), so the outline closes. Because a
                // full circle is symmetric, the un-flipped +sin here gives the same shape.
                var points = Enumerable.Range(0, segments + 1).Select(i =>
                {
                    double angle = i * 2 * Math.PI / segments;
                    return new PointF(
                        (float)(centerX + r * Math.Cos(angle)),
                        (float)(centerY + r * Math.Sin(angle))
                    );
                }).ToArray();
                
                ctx.DrawLine(color, lineThickness, points);
            }
            
            // 绘制圆弧
            foreach (var arc in data.Arcs)
            {
                Color color = useEntityColors ? GetImageColorForIndex(arc.Color, bgColor) : defaultColor;
                float lineThickness = GetLineWidth(arc.LineWeight);
                double centerX = 20 + (arc.CX - bounds.minX) * scale;
                double centerY = height - 20 - (arc.CY - bounds.minY) * scale;
                // Arcs whose pixel radius exceeds twice the image width are skipped; on a
                // 1920-wide canvas that is any r over 3840 px.
                double r = arc.Radius * scale;
                
                // 半径过大（超过图片宽度的2倍）视为异常值，跳过
                if (r > imageWidth * 2) continue;

                // 计算角度范围 (屏幕坐标Y轴向下，需要翻转角度)
                double startAngle = arc.StartAngle;
                // The sweep is made to fall in (0, 360]. Start 350 and end 10 give -340, which
                // becomes 20. Equal start and end give 0, which becomes 360.
                double endAngle = arc.EndAngle;
                
                // 计算角度跨度 (0-360)
                double sweep = endAngle - startAngle;
                while (sweep <= 0) sweep += 360;
                while (sweep > 360) sweep -= 360;
                
                // Only sweeps of at most 359° are drawn, so an arc whose normalised sweep is 360
                // (equal start and end angles) produces nothing.
                if (sweep <= 359)
                {
                    // 转换为弧度
                    double startRad = startAngle * Math.PI / 180;
                    double rangeRad = sweep * Math.PI / 180;
                    
                    // Roughly one segment per 5° with at least 16: a 270° sweep gets 54 segments,
                    // and a 45° sweep gets 16 instead of 9.
                    int segments = Math.Max(16, (int)(sweep / 5.0)); // 每5度一段
                    var points = new System.Collections.Generic.List<PointF>();
                    for (int i = 0; i <= segments; i++)
                    {
                        // Angles advance from the start angle in the increasing direction;
                        // subtracting r·sin flips Y so the arc turns the same way on screen as in
                        // CAD coordinates.
                        double angle = startRad + rangeRad * i / segments;
                        points.Add(new PointF(
                            (float)(centerX + r * Math.Cos(angle)),
                            (float)(centerY - r * Math.Sin(angle))
                        ));
                    }
                    
                    // The loop always adds segments+1 ≥ 17 points, so this check always passes
                    // here.
                    if (points.Count >= 2)
                    {
                        ctx.DrawLine(color, lineThickness, points.ToArray());
                    }
                }
            }
            
            // 绘制多段线
            foreach (var poly in data.Polylines)
            {
                // A polyline needs at least two points to be drawn at all.
                if (poly.Points.Count >= 2)
                {
                    Color color = useEntityColors ? GetImageColorForIndex(poly.Color, bgColor) : defaultColor;
                    float lineThickness = GetLineWidth(poly.LineWeight);
                    var points = poly.Points.Select(p => new PointF(
                        (float)(20 + (p.X - bounds.minX) * scale),
                        (float)(height - 20 - (p.Y - bounds.minY) * scale)
                    )).ToList();
                    
                    // 如果是闭合多段线，添加首点到尾点的连线
                    if (poly.IsClosed && points.Count > 2)
                    {
                        // Closing is done by repeating the first point at the end. With exactly
                        // two points, a closed polyline is left as a single segment.
                        points.Add(points[0]);
                    }
                    
                    ctx.DrawLine(color, lineThickness, points.ToArray());
                }
            }
            
            // 绘制文字
            foreach (var text in data.Texts)
            {
                // Empty or null text is skipped before any font work.
                if (!string.IsNullOrEmpty(text.Content))
                {
                    Color color = useEntityColors ? GetImageColorForIndex(text.Color, bgColor) : defaultColor;
                    float x = (float)(20 + (text.X - bounds.minX) * scale);
                    // The anchor is the CAD insertion point in pixel space. The font size is the
                    // text height times the scale, clamped to 1–500 px: height 2.5 at scale 0.5
                    // gives 1.25, and anything below 1 is raised to 1.
                    float y = (float)(height - 20 - (text.Y - bounds.minY) * scale);
                    
                    // 文字以基线为基准，估算字高在绘图比例下的大小
                    float fontSize = (float)Math.Clamp(text.Height * scale, 1.0, 500.0);
                    
                    try
                    {
                        var font = GetSystemFont(fontSize);
                        // With top-left alignment, the origin is raised by 0.8 of the font size so
                        // the glyphs sit roughly on the CAD baseline.
                        var options = new SixLabors.ImageSharp.Drawing.Processing.RichTextOptions(font)
                        {
                            // DXF 的 Y 是文字基线，这里上移约 0.8 个字高作为顶部位置
                            Origin = new PointF(x, y - fontSize * 0.8f),
                            // 设置为左上对齐
                            HorizontalAlignment = SixLabors.Fonts.HorizontalAlignment.Left,
                            VerticalAlignment = SixLabors.Fonts.VerticalAlignment.Top
                        };
                        
                        // A font or layout error for one text entity only drops that entity; the
                        // remaining texts still draw.
                        ctx.DrawText(options, text.Content, new SolidBrush(color));
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 获取图片颜色（根据背景调整）
        /// </summary>
        private static Color GetImageColorForIndex(int colorIndex, string bgColor)
        {
            // Colour resolution is shared with the SVG path through
            // CadConverterUtils.GetDrawingColor, told whether the background is black. Only R, G
            // and B are copied, so the result is opaque.
            var drawingColor = CadConverterUtils.GetDrawingColor(colorIndex, bgColor == "黑色");
            return Color.FromRgb(drawingColor.R, drawingColor.G, drawingColor.B);
        }

        /// <summary>
        /// 获取系统中可用的字体（支持中文和英文）
        /// </summary>
        private static SixLabors.Fonts.Font GetSystemFont(float size)
        {
            // The family is resolved once and cached in the shared static field; later calls only
            // create a font of the requested size.
            if (_fontFamily == null)
            {
                // 1. 优先尝试常用字体名
                string[] fontNames = { "Microsoft YaHei", "SimSun", "SimHei", "KaiTi", "FangSong" };
                
                foreach (var name in fontNames)
                {
                    // Named families are tried in array order through the installed-font registry,
                    // and the first one found wins.
                    if (SixLabors.Fonts.SystemFonts.TryGet(name, out var family))
                    {
                        _fontFamily = family;
                        break;
                    }
                }
                
                // 2. 如果没找到，尝试从字体文件加载
                if (_fontFamily == null)
                {
                    // Next, fixed Windows font-file paths are loaded into a private collection. A
                    // file that is missing or fails to load is passed over for the next one.
                    _fontCollection = new SixLabors.Fonts.FontCollection();
                    string[] fontFiles = { 
                        @"C:\Windows\Fonts\msyh.ttc", 
                        @"C:\Windows\Fonts\simsun.ttc", 
                        @"C:\Windows\Fonts\simhei.ttf"
                    };
                    
                    foreach (var file in fontFiles)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            try 
                            {
                                _fontFamily = _fontCollection.Add(file);
                                break;
                            }
                            catch { }
                        }
                    }
                }
                
                // 3. 如果还是没找到，使用第一个可用字体
                if (_fontFamily == null)
                {
                    // As a last resort the first installed family is taken; FirstOrDefault yields
                    // default when no families are installed.
                    _fontFamily = SixLabors.Fonts.SystemFonts.Families.FirstOrDefault();
                }
            }
            
            // Every font returned is the regular style of the cached family at the given size.
            return _fontFamily.Value.CreateFont(size, SixLabors.Fonts.FontStyle.Regular);
        }
        
        /// <summary>
        /// CAD格式转SVG
        /// </summary>
        private static ConvertResult ConvertCadToSvg(string inputPath, string outputPath, 
            ConvertOptions options, bool useThickLines = false)
        {
            // All exceptions become a failed ConvertResult; a half-written file may be left behind
            // if the write itself fails.
            try
            {
                CadEntityData? cadData = ReadCadFile(inputPath);
                if (cadData == null)
                {
                    return new ConvertResult { Success = false, Message = "无法读取CAD文件" };
                }
                
                float strokeWidth;
                (double minX, double minY, double maxX, double maxY) bounds = GetTightContentBounds(cadData);
                // Each content dimension is raised to at least 100 drawing units. This keeps the
                // scale finite for zero-size content, such as a single point, and stops tiny
                // drawings from being blown up to fill the page.
                double contentWidth = Math.Max(bounds.maxX - bounds.minX, 100);
                double contentHeight = Math.Max(bounds.maxY - bounds.minY, 100);
                
                // 纸张尺寸处理
                var (paperWidthMm, paperHeightMm) = CadConverterUtils.GetPaperSizeMm(options.PaperSize);
                // The paper is turned to match the content's orientation: wider content gets
                // landscape paper, otherwise portrait. If a size of 210×297 mm comes back and the
                // content is wider than tall, the page becomes 297×210.
                bool isLandscape = contentWidth > contentHeight;
                
                double actualPaperWidthMm, actualPaperHeightMm;
                
                if (isLandscape && paperWidthMm < paperHeightMm)
                {
                    actualPaperWidthMm = paperHeightMm;
                    actualPaperHeightMm = paperWidthMm;
                }
                else if (!isLandscape && paperWidthMm > paperHeightMm)
                {
                    actualPaperWidthMm = paperHeightMm;
                    actualPaperHeightMm = paperWidthMm;
                }
                else
                {
                    actualPaperWidthMm = paperWidthMm;
                    actualPaperHeightMm = paperHeightMm;
                }
                
                // The viewBox uses 96 units per inch, so a 297×210 mm page becomes about
                // 1122.5×793.7 units.
                double svgWidth = actualPaperWidthMm * 96 / 25.4;
                double svgHeight = actualPaperHeightMm * 96 / 25.4;
                
                // The margin is 2% of the shorter page side, about 15.9 units on that page,
                // applied on all four sides.
                double margin = Math.Min(svgWidth, svgHeight) * 0.02;
                double drawableWidth = svgWidth - margin * 2;
                double drawableHeight = svgHeight - margin * 2;
                
                // Uniform scale fitting the content inside the drawable area. For content 1000×400
                // on the page above, the scale is min(1090.8/1000, 762/400) ≈ 1.091.
                double svgScale = Math.Min(drawableWidth / contentWidth, drawableHeight / contentHeight);
                
                double scaledContentWidth = contentWidth * svgScale;
                double scaledContentHeight = contentHeight * svgScale;
                // The leftover space is split evenly so the content is centred. In the example the
                // width is filled and offsetX ≈ 15.9, while offsetY ≈ 15.9 + (762 - 436.3)/2 ≈
                // 178.7.
                double offsetX = margin + (drawableWidth - scaledContentWidth) / 2;
                double offsetY = margin + (drawableHeight - scaledContentHeight) / 2;
                
                // 坐标转换函数
                float TransformX(double cadX) => (float)(offsetX + (cadX - bounds.minX) * svgScale);
                // Y is flipped so CAD's upward axis points down in SVG. The content's minY maps to
                // svgHeight - offsetY, the bottom of the centred area.
                float TransformY(double cadY) => (float)(svgHeight - offsetY - (cadY - bounds.minY) * svgScale);
                float TransformSize(double size) => (float)(size * svgScale);
                
                // Line weights in millimetres become viewBox units at 96 per inch, independent of
                // the drawing scale: 0.5 mm gives about 1.89. Zero or negative weights fall back
                // to strokeWidth, which is assigned further down but before any stroke is built.
                float GetSvgStrokeWidth(double lineWeight)
                {
                    if (lineWeight <= 0) return strokeWidth;
                    return (float)(lineWeight * 96 / 25.4);
                }
                
                // Width and height in millimetres, paired with a viewBox in 96-per-inch units,
                // make one viewBox unit equal 1/96 inch, so the file keeps the paper size.
                var svgDoc = new SvgDocument
                {
                    Width = new SvgUnit(SvgUnitType.Millimeter, (float)actualPaperWidthMm),
                    Height = new SvgUnit(SvgUnitType.Millimeter, (float)actualPaperHeightMm),
                    ViewBox = new SvgViewBox(0, 0, (float)svgWidth, (float)svgHeight)
                };
                
                // 设置背景色
                if (options.BgColor != "透明")
                {
                    // The rectangle's millimetre size resolves to the same user units as the
                    // viewBox, so it covers the whole page. Added first, it sits beneath every
                    // entity.
                    var bgRect = new SvgRectangle
                    {
                        X = 0, Y = 0,
                        Width = svgDoc.Width, Height = svgDoc.Height,
                        Fill = new SvgColourServer(options.BgColor == "黑色" ? System.Drawing.Color.Black : System.Drawing.Color.White)
                    };
                    svgDoc.Children.Add(bgRect);
                }
                
                bool useEntityColors = options.LineColor == "彩色";
                // Same three colour modes as the raster path, built as SVG paint servers; one
                // default server is shared by all entities that do not use their own colour.
                var defaultSvgColor = options.LineColor == "黑白" ? GetSvgColorForIndex(7, options.BgColor) : new SvgColourServer(System.Drawing.Color.Blue);
                
                // 计算内容尺寸阈值（用于过滤异常超大的实体）
                double maxContentSize = Math.Sqrt(contentWidth * contentWidth + contentHeight * contentHeight);
                // The content diagonal (for 300×400 it is 500) is the largest radius allowed for
                // circles and arcs; the page diagonal drives the thick stroke width.
                double maxSvgSize = Math.Sqrt(svgWidth * svgWidth + svgHeight * svgHeight);
                
                // 计算线宽
                if (useThickLines)
                {
                    // Thick lines are 1/500 of the page diagonal, at least 1: about 2.75 units for
                    // the 297×210 page. Otherwise the default is 0.34 units.
                    strokeWidth = (float)Math.Max(1.0, maxSvgSize / 500);
                }
                else
                {
                    strokeWidth = 0.34f;
                }
                
                // 绘制填充图案
                foreach (var hatch in cadData.Hatches)
                {
                    // Children are painted in the order they are added: hatches, solids, lines,
                    // dots, circles, arcs, polylines, then text on top.
                    var svgColor = useEntityColors ? GetSvgColorForIndex(hatch.Color, options.BgColor) : defaultSvgColor;
                    
                    foreach (var boundary in hatch.Boundaries)
                    {
                        // Boundary points are written as flat x, y pairs in page coordinates;
                        // loops with fewer than three points are skipped.
                        if (boundary.Count >= 3)
                        {
                            var points = new SvgPointCollection();
                            foreach (var p in boundary)
                            {
                                points.Add(new SvgUnit(TransformX(p.X)));
                                points.Add(new SvgUnit(TransformY(p.Y)));
                            }
                            
                            if (hatch.IsSolid)
                            {
                                // 实心填充
                                svgDoc.Children.Add(new SvgPolygon
                                {
                                    Points = points,
                                    Fill = svgColor,
                                    Stroke = SvgPaintServer.None
                                });
                            }
                            else
                            {
                                // 图案填充用轮廓表示
                                svgDoc.Children.Add(new SvgPolygon
                                {
                                    Points = points,
                                    Stroke = svgColor,
                                    StrokeWidth = strokeWidth,
                                    Fill = SvgPaintServer.None
                                });
                            }
                        }
                    }
                }
                
                // 绘制SOLID
                foreach (var solid in cadData.Solids)
                {
                    // Solids become filled, unstroked polygons built from their points in order.
                    if (solid.Points.Count >= 3)
                    {
                        var svgColor = useEntityColors ? GetSvgColorForIndex(solid.Color, options.BgColor) : defaultSvgColor;
                        var points = new SvgPointCollection();
                        
                        foreach (var p in solid.Points)
                        {
                            points.Add(new SvgUnit(TransformX(p.X)));
                            points.Add(new SvgUnit(TransformY(p.Y)));
                        }
                        
                        svgDoc.Children.Add(new SvgPolygon
                        {
                            Points = points,
                            Fill = svgColor,
                            Stroke = SvgPaintServer.None
                        });
                    }
                }
                
                // 绘制线条
                foreach (var line in cadData.Lines)
                {
                    var svgColor = useEntityColors ? GetSvgColorForIndex(line.Color, options.BgColor) : defaultSvgColor;
                    svgDoc.Children.Add(new SvgLine
                    {
                        StartX = new SvgUnit(TransformX(line.X1)),
                        StartY = new SvgUnit(TransformY(line.Y1)),
                        EndX = new SvgUnit(TransformX(line.X2)),
                        EndY = new SvgUnit(TransformY(line.Y2)),
                        Stroke = svgColor,
                        StrokeWidth = GetSvgStrokeWidth(line.LineWeight),
                        StrokeLineCap = SvgStrokeLineCap.Round,
                        StrokeLineJoin = SvgStrokeLineJoin.Round
                    });
                }
                
                // 绘制小点
                foreach (var circle in cadData.Circles)
                {
                    // Circles with radius 0.1 or less in drawing units become filled dots with a
                    // fixed radius of 0.5 viewBox units, so they stay visible at any scale.
                    if (circle.Radius <= 0.1)
                    {
                        var svgColor = useEntityColors ? GetSvgColorForIndex(circle.Color, options.BgColor) : defaultSvgColor;
                        svgDoc.Children.Add(new SvgCircle
                        {
                            CenterX = new SvgUnit(TransformX(circle.CX)),
                            CenterY = new SvgUnit(TransformY(circle.CY)),
                            Radius = new SvgUnit(0.5f),
                            Fill = svgColor,
                            Stroke = SvgPaintServer.None
                        });
                    }
                }
                
                // 绘制圆
                foreach (var circle in cadData.Circles)
                {
                    // The remaining circles are drawn as outlines at their scaled radius, unless
                    // the radius is larger than the content diagonal.
                    if (circle.Radius > 0.1 && circle.Radius <= maxContentSize)
                    {
                        var svgColor = useEntityColors ? GetSvgColorForIndex(circle.Color, options.BgColor) : defaultSvgColor;
                        svgDoc.Children.Add(new SvgCircle
                        {
                            CenterX = new SvgUnit(TransformX(circle.CX)),
                            CenterY = new SvgUnit(TransformY(circle.CY)),
                            Radius = new SvgUnit(TransformSize(circle.Radius)),
                            Stroke = svgColor,
                            StrokeWidth = GetSvgStrokeWidth(circle.LineWeight),
                            Fill = SvgPaintServer.None,
                            StrokeLineCap = SvgStrokeLineCap.Round,
                            StrokeLineJoin = SvgStrokeLineJoin.Round
                        });
                    }
                }
                
                // 绘制圆弧
                foreach (var arc in cadData.Arcs)
                {
                    // Arcs larger than the content diagonal are dropped, as with circles.
                    if (arc.Radius <= maxContentSize)
                    {
                        var svgColor = useEntityColors ? GetSvgColorForIndex(arc.Color, options.BgColor) : defaultSvgColor;
                        
                        float arcCenterX = TransformX(arc.CX);
                        float arcCenterY = TransformY(arc.CY);
                        float arcRadius = TransformSize(arc.Radius);
                        
                        // 计算起始和终止点
                        double startAngleRad = arc.StartAngle * Math.PI / 180;
                        double endAngleRad = arc.EndAngle * Math.PI / 180;
                        
                        // 计算角度跨度
                        double sweepAngle = arc.EndAngle - arc.StartAngle;
                        while (sweepAngle <= 0) sweepAngle += 360;
                        while (sweepAngle > 360) sweepAngle -= 360;
                        
                        // The sweep normalisation and the 359° cutoff match the raster path, so an
                        // arc with equal start and end angles is not drawn.
                        if (sweepAngle <= 359)
                        {
                            // Endpoints are computed in page space, subtracting sin to flip Y; the
                            // centre and radius have already been transformed.
                            double startX = arcCenterX + arcRadius * Math.Cos(startAngleRad);
                            double startY = arcCenterY - arcRadius * Math.Sin(startAngleRad);
                            double endX = arcCenterX + arcRadius * Math.Cos(endAngleRad);
                            double endY = arcCenterY - arcRadius * Math.Sin(endAngleRad);
                            
                            // The large-arc flag picks the longer of the two possible arcs through
                            // the endpoints: a 200° sweep sets it to 1, a 120° sweep to 0.
                            int largeArcFlag = sweepAngle > 180 ? 1 : 0;
                            // Sweep-flag 0 traces from start to end in the direction that, after
                            // the Y flip, matches increasing CAD angles. F4 keeps four decimals in
                            // the path data.
                            string arcPath = $"M {startX:F4} {startY:F4} A {arcRadius:F4} {arcRadius:F4} 0 {largeArcFlag} 0 {endX:F4} {endY:F4}";
                            
                            svgDoc.Children.Add(new SvgPath
                            {
                                PathData = SvgPathBuilder.Parse(arcPath),
                                Stroke = svgColor,
                                StrokeWidth = GetSvgStrokeWidth(arc.LineWeight),
                                Fill = SvgPaintServer.None,
                                StrokeLineCap = SvgStrokeLineCap.Round,
                                StrokeLineJoin = SvgStrokeLineJoin.Round
                            });
                        }
                    }
                }
                
                // 绘制多段线
                foreach (var poly in cadData.Polylines)
                {
                    // Polylines with fewer than two points are skipped.
                    if (poly.Points.Count >= 2)
                    {
                        var svgColor = useEntityColors ? GetSvgColorForIndex(poly.Color, options.BgColor) : defaultSvgColor;
                        var points = new SvgPointCollection();
                        
                        foreach (var p in poly.Points)
                        {
                            points.Add(new SvgUnit(TransformX(p.X)));
                            points.Add(new SvgUnit(TransformY(p.Y)));
                        }
                        
                        // Closed polylines become polygons, which join the last point back to the
                        // first; open ones stay polylines. Both are unfilled.
                        if (poly.IsClosed)
                        {
                            svgDoc.Children.Add(new SvgPolygon
                            {
                                Points = points,
                                Stroke = svgColor,
                                StrokeWidth = GetSvgStrokeWidth(poly.LineWeight),
                                Fill = SvgPaintServer.None,
                                StrokeLineCap = SvgStrokeLineCap.Round,
                                StrokeLineJoin = SvgStrokeLineJoin.Round
                            });
                        }
                        else
                        {
                            svgDoc.Children.Add(new SvgPolyline
                            {
                                Points = points,
                                Stroke = svgColor,
                                StrokeWidth = GetSvgStrokeWidth(poly.LineWeight),
                                Fill = SvgPaintServer.None,
                                StrokeLineCap = SvgStrokeLineCap.Round,
                                StrokeLineJoin = SvgStrokeLineJoin.Round
                            });
                        }
                    }
                }
                
                // 绘制文字
                foreach (var text in cadData.Texts)
                {
                    if (!string.IsNullOrEmpty(text.Content))
                    {
                        var svgColor = useEntityColors ? GetSvgColorForIndex(text.Color, options.BgColor) : defaultSvgColor;
                        
                        // The font size in viewBox units is the text height times the scale,
                        // clamped to 1–1000. The raster path caps at 500 instead.
                        double fontSize = Math.Clamp(text.Height * svgScale, 1.0, 1000.0);
                        
                        // DXF Y是文字基线，按字体高度的一定比例下移Y坐标
                        double baselineAdjustment = fontSize * 0.35f;
                        
                        var svgText = new SvgText
                        {
                            X = new SvgUnitCollection { new SvgUnit(TransformX(text.X)) },
                            Y = new SvgUnitCollection { new SvgUnit((float)(TransformY(text.Y) + baselineAdjustment)) },
                            Text = text.Content,
                            FontSize = new SvgUnit((float)fontSize),
                            FontFamily = "SimHei, Microsoft YaHei, SimSun, Arial, sans-serif",
                            Fill = svgColor
                        };
                        
                        svgDoc.Children.Add(svgText);
                    }
                }
                
                // 保存SVG
                var settings = new System.Xml.XmlWriterSettings 
                { 
                    Encoding = new System.Text.UTF8Encoding(false),
                    Indent = true
                };
                // The XmlWriter uses UTF-8 without a byte-order mark and indents the output;
                // disposing it flushes and closes the file.
                using (var writer = System.Xml.XmlWriter.Create(outputPath, settings))
                {
                    svgDoc.Write(writer);
                }
                
                return new ConvertResult { Success = true, Message = "转换成功", OutputPath = outputPath };
            }
            catch (Exception ex)
            {
                return new ConvertResult { Success = false, Message = $"转换失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// SVG counterpart of GetImageColorForIndex: the same index and background lookup, wrapped
        /// directly in a colour server.
        /// </summary>
        private static SvgColourServer GetSvgColorForIndex(int colorIndex, string bgColor)
        {
            var color = CadConverterUtils.GetDrawingColor(colorIndex, bgColor == "黑色");
            return new SvgColourServer(color);
        }
    }
}
