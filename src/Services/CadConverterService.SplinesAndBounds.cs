/*
 * Samples spline entities into 2D point lists, finds a drawing's content rectangle with outlying
 * coordinates trimmed, and traces a PDF into a DXF by driving Inkscape. EvaluateSpline uses De
 * Boor evaluation when the knot vector is long enough, and otherwise a Catmull-Rom curve through
 * the control points. GetTightContentBounds gathers points from every entity list of a
 * CadEntityData, sorts X and Y separately, trims each axis with GetBoundsWithIQR and pads the
 * result. TryTraceBitmapFromPdf runs fixed steps in order, each passing the next a temporary file,
 * and deletes those files however it exits.
 */
using System;
using System.IO;
using CSMath;
using System.Collections.Generic;
using System.Linq;

namespace CadConverter.Services
{
    public static partial class CadConverterService
    {
        // ==================== 样条曲线求值 ====================

        private static List<(double X, double Y)> EvaluateSpline(ACadSharp.Entities.Spline spline)
        {
            var pts = new List<(double X, double Y)>();
            var controlPoints = spline.ControlPoints.ToList();
            var knots = spline.Knots.ToList();
            int degree = spline.Degree;

            // Under two control points the result is empty. A B-spline needs control points +
            // degree + 1 knots, so 4 cubic control points need 8; with fewer, the Catmull-Rom
            // fallback is used.
            if (controlPoints.Count < 2) return pts;

            // 如果节点数量不足，使用简化的样条插值
            if (knots.Count < controlPoints.Count + degree + 1)
            {
                // Catmull-Rom 样条插值
                return EvaluateCatmullRomSpline(
                    controlPoints.Select(cp => (cp.X, cp.Y)).ToList(),
                    isClosed: spline.IsClosed);
            }

            // 标准 NURBS 样条评估（De Boor 算法）
            int segments = Math.Max(controlPoints.Count * 10, 64);
            // Sampling uses ten segments per control point with a floor of 64, so 5 points give 64
            // and 12 give 120. The domain runs from knots[degree] to knots[count - degree - 1]:
            // clamped cubic knots 0,0,0,0,1,1,1,1 give 0 to 1.
            double uMin = knots[degree];
            double uMax = knots[knots.Count - degree - 1];

            for (int i = 0; i <= segments; i++)
            {
                // With i == segments, t equals uMax exactly, so the last sample is the curve's
                // end; the loop yields segments + 1 points.
                double t = uMin + (uMax - uMin) * i / segments;
                var pt = DeBoor(degree, controlPoints, knots, t);
                pts.Add((pt.X, pt.Y));
            }

            return pts;
        }

        /// <summary>De Boor 算法计算 NURBS 曲线上的点</summary>
        private static XYZ DeBoor(int degree, List<XYZ> controlPoints, List<double> knots, double t)
        {
            // n is the last control point index; k starts at degree so a t below every span uses
            // the first one.
            int n = controlPoints.Count - 1;
            int k = degree;

            // 找到节点区间
            for (int i = degree; i < n + 1; i++)
            {
                // Finds k with knots[k] <= t < knots[k+1], searching only spans degree..n.
                if (t >= knots[i] && t < knots[i + 1])
                {
                    k = i;
                    break;
                }
            }
            // t at or past the domain end fits no half-open span, so it takes the last span; in
            // the clamped cubic example t = 1 gives k = 3.
            if (t >= knots[n + 1]) k = n;

            // 初始化工作数组
            var work = new XYZ[degree + 1];
            for (int i = 0; i <= degree; i++)
            {
                // Seeds the work array with the degree + 1 control points that act on span k,
                // clamped to 0..n so no index leaves the list.
                int idx = Math.Max(0, Math.Min(n, k - degree + i));
                work[i] = controlPoints[idx];
            }

            // 迭代计算
            for (int r = 1; r <= degree; r++)
            {
                // i runs downward so work[i - 1] still holds the previous round's value when
                // work[i] is overwritten.
                for (int i = degree; i >= r; i--)
                {
                    int knotIdx = k - degree + i;
                    // The blend factor is (t - knots[j]) / (knots[j + degree - r + 1] - knots[j])
                    // with j = k - degree + i; a zero-length span from repeated knots gives u = 0
                    // instead of dividing by zero.
                    double span = knots[knotIdx + degree - r + 1] - knots[knotIdx];
                    double u = span > 1e-10 ? (t - knots[knotIdx]) / span : 0;
                    work[i] = new XYZ(
                        (1 - u) * work[i - 1].X + u * work[i].X,
                        (1 - u) * work[i - 1].Y + u * work[i].Y,
                        0);
                }
            }

            // After degree rounds the last slot holds the point at t, with Z always 0.
            return work[degree];
        }

        /// <summary>Catmull-Rom 样条插值（作为 NURBS 不可用时的后备方案）</summary>
        private static List<(double X, double Y)> EvaluateCatmullRomSpline(
            List<(double X, double Y)> points, bool isClosed)
        {
            var result = new List<(double X, double Y)>();
            // Under two points there is no segment; exactly two come back unchanged as a straight
            // line.
            if (points.Count < 2) return result;
            if (points.Count == 2)
            {
                result.Add(points[0]);
                result.Add(points[1]);
                return result;
            }

            // Each segment is sampled at t = 0, 0.1 … 0.9; t = 1 is skipped because it equals the
            // next segment's start.
            int segmentsPerCurve = 10;

            for (int i = 0; i < points.Count - 1; i++)
            {
                // At the ends the missing neighbour is the end point itself.
                var p0 = i > 0 ? points[i - 1] : points[i];
                var p1 = points[i];
                var p2 = points[i + 1];
                var p3 = i + 2 < points.Count ? points[i + 2] : points[i + 1];

                for (int j = 0; j < segmentsPerCurve; j++)
                {
                    double t = (double)j / segmentsPerCurve;
                    double t2 = t * t;
                    double t3 = t2 * t;

                    // Catmull-Rom 矩阵
                    double x = 0.5 * ((2 * p1.X) +
                        (-p0.X + p2.X) * t +
                        (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2 +
                        (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3);

                    // At t = 0 both expressions reduce to p1, so every segment starts exactly on
                    // its point.
                    double y = 0.5 * ((2 * p1.Y) +
                        (-p0.Y + p2.Y) * t +
                        (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2 +
                        (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3);

                    result.Add((x, y));
                }
            }
            // No segment samples t = 1, so the last point is added here; N points give 10·(N-1)+1
            // samples, e.g. 4 give 31.
            result.Add(points[points.Count - 1]);

            // Closing only repeats the first sample; the tangents at the seam still come from the
            // duplicated end points.
            if (isClosed && result.Count > 0)
            {
                result.Add(result[0]);
            }

            return result;
        }

        // ==================== 图纸整体包络矩形计算（排除离群点） ====================

        private static (double MinX, double MinY, double MaxX, double MaxY) GetTightContentBounds(CadEntityData data)
        {
            // X and Y are kept in separate lists and sorted independently, so each axis is trimmed
            // by its own distribution.
            var allX = new List<double>();
            var allY = new List<double>();

            void CollectPoint(double px, double py)
            {
                // NaN, infinite and beyond-±1e9 coordinates are dropped before they can shift the
                // quartiles.
                if (double.IsNaN(px) || double.IsNaN(py) || double.IsInfinity(px) || double.IsInfinity(py)) return;
                if (Math.Abs(px) > 1e9 || Math.Abs(py) > 1e9) return;
                allX.Add(px);
                allY.Add(py);
            }

            foreach (var l in data.Lines) { CollectPoint(l.X1, l.Y1); CollectPoint(l.X2, l.Y2); }
            foreach (var pl in data.Polylines) foreach (var p in pl.Points) CollectPoint(p.X, p.Y);
            // Circles and arcs add only their centre, and only for radii in (0, 1e6).
            foreach (var c in data.Circles) { if (c.Radius > 0 && c.Radius < 1e6) CollectPoint(c.CX, c.CY); }
            foreach (var a in data.Arcs) { if (a.Radius > 0 && a.Radius < 1e6) CollectPoint(a.CX, a.CY); }
            foreach (var t in data.Texts)
            {
                if (string.IsNullOrWhiteSpace(t.Content)) continue;
                CollectPoint(t.X, t.Y);
                // A NaN, infinite or negative height counts as 0, leaving only the anchor point.
                double th = t.Height;
                if (double.IsNaN(th) || double.IsInfinity(th) || th < 0) th = 0;
                if (th > 0)
                {
                    CollectPoint(t.X, t.Y + th);
                    // Width is estimated at 0.6 × height per character, capped at 20000: height
                    // 2.5 and four characters give width 6 and a far corner at (X + 6, Y + 2.5).
                    double tw = th * 0.6 * t.Content.Length;
                    tw = Math.Min(tw, 20000);
                    CollectPoint(t.X + tw, t.Y);
                    CollectPoint(t.X + tw, t.Y + th);
                }
            }
            foreach (var h in data.Hatches) foreach (var boundary in h.Boundaries) foreach (var p in boundary) CollectPoint(p.X, p.Y);
            foreach (var s in data.Solids) foreach (var p in s.Points) CollectPoint(p.X, p.Y);

            // With no usable point the bounds are a fixed 0..100 square.
            if (allX.Count == 0)
                return (0, 0, 100, 100);

            allX.Sort();
            allY.Sort();

            var (px1, px2) = GetBoundsWithIQR(allX);
            var (py1, py2) = GetBoundsWithIQR(allY);

            double width = px2 - px1;
            double height = py2 - py1;
            // Every edge is padded by 1% of the larger side: 1000 by 500 gives 10.
            double padding = Math.Max(width, height) * 0.01;

            return (px1 - padding, py1 - padding, px2 + padding, py2 + padding);
        }

        /// <summary>
        /// Keeps the full range unless it exceeds ten times the 5th–95th percentile spread or
        /// 500000; then values more than five spreads, and at least 500 units, beyond p5 or p95 are
        /// cut.
        /// </summary>
        private static (double Low, double High) GetBoundsWithLooseIQR(List<double> sortedValues)
        {
            if (sortedValues == null || sortedValues.Count == 0) return (0, 0);
            if (sortedValues.Count == 1) return (sortedValues[0], sortedValues[0]);

            double minVal = sortedValues[0];
            double maxVal = sortedValues[sortedValues.Count - 1];
            double totalRange = maxVal - minVal;

            if (totalRange < 1.0) return (minVal, maxVal);

            int count = sortedValues.Count;
            // Percentiles are read at floored indices without interpolation: for 40 values, index
            // 2 and 38.
            double p5 = sortedValues[(int)(count * 0.05)];
            double p95 = sortedValues[(int)(count * 0.95)];
            double spread = p95 - p5;

            if (totalRange > spread * 10 || totalRange > 500000)
            {
                double margin = Math.Max(spread, 100) * 5;
                double lowerLimit = p5 - margin;
                double upperLimit = p95 + margin;

                // On the sorted list these give the smallest and largest values inside the limits.
                // Example: p5 = 0, p95 = 1000, max 50000 gives margin 5000, so the high end
                // becomes the largest value up to 6000.
                minVal = sortedValues.FirstOrDefault(v => v >= lowerLimit, minVal);
                maxVal = sortedValues.LastOrDefault(v => v <= upperLimit, maxVal);
            }

            return (minVal, maxVal);
        }

        /// <summary>使用 IQR 方法获取排除离群点的边界，保留主要内容</summary>
        private static (double Low, double High) GetBoundsWithIQR(List<double> sortedValues)
        {
            // Ten or fewer values are too few for quartiles, so their full range is kept.
            if (sortedValues.Count == 0) return (0, 100);
            if (sortedValues.Count == 1) return (sortedValues[0], sortedValues[0]);
            if (sortedValues.Count <= 10) return (sortedValues[0], sortedValues[sortedValues.Count - 1]);

            int count = sortedValues.Count;
            // Quartiles use floored indices: for 20 values, index 5 and 15.
            double q1 = sortedValues[count / 4];
            double q3 = sortedValues[3 * count / 4];
            double iqr = q3 - q1;

            // When the middle half spans under one unit, the fences would be near zero, so the 5th
            // and 95th percentiles are returned instead.
            if (iqr < 1.0)
            {
                // 回退到 5%-95% 分位数
                return (sortedValues[(int)(count * 0.05)], sortedValues[(int)(count * 0.95)]);
            }

            // 使用 1.5 倍 IQR 规则（保留更多内容）
            double lowerBound = q1 - 1.5 * iqr;
            // With q1 = 0 and q3 = 100 the fences keep -150..250.
            double upperBound = q3 + 1.5 * iqr;

            // 找到第一个和最后一个在范围内的值
            double lowVal = sortedValues.FirstOrDefault(v => v >= lowerBound, sortedValues[0]);
            // Since the list is sorted, these are the lowest and highest values inside the fences,
            // falling back to the raw ends.
            double highVal = sortedValues.LastOrDefault(v => v <= upperBound, sortedValues[sortedValues.Count - 1]);

            // 如果范围太小或无效，回退到全范围
            if (highVal <= lowVal)
                return (sortedValues[0], sortedValues[sortedValues.Count - 1]);

            return (lowVal, highVal);
        }

        // ==================== PDF 转 DXF（描摹兜底） ====================

        private static ConvertResult TryTraceBitmapFromPdf(string pdfPath, string outputDxfPath, string inkscapePath)
        {
            // Each temp name gets its own GUID, so runs on PDFs with the same name don't share
            // files.
            string tempDir = Path.GetTempPath();
            string baseName = Path.GetFileNameWithoutExtension(pdfPath);
            string tempPng = Path.Combine(tempDir, $"{baseName}_{Guid.NewGuid():N}.png");
            string tempBmp = Path.Combine(tempDir, $"{baseName}_{Guid.NewGuid():N}.bmp");
            string tempSvgTraced = Path.Combine(tempDir, $"{baseName}_{Guid.NewGuid():N}_traced.svg");
            string tempSvgImg = Path.Combine(tempDir, $"{baseName}_{Guid.NewGuid():N}_img.svg");

            try
            {
                // 1. PDF -> 高 DPI PNG
                RunInkscape(inkscapePath, $"\"{pdfPath}\" --export-type=png --export-filename=\"{tempPng}\" --export-dpi=300", 120000);
                // Success is judged by the output file existing, not by the Inkscape call.
                if (!File.Exists(tempPng)) return new ConvertResult { Success = false, Message = "PDF转PNG失败" };

                // 2. 预处理图片增强对比度
                using (var img = System.Drawing.Image.FromFile(tempPng))
                using (var bmp = new System.Drawing.Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    // Redrawing into 24-bit RGB gives SetPixel a format it accepts whatever the
                    // PNG held.
                    g.DrawImage(img, 0, 0, img.Width, img.Height);
                    for (int py = 0; py < bmp.Height; py++)
                    {
                        for (int px = 0; px < bmp.Width; px++)
                        {
                            var pixel = bmp.GetPixel(px, py);
                            // Gray below 240 is darkened by 30 and then cut at 200, so a pixel
                            // turns black exactly when its gray is under 230: 225 gives 195,
                            // black; 235 gives 205, white.
                            double gray = pixel.R * 0.3 + pixel.G * 0.59 + pixel.B * 0.11;
                            if (gray < 240) gray = Math.Max(0, gray - 30);
                            bmp.SetPixel(px, py, gray < 200 ? System.Drawing.Color.Black : System.Drawing.Color.White);
                        }
                    }
                    bmp.Save(tempBmp, System.Drawing.Imaging.ImageFormat.Bmp);
                }

                // 3. 创建内嵌 BMP 的 SVG 作为 Inkscape 输入
                int imgW, imgH;
                using (var tmpImg = System.Drawing.Image.FromFile(tempBmp)) { imgW = tmpImg.Width; imgH = tmpImg.Height; }
                string imgBase64 = Convert.ToBase64String(File.ReadAllBytes(tempBmp));
                // Width, height and viewBox equal the pixel size, one user unit per pixel, with
                // the BMP embedded as a base64 data URI.
                File.WriteAllText(tempSvgImg, $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<svg xmlns=""http://www.w3.org/2000/svg"" xmlns:xlink=""http://www.w3.org/1999/xlink"" 
     width=""{imgW}"" height=""{imgH}"" viewBox=""0 0 {imgW} {imgH}"">
  <image x=""0"" y=""0"" width=""{imgW}"" height=""{imgH}"" xlink:href=""data:image/bmp;base64,{imgBase64}""/>
</svg>");

                // 4. SVG 描摹（依次尝试多种参数）
                string[] traceActions = new[] {
                    "select-all;selection-trace",
                    "select-all;object-trace-brightness-cutoff",
                    "select-all;object-trace-edge-detection"
                };
                // Stops at the first output over 500 bytes; --export-overwrite lets each attempt
                // replace the last at the same path.
                for (int i = 0; i < traceActions.Length; i++)
                {
                    string action = traceActions[i];
                    RunInkscape(inkscapePath, $"\"{tempSvgImg}\" --actions=\"{action}\" --export-filename=\"{tempSvgTraced}\" --export-overwrite", 120000);
                    if (File.Exists(tempSvgTraced) && new FileInfo(tempSvgTraced).Length > 500)
                        break;
                }

                // Only existence is checked here, so a small file from the last attempt still goes
                // on.
                if (!File.Exists(tempSvgTraced)) return new ConvertResult { Success = false, Message = "描摹位图失败" };

                // 5. 后处理
                ConvertSvgToAscii(tempSvgTraced);

                // 6. 描摹后的 SVG -> DXF
                RunInkscape(inkscapePath, $"--export-type=dxf --export-extension=org.inkscape.output.dxf_r14 --export-filename=\"{outputDxfPath}\" \"{tempSvgTraced}\"", 120000);
                // A missing or under-100-byte R14 export is retried with the outlines extension to
                // the same path.
                if (!File.Exists(outputDxfPath) || new FileInfo(outputDxfPath).Length < 100)
                {
                    RunInkscape(inkscapePath, $"--export-type=dxf --export-extension=org.ekips.output.dxf_outlines --export-filename=\"{outputDxfPath}\" \"{tempSvgTraced}\"", 120000);
                }

                if (!File.Exists(outputDxfPath) || new FileInfo(outputDxfPath).Length <= 100)
                    return new ConvertResult { Success = false, Message = "描摹后的DXF文件无效" };

                return new ConvertResult { Success = true, Message = "描摹转换成功" };
            }
            catch (Exception ex)
            {
                // Any exception, including from the image and file steps, becomes a failed result
                // carrying its message.
                return new ConvertResult { Success = false, Message = "描摹失败: " + ex.Message };
            }
            finally
            {
                // Runs on every exit, early returns included; delete errors are swallowed so
                // cleanup cannot replace the result.
                foreach (string f in new[] { tempPng, tempBmp, tempSvgTraced, tempSvgImg })
                {
                    try { if (File.Exists(f)) File.Delete(f); } catch { }
                }
            }
        }

        /// <summary>
        /// Both are static readonly: the references stay fixed, but the dictionary's contents are
        /// shared by all callers and threads.
        /// </summary>
        private static readonly object _rgbToAciLock = new object();
        private static readonly Dictionary<int, short> _rgbToAciCache = new Dictionary<int, short>();
    }
}
