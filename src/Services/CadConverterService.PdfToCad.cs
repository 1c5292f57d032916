/*
 * Converts a PDF into a DXF or DWG drawing and reports the outcome as a ConvertResult.
 * ConvertPdfToCad first tries Inkscape: it exports the PDF to plain SVG, rewrites that SVG as
 * ASCII and exports it to DXF. If that yields fewer than 50 entities, it retries with the R14
 * exporter and then with bitmap tracing. If Inkscape is absent or produces no file,
 * ConvertPdfToCadViaPdfPig is used instead. DWG output always passes through a temporary DXF that
 * ConvertDxfToDwg normalises and rewrites, and GetDxfEntityCount supplies the entity counts these
 * decisions rest on. Multi-page splitting calls back into ConvertPdfToCad once per single-page
 * file, and the two mesh helpers turn mesh faces into filled solids using a caller-supplied 2D
 * transform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;

namespace CadConverter.Services
{
    public static partial class CadConverterService
    {
        /// <summary>
        /// Reads the DXF with ACadSharp and may add lines that netDxf finds but ACadSharp missed.
        /// It then moves every entity onto layer "0", fits the active viewport to the geometry,
        /// writes a DWG and re-reads it to check the entity count. Any exception becomes a failed
        /// result rather than escaping.
        /// </summary>
        private static ConvertResult ConvertDxfToDwg(string dxfPath, string dwgPath)
        {
            try
            {
                if (!File.Exists(dxfPath))
                {
                    return new ConvertResult { Success = false, Message = "DXF 文件不存在" };
                }

                CadDocument doc;
                using (var reader = new DxfReader(dxfPath))
                {
                    doc = reader.Read();
                }
                if (doc == null)
                {
                    return new ConvertResult { Success = false, Message = "ACadSharp 读取 DXF 失败" };
                }

                // Only tested for null below; it gates whether block contents are pulled into the
                // top-level entity list.
                var modelSpace = doc.BlockRecords.FirstOrDefault(b => b.Name.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase));
                // Every entity ends up on this layer later, so it must exist in the document
                // before the DWG is written.
                var zeroLayer = doc.Layers.FirstOrDefault(l => l.Name == "0");
                if (zeroLayer == null)
                {
                    zeroLayer = new Layer("0");
                    doc.Layers.Add(zeroLayer);
                }

                if (modelSpace != null)
                {
                    // Model space and every block definition are walked. Entities from blocks
                    // other than model space are added to the top-level list in their own block
                    // coordinates, which flattens block contents into the drawing.
                    var blocksToProcess = doc.BlockRecords.Where(b => !b.Name.Equals("*Paper_Space", StringComparison.OrdinalIgnoreCase)).ToList();
                    foreach (var block in blocksToProcess)
                    {
                        bool isModelSpace = block.Name.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase);
                        // A snapshot, so that changes to the block's collection during the adds
                        // cannot break the enumeration.
                        var entitiesInBlock = block.Entities.ToList();
                        foreach (var entity in entitiesInBlock)
                        {
                            if (entity.Layer == null)
                            {
                                entity.Layer = zeroLayer;
                            }
                            // The Contains test avoids adding the same entity twice; an Add that
                            // still throws is ignored, so that entity is simply left where it was.
                            if (!isModelSpace && !doc.Entities.Contains(entity))
                            {
                                try
                                {
                                    doc.Entities.Add(entity);
                                }
                                catch { }
                            }
                        }
                    }
                }

                try
                {
                    // A second, independent parse with netDxf; any failure in this pass is
                    // swallowed and the ACadSharp result is used unchanged.
                    var netDxfDoc = netDxf.DxfDocument.Load(dxfPath);
                    int netDxfEntityCount = netDxfDoc != null ? netDxfDoc.Entities.All.Count() : 0;
                    int acadSharpEntityCount = doc.Entities.Count();
                    // If netDxf sees more top-level entities than ACadSharp, only its Line
                    // entities are copied across, all on layer "0", and only those ACadSharp did
                    // not already read.
                    if (netDxfDoc != null && netDxfEntityCount > acadSharpEntityCount)
                    {
                        // The de-duplication key is the exact X/Y of both endpoints. Z is not part
                        // of it, so a line that differs only in Z counts as already read, and
                        // coordinates must match bit for bit to count as duplicates.
                        var readLines = doc.Entities.OfType<ACadSharp.Entities.Line>().Select(l => (l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y)).ToHashSet();
                        foreach (var netEntity in netDxfDoc.Entities.All)
                        {
                            if (netEntity.Type == netDxf.Entities.EntityType.Line)
                            {
                                var netLine = netEntity as netDxf.Entities.Line;
                                if (netLine != null && !readLines.Contains((netLine.StartPoint.X, netLine.StartPoint.Y, netLine.EndPoint.X, netLine.EndPoint.Y)))
                                {
                                    // Z is copied here, but every line is flattened to Z = 0 in
                                    // the pass further down.
                                    var acadLine = new ACadSharp.Entities.Line(
                                        new CSMath.XYZ(netLine.StartPoint.X, netLine.StartPoint.Y, netLine.StartPoint.Z),
                                        new CSMath.XYZ(netLine.EndPoint.X, netLine.EndPoint.Y, netLine.EndPoint.Z)
                                    );
                                    acadLine.Layer = zeroLayer;
                                    doc.Entities.Add(acadLine);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // 备选读取失败，忽略
                }

                // Taken before layouts are removed and before writing; it is the baseline for the
                // check after the DWG is read back.
                int finalEntityCount = doc.Entities.Count();
                // Used only to choose between the two failure messages when the written DWG is too
                // small.
                var sourceEntityCount = GetDxfEntityCount(dxfPath);
                // Bounds start at the opposite extremes so that the first point sets them; with no
                // geometry they stay there, which is why hasGeometry guards their use.
                double ucsMinX = double.MaxValue, ucsMinY = double.MaxValue;
                double ucsMaxX = double.MinValue, ucsMaxY = double.MinValue;
                bool hasGeometry = false;
                var typeCount = new Dictionary<string, int>();

                foreach (var entity in doc.Entities)
                {
                    var typeName = entity.GetType().Name;
                    typeCount[typeName] = typeCount.ContainsKey(typeName) ? typeCount[typeName] + 1 : 1;

                    // Each entity type adds its own extent. A line adds both endpoints, an arc
                    // adds its full circle's box, text adds only its insertion point and a spline
                    // adds its control points. The box may therefore be larger or smaller than the
                    // drawn shapes.
                    if (entity is ACadSharp.Entities.Line line)
                    {
                        ucsMinX = Math.Min(ucsMinX, Math.Min(line.StartPoint.X, line.EndPoint.X));
                        ucsMaxX = Math.Max(ucsMaxX, Math.Max(line.StartPoint.X, line.EndPoint.X));
                        ucsMinY = Math.Min(ucsMinY, Math.Min(line.StartPoint.Y, line.EndPoint.Y));
                        ucsMaxY = Math.Max(ucsMaxY, Math.Max(line.StartPoint.Y, line.EndPoint.Y));
                        hasGeometry = true;
                    }
                    else if (entity is LwPolyline poly)
                    {
                        foreach (var v in poly.Vertices)
                        {
                            ucsMinX = Math.Min(ucsMinX, v.Location.X);
                            ucsMaxX = Math.Max(ucsMaxX, v.Location.X);
                            ucsMinY = Math.Min(ucsMinY, v.Location.Y);
                            ucsMaxY = Math.Max(ucsMaxY, v.Location.Y);
                        }
                        hasGeometry = true;
                    }
                    else if (entity is ACadSharp.Entities.Circle circle)
                    {
                        ucsMinX = Math.Min(ucsMinX, circle.Center.X - circle.Radius);
                        ucsMaxX = Math.Max(ucsMaxX, circle.Center.X + circle.Radius);
                        ucsMinY = Math.Min(ucsMinY, circle.Center.Y - circle.Radius);
                        ucsMaxY = Math.Max(ucsMaxY, circle.Center.Y + circle.Radius);
                        hasGeometry = true;
                    }
                    else if (entity is ACadSharp.Entities.Arc arc)
                    {
                        ucsMinX = Math.Min(ucsMinX, arc.Center.X - arc.Radius);
                        ucsMaxX = Math.Max(ucsMaxX, arc.Center.X + arc.Radius);
                        ucsMinY = Math.Min(ucsMinY, arc.Center.Y - arc.Radius);
                        ucsMaxY = Math.Max(ucsMaxY, arc.Center.Y + arc.Radius);
                        hasGeometry = true;
                    }
                    else if (entity is TextEntity text)
                    {
                        ucsMinX = Math.Min(ucsMinX, text.InsertPoint.X);
                        ucsMaxX = Math.Max(ucsMaxX, text.InsertPoint.X);
                        ucsMinY = Math.Min(ucsMinY, text.InsertPoint.Y);
                        ucsMaxY = Math.Max(ucsMaxY, text.InsertPoint.Y);
                        hasGeometry = true;
                    }
                    else if (entity is ACadSharp.Entities.Spline spline)
                    {
                        // A spline with no control points adds nothing and does not set
                        // hasGeometry on its own.
                        if (spline.ControlPoints != null && spline.ControlPoints.Any())
                        {
                            foreach (var cp in spline.ControlPoints)
                            {
                                ucsMinX = Math.Min(ucsMinX, cp.X);
                                ucsMaxX = Math.Max(ucsMaxX, cp.X);
                                ucsMinY = Math.Min(ucsMinY, cp.Y);
                                ucsMaxY = Math.Max(ucsMaxY, cp.Y);
                            }
                            hasGeometry = true;
                        }
                    }
                }

                if (hasGeometry)
                {
                    // Centres the "*Active" viewport on the box and sets its height to 1.2 times
                    // the box height. Example: lines spanning (0,0) to (100,50) give the centre
                    // (50,25) and the height (50 − 0) × 1.2 = 60.
                    var activeVPort = doc.VPorts.FirstOrDefault(v => v.Name.Equals("*Active", StringComparison.OrdinalIgnoreCase));
                    if (activeVPort != null)
                    {
                        double centerX = (ucsMinX + ucsMaxX) / 2.0;
                        double centerY = (ucsMinY + ucsMaxY) / 2.0;
                        activeVPort.Center = new CSMath.XY(centerX, centerY);
                        activeVPort.ViewHeight = (ucsMaxY - ucsMinY) * 1.2;
                    }
                }

                foreach (var entity in doc.Entities)
                {
                    if (entity.Layer == null)
                    {
                        entity.Layer = zeroLayer;
                    }
                }

                // Every top-level entity is forced onto layer "0" and made visible. Polylines lose
                // their constant width, and lines and polylines get lineweight W15. Lines are also
                // moved to Z = 0.
                foreach (var entity in doc.Entities.ToList())
                {
                    entity.Layer = zeroLayer;
                    entity.IsInvisible = false;

                    if (entity is ACadSharp.Entities.LwPolyline poly)
                    {
                        poly.ConstantWidth = 0;
                        poly.LineWeight = ACadSharp.LineweightType.W15;
                        foreach (var v in poly.Vertices)
                        {
                            v.Location = new CSMath.XY(v.Location.X, v.Location.Y);
                        }
                    }
                    else if (entity is ACadSharp.Entities.Line singleLine)
                    {
                        singleLine.LineWeight = ACadSharp.LineweightType.W15;
                        singleLine.StartPoint = new CSMath.XYZ(singleLine.StartPoint.X, singleLine.StartPoint.Y, 0);
                        singleLine.EndPoint = new CSMath.XYZ(singleLine.EndPoint.X, singleLine.EndPoint.Y, 0);
                    }
                }

                // Keeps only layouts whose upper-cased name contains "MODEL"; a removal that
                // throws leaves that layout in place.
                var layoutsToRemove = doc.Layouts.Where(l => !l.Name.ToUpper().Contains("MODEL")).ToList();
                foreach (var layout in layoutsToRemove)
                {
                    try
                    {
                        doc.Layouts.Remove(layout.Name);
                    }
                    catch { }
                }

                // Colour index 7 is the standard colour that shows as white or black depending on
                // the background.
                zeroLayer.Color = new ACadSharp.Color(7);

                try
                {
                    // The "Standard" dimension and text styles are created if absent before the
                    // header names "Standard" as the current dimension style. Each step ignores
                    // its own failure.
                    if (!doc.DimensionStyles.Any(ds => ds.Name == "Standard"))
                    {
                        doc.DimensionStyles.Add(new DimensionStyle("Standard"));
                    }
                }
                catch { }

                try
                {
                    if (!doc.TextStyles.Any(ts => ts.Name == "Standard"))
                    {
                        doc.TextStyles.Add(new TextStyle("Standard"));
                    }
                }
                catch { }

                try
                {
                    doc.Header.CurrentDimensionStyleName = "Standard";
                }
                catch { }

                // The output version is fixed here, whatever version the source DXF had.
                doc.Header.Version = ACadSharp.ACadVersion.AC1027;

                using (var writer = new DwgWriter(dwgPath, doc))
                {
                    writer.Write();
                }

                var dwgFileInfo = new FileInfo(dwgPath);
                // A DWG of 2000 bytes or less is treated as a failed write. If the source DXF was
                // counted as non-empty, the message includes the written size.
                if (!dwgFileInfo.Exists || dwgFileInfo.Length <= 2000)
                {
                    if (sourceEntityCount > 0)
                    {
                        return new ConvertResult { Success = false, Message = $"DWG 写入失败(文件大小:{dwgFileInfo.Length})，但 DXF 有内容，请检查日志" };
                    }
                    return new ConvertResult { Success = false, Message = "生成的 DWG 文件为空或不存在" };
                }

                try
                {
                    // Read-back check: it fails when fewer than half of the entities return.
                    // Example: 200 before writing and 80 read back gives 80 < 100, so it fails. A
                    // read-back of 0 entities passes, as does any exception during the read.
                    var dwgDoc = DwgReader.Read(dwgPath);
                    int dwgEntityCount = dwgDoc.Entities.Count();
                    if (finalEntityCount > 0 && dwgEntityCount > 0 && dwgEntityCount < finalEntityCount * 0.5)
                    {
                        return new ConvertResult { Success = false, Message = $"DWG 写入后实体数过少({dwgEntityCount}/{finalEntityCount})" };
                    }
                }
                catch (Exception)
                {
                    // 验证失败不影响
                }

                return new ConvertResult { Success = true, Message = "转换成功", OutputPath = dwgPath };
            }
            catch (Exception ex)
            {
                return new ConvertResult { Success = false, Message = $"DXF 转 DWG 失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// Estimates how many entities a DXF holds, for the threshold and message decisions. It
        /// returns 0 for a missing file, a file under 100 bytes or any unexpected exception, and
        /// otherwise the larger of the ACadSharp and netDxf counts.
        /// </summary>
        private static int GetDxfEntityCount(string dxfPath)
        {
            try
            {
                if (!File.Exists(dxfPath)) return 0;
                long fileSize = new FileInfo(dxfPath).Length;
                if (fileSize < 100) return 0;

                int acadSharpCount = 0;
                int netDxfCount = 0;

                try
                {
                    using var reader = new DxfReader(dxfPath);
                    var doc = reader.Read();
                    // Sums the entities in every block record except paper space, so
                    // block-definition contents count alongside model space.
                    acadSharpCount = doc.BlockRecords
                        .Where(b => !b.Name.Equals("*Paper_Space", StringComparison.OrdinalIgnoreCase))
                        .Sum(b => b.Entities.Count());
                }
                catch { }

                try
                {
                    var netDxfDoc = netDxf.DxfDocument.Load(dxfPath);
                    if (netDxfDoc != null)
                    {
                        // netDxf's top-level entities plus those of every block definition; a load
                        // failure leaves this at 0.
                        netDxfCount = netDxfDoc.Entities.All.Count();
                        foreach (var block in netDxfDoc.Blocks)
                        {
                            netDxfCount += block.Entities.Count();
                        }
                    }
                }
                catch { }

                int result = Math.Max(acadSharpCount, netDxfCount);

                // If both libraries report nothing for a file over 1000 bytes, a raw text scan
                // counts the LINE, (LW)POLYLINE, CIRCLE and ARC markers, with "\n" or "\r\n" line
                // endings.
                if (result == 0 && fileSize > 1000)
                {
                    try
                    {
                        string dxfContent = File.ReadAllText(dxfPath);
                        // Each pattern needs a newline right before the keyword, so "\nLINE\r\n"
                        // counts but "LWPOLYLINE" never matches the LINE pattern. A keyword on the
                        // file's very first line is not counted.
                        int estimatedByContent = Regex.Matches(dxfContent, @"\nLINE\r?\n").Count
                            + Regex.Matches(dxfContent, @"\nLWPOLYLINE\r?\n|\nPOLYLINE\r?\n").Count
                            + Regex.Matches(dxfContent, @"\nCIRCLE\r?\n").Count
                            + Regex.Matches(dxfContent, @"\nARC\r?\n").Count;
                        // A scan that finds nothing falls through and returns the zero result.
                        if (estimatedByContent > 0)
                        {
                            return estimatedByContent;
                        }
                    }
                    catch { }
                }

                return result;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Turns each polyface face into a filled solid in the transformed 2D space. Only vertex X
        /// and Y are used, and points whose transformed coordinates fail IsValidCoord are dropped.
        /// A face keeps its solid only if at least 3 valid points remain. An exception abandons all
        /// remaining faces.
        /// </summary>
        private static void ProcessPolyfaceMesh(ACadSharp.Entities.PolyfaceMesh polyfaceMesh, CadEntityData data, int colorIndex, Func<double, double, (double x, double y)> transform)
        {
            try
            {
                // With no vertex list every index is out of range, so every face is skipped.
                var vertices = polyfaceMesh.Vertices?.ToList() ?? new List<ACadSharp.Entities.Vertex>();
                foreach (var faceRecord in polyfaceMesh.Faces)
                {
                    if (faceRecord == null) continue;
                    // Polyface face indices are 1-based. Zero or out-of-range slots are dropped,
                    // so triangles (Index4 = 0) work. A negative index marks a hidden edge and
                    // still names its vertex.
                    var indices = new[] { faceRecord.Index1, faceRecord.Index2, faceRecord.Index3, faceRecord.Index4 }.Select(i => Math.Abs(i));
                    // Example: a face with indices (1, 2, −3, 0) becomes 1, 2, 3 after Math.Abs,
                    // then vertices[0], [1] and [2]; the 0 is filtered out.
                    var faceVertices = indices
                        .Where(idx => idx > 0 && idx <= vertices.Count)
                        .Select(idx => vertices[idx - 1])
                        .ToList();
                    if (faceVertices.Count < 3) continue;
                    var transformedPoints = new List<(double x, double y)>();
                    foreach (var v in faceVertices)
                    {
                        var pt = transform(v.Location.X, v.Location.Y);
                        if (IsValidCoord(pt.x) && IsValidCoord(pt.y))
                            transformedPoints.Add(pt);
                    }
                    if (transformedPoints.Count >= 3)
                    {
                        data.Solids.Add(new SolidData(transformedPoints, colorIndex));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same output as the polyface version, but mesh faces hold 0-based indices into Vertices.
        /// Every vertex is transformed once up front and then shared by all faces that refer to it.
        /// </summary>
        private static void ProcessMesh(ACadSharp.Entities.Mesh mesh, CadEntityData data, int colorIndex, Func<double, double, (double x, double y)> transform)
        {
            try
            {
                if (mesh.Vertices == null || mesh.Faces == null) return;
                var transformedVertices = new List<(double x, double y)>();
                foreach (var v in mesh.Vertices)
                {
                    var pt = transform(v.X, v.Y);
                    transformedVertices.Add(pt);
                }
                foreach (var face in mesh.Faces)
                {
                    // Faces with fewer than 3 indices are skipped before any lookup. Indices
                    // outside the vertex list and points with invalid coordinates are dropped per
                    // face, so a face can still fall below 3 points and be skipped.
                    if (face == null || face.Length < 3) continue;
                    var facePoints = new List<(double x, double y)>();
                    foreach (var idx in face)
                    {
                        if (idx >= 0 && idx < transformedVertices.Count)
                        {
                            var pt = transformedVertices[idx];
                            if (IsValidCoord(pt.x) && IsValidCoord(pt.y))
                                facePoints.Add(pt);
                        }
                    }
                    if (facePoints.Count >= 3)
                    {
                        data.Solids.Add(new SolidData(facePoints, colorIndex));
                    }
                }
            }
            catch { }
        }

        public static bool IsInkscapeAvailable()
        {
            return CadConverterUtils.FindInkscapePath() != null;
        }

        public static string GetInkscapeToolsDir()
        {
            // The folder under the application's base directory that the failure message below
            // points users to.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "inkscape");
        }

        /// <summary>
        /// Chooses the output format by substring, case-insensitively: "dwg" selects DWG, and
        /// "binary" selects binary DXF. With SplitPages set, all work is delegated before any
        /// output path is built. Exceptions become a failed result.
        /// </summary>
        public static ConvertResult ConvertPdfToCad(string inputPath, string outputDir, ConvertOptions options)
        {
            try
            {
                CadConverterUtils.EnsureDirectoryExists(outputDir);
                string baseName = Path.GetFileNameWithoutExtension(inputPath);
                bool isDwg = options.OutputFormat.ToLower().Contains("dwg");
                bool isBinary = options.OutputFormat.ToLower().Contains("binary");
                if (options.SplitPages) return ConvertPdfPagesSeparately(inputPath, outputDir, options);
                string finalOutputPath = BuildOutputPath( outputDir, baseName, isDwg ? "dwg" : "dxf", null, options.FileNameTemplate);
                // DWG output first goes to a uniquely named temporary DXF, for example "plan_<32
                // hex digits>.dxf". DXF output is written straight to the final path.
                string dxfOutput = isDwg ? Path.Combine(Path.GetTempPath(), $"{baseName}_{Guid.NewGuid():N}.dxf") : finalOutputPath;

                string? inkscapePath = CadConverterUtils.FindInkscapePath();

                // Without the external tool, PdfPig extraction is the only route. If DWG
                // conversion of its DXF fails, the DXF is saved in the output folder instead.
                if (inkscapePath == null)
                {
                    var fallbackResult = ConvertPdfToCadViaPdfPig(inputPath, dxfOutput, isBinary);
                    if (!fallbackResult.Success)
                    {
                        string toolsDir = GetInkscapeToolsDir();
                        return new ConvertResult
                        {
                            Success = false,
                            Message = $"未找到Inkscape，且 PdfPig 转换失败: {fallbackResult.Message}\n\n建议下载Inkscape便携版并解压到：\n{toolsDir}\n\n下载地址：https://inkscape.org/release/"
                        };
                    }
                    // When this fallback DXF converts to DWG, the temporary DXF is deleted.
                    // Otherwise the DXF is moved to "<baseName>.dxf" in the output folder,
                    // overwriting any file there, and the result is still reported as a success.
                    if (isDwg && Path.GetExtension(fallbackResult.OutputPath).ToLower() == ".dxf")
                    {
                        var dwgResult = ConvertDxfToDwg(fallbackResult.OutputPath, finalOutputPath);
                        if (dwgResult.Success)
                        {
                            try { File.Delete(fallbackResult.OutputPath); } catch { }
                            return dwgResult;
                        }
                        // As below: the temporary DXF is kept in the output folder in place of the DWG.
                        string dxfPath = Path.Combine(outputDir, baseName + ".dxf");
                        File.Move(fallbackResult.OutputPath, dxfPath, true);
                        return new ConvertResult { Success = true, Message = "DWG 转换失败 (" + dwgResult.Message + ")，已保存为 DXF 格式", OutputPath = dxfPath };
                    }
                    return fallbackResult;
                }

                // The first export's return value is ignored; only whether the SVG file exists
                // decides the next step. An SVG is rewritten as ASCII and exported with the
                // outlines extension; without one, the PDF itself is exported directly.
                string tempSvgFile = Path.Combine(Path.GetTempPath(), $"{baseName}_{Guid.NewGuid():N}.svg");
                RunInkscape(inkscapePath, $"--export-type=svg --export-plain-svg --export-filename=\"{tempSvgFile}\" \"{inputPath}\"");
                string inkscapeOutput = "";
                if (File.Exists(tempSvgFile))
                {
                    ConvertSvgToAscii(tempSvgFile);
                    inkscapeOutput = RunInkscape(inkscapePath, $"--export-type=dxf --export-extension=org.ekips.output.dxf_outlines --export-filename=\"{dxfOutput}\" \"{tempSvgFile}\"").output;
                    try { File.Delete(tempSvgFile); } catch { }
                }
                else
                {
                    inkscapeOutput = RunInkscape(inkscapePath, $"--export-type=dxf --export-extension=org.ekips.output.dxf_outlines --export-filename=\"{dxfOutput}\" \"{inputPath}\"").output;
                }

                // Inkscape produced no DXF, so PdfPig takes over with the same DWG handling as the
                // no-Inkscape branch.
                if (!File.Exists(dxfOutput))
                {
                    var fallbackResult = ConvertPdfToCadViaPdfPig(inputPath, dxfOutput, isBinary);
                    if (!fallbackResult.Success)
                    {
                        return new ConvertResult { Success = false, Message = "Inkscape转换失败: " + (string.IsNullOrEmpty(inkscapeOutput) ? "未知错误" : inkscapeOutput) + "；PdfPig 转换也失败: " + fallbackResult.Message };
                    }
                    if (isDwg && Path.GetExtension(fallbackResult.OutputPath).ToLower() == ".dxf")
                    {
                        var dwgResult = ConvertDxfToDwg(fallbackResult.OutputPath, finalOutputPath);
                        if (dwgResult.Success)
                        {
                            try { File.Delete(fallbackResult.OutputPath); } catch { }
                            return dwgResult;
                        }
                        // As below: the temporary DXF is kept in the output folder in place of the DWG.
                        string dxfPath = Path.Combine(outputDir, baseName + ".dxf");
                        File.Move(fallbackResult.OutputPath, dxfPath, true);
                        return new ConvertResult { Success = true, Message = "DWG 转换失败 (" + dwgResult.Message + ")，已保存为 DXF 格式", OutputPath = dxfPath };
                    }
                    return fallbackResult;
                }

                // Fewer than 50 entities triggers two retries. Example: outlines export gives 12
                // and R14 gives 30, so the R14 file replaces it; 30 is still under 50, so bitmap
                // tracing is tried next.
                int entityCount = GetDxfEntityCount(dxfOutput);
                if (entityCount < 50)
                {
                    string r14Dxf = Path.Combine(Path.GetTempPath(), $"{baseName}_r14_{Guid.NewGuid():N}.dxf");
                    // The R14 export reads the original PDF, not the SVG, and writes to its own
                    // temporary file, so the first result survives unless the new count is
                    // strictly higher.
                    RunInkscape(inkscapePath, $"--export-type=dxf --export-extension=org.inkscape.output.dxf_r14 --export-filename=\"{r14Dxf}\" \"{inputPath}\"");
                    if (File.Exists(r14Dxf))
                    {
                        int r14Count = GetDxfEntityCount(r14Dxf);
                        if (r14Count > entityCount)
                        {
                            // The R14 file takes the first export's place, which for DXF output
                            // is the final output path.
                            File.Move(r14Dxf, dxfOutput, true);
                            entityCount = r14Count;
                        }
                        else
                        {
                            try { File.Delete(r14Dxf); } catch { }
                        }
                    }
                    if (entityCount < 50)
                    {
                        // Tracing targets the same dxfOutput path; the count is refreshed only
                        // when it reports success.
                        var traceResult = TryTraceBitmapFromPdf(inputPath, dxfOutput, inkscapePath);
                        if (traceResult.Success)
                        {
                            entityCount = GetDxfEntityCount(dxfOutput);
                        }
                    }
                }

                if (isDwg)
                {
                    // On success the temporary DXF is deleted. On failure it is moved to
                    // "<baseName>.dxf" in the output folder, a name that does not use
                    // FileNameTemplate. The result still reports success, with the DWG error in
                    // its message.
                    var dwgResult = ConvertDxfToDwg(dxfOutput, finalOutputPath);
                    if (dwgResult.Success)
                    {
                        try { File.Delete(dxfOutput); } catch { }
                        return dwgResult;
                    }
                    string dxfPath = Path.Combine(outputDir, baseName + ".dxf");
                    if (File.Exists(dxfOutput))
                    {
                        File.Move(dxfOutput, dxfPath, true);
                    }
                    return new ConvertResult { Success = true, Message = "DWG 转换失败 (" + dwgResult.Message + ")，已保存为 DXF 格式", OutputPath = dxfPath };
                }

                if (isBinary)
                {
                    // Inkscape 只写 ASCII DXF，选择二进制时重写一次
                    CadDocument doc;
                    // The reader is disposed before the writer opens the same path, because the
                    // file is overwritten in place.
                    using (var reader = new DxfReader(dxfOutput)) doc = reader.Read();
                    using (var writer = new DxfWriter(dxfOutput, doc, true)) writer.Write();
                }

                // For DXF output this path is the same file as dxfOutput.
                return new ConvertResult { Success = true, Message = "转换成功", OutputPath = finalOutputPath };
            }
            catch (Exception ex)
            {
                return new ConvertResult { Success = false, Message = "转换失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 每页单独输出：多页 PDF 逐页拆成单页 PDF，各自按合并方式转换；返回最后一页的结果，任一页失败即停止。
        /// </summary>
        private static ConvertResult ConvertPdfPagesSeparately(string inputPath, string outputDir, ConvertOptions options)
        {
            // Only these four settings are carried over and every other option takes its default.
            // SplitPages is false so that each call does one plain conversion instead of splitting
            // again.
            var pageOptions = new ConvertOptions
            {
                OutputFormat = options.OutputFormat,
                FileNameTemplate = options.FileNameTemplate,
                ProgressCallback = options.ProgressCallback,
                SplitPages = false
            };
            // A unique scratch folder for the single-page PDFs; the finally block deletes it on
            // every path out.
            string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                using var source = PdfSharpCore.Pdf.IO.PdfReader.Open(inputPath, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import);
                // A single-page (or empty) document is converted from the original file, with no
                // scratch copies.
                if (source.PageCount <= 1) return ConvertPdfToCad(inputPath, outputDir, pageOptions);
                Directory.CreateDirectory(tempDir);
                ConvertResult result = new ConvertResult();
                // Page 1 always runs, and each later page runs only if the previous one succeeded.
                // Example: with 3 pages where page 2 fails, page 3 is skipped and page 2's failure
                // is returned.
                for (int i = 0; i < source.PageCount && (i == 0 || result.Success); i++)
                {
                    // 单页文件以“原名_页码”命名，输出文件名随之带上页码
                    string pagePdf = Path.Combine(tempDir, $"{Path.GetFileNameWithoutExtension(inputPath)}_{i + 1}.pdf");
                    // Each page is copied from the import-mode source into a new one-page document
                    // and saved under its own name.
                    using (var page = new PdfSharpCore.Pdf.PdfDocument())
                    {
                        page.AddPage(source.Pages[i]);
                        page.Save(pagePdf);
                    }
                    // Each output name comes from the page file's name "<name>_<page>", so pages
                    // do not overwrite one another in outputDir.
                    result = ConvertPdfToCad(pagePdf, outputDir, pageOptions);
                }
                return result;
            }
            catch (Exception ex)
            {
                return new ConvertResult { Success = false, Message = "转换失败: " + ex.Message };
            }
            finally
            {
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
            }
        }

        /// <summary>
        /// Runs Inkscape hidden with both streams redirected as UTF-8 and returns a success flag
        /// plus filtered error text. The default timeout is 120000 ms, which is 120 s.
        /// </summary>
        private static (bool success, string output) RunInkscape(string inkscapePath, string arguments, int timeout = 120000)
        {
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = inkscapePath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardErrorEncoding = Encoding.UTF8,
                    StandardOutputEncoding = Encoding.UTF8
                };
                // Forces UTF-8 console I/O for any Python the tool runs, such as its export
                // extensions, so that non-ASCII messages decode correctly.
                process.StartInfo.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                process.StartInfo.EnvironmentVariables["PYTHONUTF8"] = "1";
                process.StartInfo.EnvironmentVariables["PYTHONLEGACYWINDOWSSTDIO"] = "0";

                var errorBuilder = new StringBuilder();
                process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) errorBuilder.AppendLine(e.Data); };
                process.Start();
                process.BeginErrorReadLine();
                // Standard output is read asynchronously and discarded; draining it keeps the
                // child from stalling on a full pipe.
                process.BeginOutputReadLine();

                bool finished = process.WaitForExit(timeout);
                if (!finished)
                {
                    // Kill(true) ends the whole process tree, including any child processes the
                    // tool started.
                    try { process.Kill(true); } catch { }
                    return (false, $"Inkscape 执行超时({timeout/1000}s)，命令: {arguments}");
                }
                // The untimed wait returns once the redirected output has been read to its end.
                process.WaitForExit();

                string error = errorBuilder.ToString();
                string filteredError = error;
                if (!string.IsNullOrEmpty(error))
                {
                    // Known noise lines are removed before judging the run.
                    var lines = error.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(line => !line.Contains("win32 session dbus binary not found")
                            && !line.Contains("Fontconfig error")
                            && !line.Contains("GLib-GIO-WARNING"))
                        .ToList();
                    filteredError = string.Join(Environment.NewLine, lines);
                }
                // A run counts as successful if it exits with 0 or if nothing remains after
                // filtering. Example: exit code 1 with only "Fontconfig error" lines is reported
                // as success.
                bool success = process.ExitCode == 0 || string.IsNullOrWhiteSpace(filteredError);
                return (success, filteredError);
            }
        }

        /// <summary>
        /// Rewrites the SVG in place as pure ASCII; if anything fails, the file is left as it was.
        /// </summary>
        private static void ConvertSvgToAscii(string svgPath)
        {
            try
            {
                string content = File.ReadAllText(svgPath, Encoding.UTF8);
                var sb = new StringBuilder(content.Length);
                foreach (var c in content.EnumerateRunes())
                {
                    if (c.Value <= 127)
                    {
                        sb.Append((char)c.Value);
                    }
                    else
                    {
                        // Non-ASCII characters become XML numeric character references, so text
                        // survives an ASCII rewrite. Example: '中' (U+4E2D) is written as
                        // "&#x4E2D;". A character outside the BMP is read as one code point, so
                        // it is escaped whole.
                        sb.Append($"&#x{c.Value:X};");
                    }
                }
                // Every character is now at most 127, so writing with the ASCII encoding loses
                // nothing.
                File.WriteAllText(svgPath, sb.ToString(), Encoding.ASCII);
            }
            catch { }
        }
    }
}
