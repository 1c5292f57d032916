/*
 * Converts CAD drawings between versions and formats, and into raster images and DWFX packages.
 * ConvertCadVersion and ConvertCadFormat read a DWG with ACadSharp, or a DXF with ACadSharp using
 * a netDxf round trip as fallback, then write DWG or DXF. A DWF target goes through ConvertToDwf
 * instead, which zips a package whose vector part and PNG thumbnail are built from extracted
 * entity data. ConvertCadToImageViaInkscape has Inkscape rasterise a temporary SVG, and ImageSharp
 * re-encodes the result for JPEG and BMP. ConvertSvgToDxf walks an SVG tree into netDxf entities,
 * mapping stroke colours through RgbToAci and its lock-guarded cache that persists between calls.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Media;
using System.Text;
using netDxf;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Drawing.Processing;

namespace CadConverter.Services
{
    public static partial class CadConverterService
    {
        /// <summary>
        /// Renders a CAD file to an image in two stages: ConvertCadToSvg writes a temporary SVG,
        /// then Inkscape rasterises it. Inkscape writes PNG and other types named by the output
        /// extension directly, while JPEG and BMP go through a temporary PNG that ImageSharp
        /// re-encodes. Progress is reported at 10, 50, 55 and 85, and the finally block removes the
        /// temporary files whatever the outcome.
        /// </summary>
        private static ConvertResult ConvertCadToImageViaInkscape(string inputPath, string outputPath, ConvertOptions options, string inkscapePath)
        {
            // A GUID name keeps concurrent conversions from sharing a temporary SVG, and finally
            // removes it even when the SVG step fails.
            string tempSvg = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.svg");
            // Stays null unless the re-encode branch runs, so finally never deletes the real
            // output file when Inkscape wrote it directly.
            string tempPng = null;
            try
            {
                options.ProgressCallback?.Invoke(10);
                var svgResult = ConvertCadToSvg(inputPath, tempSvg, options, true);
                // An SVG failure result is passed back to the caller unchanged.
                if (!svgResult.Success) return svgResult;

                options.ProgressCallback?.Invoke(50);
                // The two listed quality labels give 150 and 300 dpi, and any other label falls
                // back to 96 dpi.
                int dpi = options.ImageQuality switch { "高清" => 150, "超清" => 300, _ => 96 };
                // The lowercased extension drives both the Inkscape export type and the re-encode
                // decision; for example, "Out.JPG" gives "jpg".
                string ext = Path.GetExtension(outputPath).ToLower().TrimStart('.');
                bool reencodeFromPng = ext == "jpg" || ext == "jpeg" || ext == "bmp";

                // pngFile names the file Inkscape must produce: the final output path, or a
                // temporary PNG when re-encoding.
                string pngFile = outputPath;
                string inkscapeArgs;
                if (reencodeFromPng)
                {
                    tempPng = pngFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.png");
                    inkscapeArgs = $"\"{tempSvg}\" --export-type=png --export-filename=\"{pngFile}\" --export-dpi={dpi}";
                }
                else
                {
                    // The extension itself is handed to Inkscape as --export-type here, so the
                    // output name has to carry a type Inkscape can export.
                    inkscapeArgs = $"\"{tempSvg}\" --export-type={ext} --export-filename=\"{outputPath}\" --export-dpi={dpi}";
                }

                options.ProgressCallback?.Invoke(55);
                // The exit code is not inspected. Success is judged only by whether the expected
                // output file exists, so a file left from an earlier run is removed first. The
                // Inkscape run is given a 120000 ms timeout.
                if (File.Exists(pngFile)) File.Delete(pngFile);
                var (_, stderr) = RunInkscape(inkscapePath, inkscapeArgs, 120000);
                options.ProgressCallback?.Invoke(85);

                // A missing output is treated as failure, and Inkscape's stderr is returned as the
                // reason.
                if (!File.Exists(pngFile))
                {
                    return new ConvertResult { Success = false, Message = "Inkscape转换失败: " + stderr };
                }

                if (reencodeFromPng)
                {
                    using var image = SixLabors.ImageSharp.Image.Load(pngFile);
                    if (ext == "jpg" || ext == "jpeg")
                    {
                        // JPEG output is capped at 16000 pixels per side while keeping the aspect
                        // ratio. A 32000 x 8000 render gives scale 0.5 and is resized to 16000 x
                        // 4000, while BMP is written at full size.
                        if (image.Width > 16000 || image.Height > 16000)
                        {
                            double scale = Math.Min(16000.0 / image.Width, 16000.0 / image.Height);
                            image.Mutate(x => x.Resize((int)(image.Width * scale), (int)(image.Height * scale)));
                        }
                    }

                    // BMP is saved explicitly; for .jpg and .jpeg, Save picks the encoder from the
                    // output path's extension.
                    if (ext == "bmp") image.SaveAsBmp(outputPath);
                    else image.Save(outputPath);
                }

                return new ConvertResult { Success = true, Message = "转换成功", OutputPath = outputPath };
            }
            catch (Exception ex)
            {
                return new ConvertResult { Success = false, Message = "转换失败: " + ex.Message };
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the result already chosen in
                // try or catch.
                try { if (System.IO.File.Exists(tempSvg)) System.IO.File.Delete(tempSvg); } catch { }
                try { if (tempPng != null && System.IO.File.Exists(tempPng)) System.IO.File.Delete(tempPng); } catch { }
            }
        }

        /// <summary>
        /// Rewrites a DWG or DXF file as another CAD release. The target version label selects both
        /// the ACadSharp version set in the header and the short name passed to BuildOutputPath.
        /// Any input whose extension is not .dwg is read as DXF.
        /// </summary>
        public static ConvertResult ConvertCadVersion(string inputPath, string outputDir, ConvertOptions options)
        {
            try
            {
                CadConverterUtils.EnsureDirectoryExists(outputDir);

                string baseName = Path.GetFileNameWithoutExtension(inputPath);
                // The format label names DWG or DXF; a label such as "*.dxf (… Binary DXF)" gives dxf.
                string ext = options.OutputFormat.ToLower().Contains("dwg") ? "dwg" : "dxf";
                string inputExt = Path.GetExtension(inputPath).ToLower();

                // Labels not listed here, including null, fall through to AC1032, the same result
                // as the R2018-R2022 label.
                ACadSharp.ACadVersion acadTargetVersion = options.TargetVersion switch
                {
                    "R2000-R2003 DWG" => ACadSharp.ACadVersion.AC1015,
                    "R2004-R2006 DWG" => ACadSharp.ACadVersion.AC1018,
                    "R2007-R2009 DWG" => ACadSharp.ACadVersion.AC1021,
                    "R2010-R2012 DWG" => ACadSharp.ACadVersion.AC1024,
                    "R2013-R2017 DWG" => ACadSharp.ACadVersion.AC1027,
                    "R2018-R2022 DWG" => ACadSharp.ACadVersion.AC1032,
                    _ => ACadSharp.ACadVersion.AC1032
                };

                // This map must stay aligned with the one above: an unknown label yields both
                // AC1032 and the name R2018.
                string versionName = options.TargetVersion switch
                {
                    "R2000-R2003 DWG" => "R2000",
                    "R2004-R2006 DWG" => "R2004",
                    "R2007-R2009 DWG" => "R2007",
                    "R2010-R2012 DWG" => "R2010",
                    "R2013-R2017 DWG" => "R2013",
                    _ => "R2018"
                };

                string outputPath = BuildOutputPath(outputDir, baseName, ext, versionName, options.FileNameTemplate);

                ACadSharp.CadDocument doc;
                if (inputExt == ".dwg")
                {
                    doc = ACadSharp.IO.DwgReader.Read(inputPath);
                }
                else
                {
                    // ACadSharp's DXF reader is tried first. If it throws, netDxf loads the file
                    // and saves it again to a temporary DXF, which ACadSharp then reads, so a DXF
                    // that netDxf accepts gets a second chance.
                    try
                    {
                        using (var reader = new ACadSharp.IO.DxfReader(inputPath))
                        {
                            doc = reader.Read();
                        }
                    }
                    catch
                    {
                        var dxfDoc = netDxf.DxfDocument.Load(inputPath);
                        // A null from netDxf ends the conversion with a read error rather than an
                        // exception.
                        if (dxfDoc == null) return new ConvertResult { Success = false, Message = "无法读取DXF文件" };

                        string tempDxf = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.dxf");
                        dxfDoc.Save(tempDxf);

                        using (var reader = new ACadSharp.IO.DxfReader(tempDxf))
                        {
                            doc = reader.Read();
                        }
                        // The temp file is deleted once the reader has closed it.
                        try { System.IO.File.Delete(tempDxf); } catch { }
                    }
                }

                // The original version is captured before the header is overwritten, so the
                // success message can show the change, for example R2010-R2012 → R2018-R2022.
                var oldVersion = doc.Header.Version;
                // Setting the header version before writing is the only step that applies the
                // chosen target version to the document.
                doc.Header.Version = acadTargetVersion;

                if (ext == "dwg")
                {
                    using (var writer = new ACadSharp.IO.DwgWriter(outputPath, doc))
                        writer.Write();
                }
                else
                {
                    // For DXF output, a format label containing "binary" selects the binary
                    // encoding; otherwise ASCII is written.
                    bool isBinary = options.OutputFormat.ToLower().Contains("binary");
                    using (var writer = new ACadSharp.IO.DxfWriter(outputPath, doc, isBinary))
                        writer.Write();
                }

                return new ConvertResult
                {
                    Success = true,
                    Message = $"版本转换成功: {GetVersionName(oldVersion)} → {GetVersionName(acadTargetVersion)}",
                    OutputPath = outputPath
                };
            }
            catch (Exception ex)
            {
                return new ConvertResult
                {
                    Success = false,
                    Message = "转换失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Turns an ACadSharp version into the release range shown in messages. Versions outside
        /// the six mapped ones are shown by their enum name.
        /// </summary>
        private static string GetVersionName(ACadSharp.ACadVersion version)
        {
            return version switch
            {
                ACadSharp.ACadVersion.AC1015 => "R2000-R2003",
                ACadSharp.ACadVersion.AC1018 => "R2004-R2006",
                ACadSharp.ACadVersion.AC1021 => "R2007-R2009",
                ACadSharp.ACadVersion.AC1024 => "R2010-R2012",
                ACadSharp.ACadVersion.AC1027 => "R2013-R2017",
                ACadSharp.ACadVersion.AC1032 => "R2018-R2022",
                _ => version.ToString()
            };
        }

        /// <summary>
        /// Changes a CAD file's format while keeping its content. DWG and DXF pass through
        /// ACadSharp, while a DWF target is produced by ConvertToDwf from extracted entity data.
        /// The output kind comes from the format label, and same-format requests are refused before
        /// any file is read.
        /// </summary>
        public static ConvertResult ConvertCadFormat(string inputPath, string outputDir, ConvertOptions options)
        {
            try
            {
                CadConverterUtils.EnsureDirectoryExists(outputDir);

                string baseName = Path.GetFileNameWithoutExtension(inputPath);
                string inputExt = Path.GetExtension(inputPath).ToLower();
                string targetFormat = options.OutputFormat.ToLower();

                string outputExt;
                bool isBinary = false;
                // The checks run in the order dwf, dwg, dxf, so a label containing more than one
                // of these takes the first match.
                if (targetFormat.Contains("dwf")) outputExt = "dwf";
                else if (targetFormat.Contains("dwg")) outputExt = "dwg";
                else if (targetFormat.Contains("dxf"))
                {
                    outputExt = "dxf";
                    isBinary = targetFormat.Contains("binary");
                }
                else return new ConvertResult { Success = false, Message = "不支持的输出格式" };

                // Only extensions are compared. A .dxf input with any DXF target, ASCII or binary,
                // returns this result, while a DWF target always passes.
                if (inputExt == "." + outputExt && outputExt != "dwf")
                    return new ConvertResult { Success = false, Message = "输入和输出格式相同，无需转换" };

                // The version slot of the name template receives null, because the document header
                // is not changed here.
                string outputPath = BuildOutputPath(outputDir, baseName, outputExt, null, options.FileNameTemplate);

                // DWF 特殊处理：生成DWFX（包含从CAD实体数据提取的图形内容）
                if (outputExt == "dwf")
                {
                    // DWF branches off before the input extension is checked, so this path hands
                    // any input straight to ConvertToDwf.
                    return ConvertToDwf(inputPath, outputPath);
                }

                ACadSharp.CadDocument doc;
                if (inputExt == ".dwg")
                {
                    doc = ACadSharp.IO.DwgReader.Read(inputPath);
                }
                else if (inputExt == ".dxf")
                {
                    try
                    {
                        using (var reader = new ACadSharp.IO.DxfReader(inputPath))
                        {
                            doc = reader.Read();
                        }
                    }
                    catch
                    {
                        var dxfDoc = netDxf.DxfDocument.Load(inputPath);
                        if (dxfDoc == null) return new ConvertResult { Success = false, Message = "无法读取DXF文件" };

                        string tempDxf = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.dxf");
                        dxfDoc.Save(tempDxf);

                        using (var reader = new ACadSharp.IO.DxfReader(tempDxf))
                        {
                            doc = reader.Read();
                        }
                        try { System.IO.File.Delete(tempDxf); } catch { }
                    }
                }
                else
                {
                    // This result is reached only for DWG or DXF targets whose input is neither
                    // .dwg nor .dxf.
                    return new ConvertResult { Success = false, Message = "不支持的输入格式: " + inputExt };
                }

                if (outputExt == "dwg")
                {
                    using (var writer = new ACadSharp.IO.DwgWriter(outputPath, doc))
                        writer.Write();
                }
                else
                {
                    using (var writer = new ACadSharp.IO.DxfWriter(outputPath, doc, isBinary))
                        writer.Write();
                }

                // The message label mirrors the chosen writer; for example, a .dwg input sent to
                // binary DXF reports "DWG → Binary DXF".
                string outputFormat = outputExt == "dwg" ? "DWG" : (isBinary ? "Binary DXF" : "ASCII DXF");
                return new ConvertResult
                {
                    Success = true,
                    Message = $"格式转换成功: {inputExt.ToUpper().TrimStart('.')} → {outputFormat}",
                    OutputPath = outputPath
                };
            }
            catch (Exception ex)
            {
                return new ConvertResult
                {
                    Success = false,
                    Message = "转换失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 将 CAD 文件转换为 DWF (Design Web Format eXchange, DWFX) 格式
        /// </summary>
        private static ConvertResult ConvertToDwf(string inputPath, string outputPath)
        {
            // Builds a DWFX file as a ZIP package holding content types, root relationships, the
            // manifest, the W2D vector part and a PNG thumbnail. Each entry's stream is closed
            // before the next entry is created, because a ZipArchive in Create mode allows only
            // one open entry stream at a time.
            try
            {
                // Entity data and bounds are computed once and shared by the vector part and the
                // thumbnail, so both use the same extents.
                var data = ReadCadFile(inputPath);
                if (data == null) return new ConvertResult { Success = false, Message = "无法读取CAD文件" };
                var bounds = GetTightContentBounds(data);
                // The raw file name is used in the entry path. The manifest XML-escapes it, and
                // that text decodes back to the same name, so the Resource reference matches this
                // entry.
                string fileName = Path.GetFileNameWithoutExtension(inputPath);

                // The archive is disposed before the FileStream, so the ZIP central directory is
                // written before the file closes.
                using (var fs = new System.IO.FileStream(outputPath, System.IO.FileMode.Create))
                using (var archive = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // 1. [Content_Types].xml
                    using (var w = new StreamWriter(archive.CreateEntry("[Content_Types].xml").Open()))
                        w.Write(GetDwfxContentTypes());

                    // 2. _rels/.rels
                    using (var w = new StreamWriter(archive.CreateEntry("_rels/.rels").Open()))
                        w.Write(GetDwfxRootRels());

                    // 3. manifest.xml
                    using (var w = new StreamWriter(archive.CreateEntry("manifest.xml").Open()))
                        w.Write(GetDwfxManifest(fileName));

                    // 4. Presentation/{fileName}.w2d.xml — 从CAD数据生成矢量图形
                    using (var w = new StreamWriter(archive.CreateEntry($"Presentation/{fileName}.w2d.xml").Open()))
                        w.Write(GenerateW2dXml(data, bounds, fileName));

                    // 5. Thumbnails/thumbnail.png — 预览图
                    using (var thumbStream = archive.CreateEntry("Thumbnails/thumbnail.png").Open())
                        GenerateThumbnail(data, bounds, thumbStream);
                }

                return new ConvertResult { Success = true, Message = "格式转换成功: 已生成 DWFX 文件", OutputPath = outputPath };
            }
            catch (Exception ex)
            {
                return new ConvertResult { Success = false, Message = "DWF转换失败: " + ex.Message };
            }
        }

        // ========== DWFX 基础包文件生成 ==========
        private static string GetDwfxContentTypes()
        {
            // The Default entries give content types by extension for every rels, xml and png
            // part, and the Override gives manifest.xml its own manifest type.
            return @"<?xml version=""1.0"" encoding=""UTF-8""?>
<Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types"">
  <Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/>
  <Default Extension=""xml"" ContentType=""application/xml""/>
  <Default Extension=""png"" ContentType=""image/png""/>
  <Override PartName=""/manifest.xml"" ContentType=""application/vnd.autodesk.dwf-manifest+xml""/>
</Types>";
        }

        private static string GetDwfxRootRels()
        {
            // The single package-level relationship marks manifest.xml as the manifest, linking
            // the package root to the rest of its parts.
            return @"<?xml version=""1.0"" encoding=""UTF-8""?>
<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships"">
  <Relationship Id=""rId1"" Type=""http://schemas.autodesk.com/dwf/2007/relationships/manifest"" Target=""manifest.xml""/>
</Relationships>";
        }

        private static string GetDwfxManifest(string fileName)
        {
            // The ObjectID is a fresh GUID on each call, so two conversions of the same drawing
            // give different manifests. The file name is escaped because it is placed in element
            // text.
            return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<Manifest xmlns=""http://schemas.autodesk.com/dwf/2007/manifest"">
  <Version>6.01</Version>
  <ObjectID>{Guid.NewGuid()}</ObjectID>
  <Dependencies/>
  <Contents>
    <Content Type=""com.autodesk.dwf.ePlot"" Role=""2d"">
      <Name>{System.Security.SecurityElement.Escape(fileName)}</Name>
      <Resource>Presentation/{System.Security.SecurityElement.Escape(fileName)}.w2d.xml</Resource>
    </Content>
  </Contents>
</Manifest>";
        }

        // ========== 根据CAD实体生成W2D矢量指令 ==========
        private static string GenerateW2dXml(CadEntityData data, (double X1, double Y1, double X2, double Y2) bounds, string fileName)
        {
            // Lines, circles, arcs and polylines all become Polyline elements, and text becomes
            // Text elements. Every coordinate is written with six decimals.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
            sb.AppendLine(@"<W2D xmlns=""http://schemas.autodesk.com/dwf/2007/w2d"">");
            sb.AppendLine(@"  <Units>Millimeters</Units>");
            // The extents come from the bounds shared with the thumbnail, not from the entities
            // written below.
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  <Extents MinX=\"{bounds.X1:F6}\" MinY=\"{bounds.Y1:F6}\" MaxX=\"{bounds.X2:F6}\" MaxY=\"{bounds.Y2:F6}\"/>");
            sb.AppendLine(@"  <Graphics>");

            // 线条
            foreach (var line in data.Lines)
            {
                string color = CadConverterUtils.GetHexColor(line.Color);
                sb.AppendLine($"    <Polyline Color=\"{color}\" Weight=\"1\">");
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"      <Point X=\"{line.X1:F6}\" Y=\"{line.Y1:F6}\"/>");
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"      <Point X=\"{line.X2:F6}\" Y=\"{line.Y2:F6}\"/>");
                sb.AppendLine(@"    </Polyline>");
            }

            // 圆形（64段折线近似）
            foreach (var circle in data.Circles)
            {
                string color = CadConverterUtils.GetHexColor(circle.Color);
                sb.AppendLine($"    <Polyline Color=\"{color}\" Weight=\"1\" Closed=\"true\">");
                // The loop runs 65 times, s = 0 to 64, so the last point at 2π repeats the first
                // and the ring closes even without the Closed flag.
                for (int s = 0; s <= 64; s++)
                {
                    double angle = s * Math.PI * 2 / 64;
                    double px = circle.CX + circle.Radius * Math.Cos(angle);
                    double py = circle.CY + circle.Radius * Math.Sin(angle);
                    sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"      <Point X=\"{px:F6}\" Y=\"{py:F6}\"/>");
                }
                sb.AppendLine(@"    </Polyline>");
            }

            // 圆弧（按比例分段）
            foreach (var arc in data.Arcs)
            {
                string color = CadConverterUtils.GetHexColor(arc.Color);
                double start = arc.StartAngle * Math.PI / 180;
                double end = arc.EndAngle * Math.PI / 180;
                // An end angle below the start means the arc crosses 0°, so a full turn is added:
                // 350° to 10° becomes a 20° sweep instead of -340°.
                if (end < start) end += Math.PI * 2;
                double totalAngle = end - start;
                // One segment per π/32 (5.625°) of sweep, with at least 16: a 90° arc gets 16
                // segments and a 270° arc gets 48. Equal start and end angles give a zero sweep
                // and 17 identical points.
                int segs = Math.Max(16, (int)(totalAngle / (Math.PI / 2 / 16)));

                sb.AppendLine($"    <Polyline Color=\"{color}\" Weight=\"1\">");
                for (int s = 0; s <= segs; s++)
                {
                    double angle = start + totalAngle * s / segs;
                    double px = arc.CX + arc.Radius * Math.Cos(angle);
                    double py = arc.CY + arc.Radius * Math.Sin(angle);
                    sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"      <Point X=\"{px:F6}\" Y=\"{py:F6}\"/>");
                }
                sb.AppendLine(@"    </Polyline>");
            }

            // 多段线
            foreach (var poly in data.Polylines)
            {
                // Polylines with fewer than two points are skipped, since they cannot form a
                // segment.
                if (poly.Points.Count < 2) continue;
                string color = CadConverterUtils.GetHexColor(poly.Color);
                // bool.ToString gives "True" or "False", which is lowercased to match the literal
                // written for circles.
                sb.AppendLine($"    <Polyline Color=\"{color}\" Weight=\"1\" Closed=\"{poly.IsClosed.ToString().ToLower()}\">");
                foreach (var (px, py) in poly.Points)
                {
                    sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"      <Point X=\"{px:F6}\" Y=\"{py:F6}\"/>");
                }
                sb.AppendLine(@"    </Polyline>");
            }

            // 文字
            foreach (var text in data.Texts)
            {
                string color = CadConverterUtils.GetHexColor(text.Color);
                // The text content is XML-escaped because it is placed as element text.
                // Coordinates need no escaping; numbers are written with a dot in any culture.
                string escaped = System.Security.SecurityElement.Escape(text.Content);
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"    <Text X=\"{text.X:F6}\" Y=\"{text.Y:F6}\" Height=\"{text.Height:F6}\" Color=\"{color}\">{escaped}</Text>");
            }

            sb.AppendLine(@"  </Graphics>");
            sb.AppendLine(@"</W2D>");

            return sb.ToString();
        }

        /// <summary>
        /// ACI index 7 is written as black. Every other index uses the RGB from GetAciColor as two
        /// hex digits per channel; for example, R=255, G=0, B=0 gives #FF0000.
        /// </summary>
        private static string GetHexColor(int colorIndex)
        {
            return colorIndex == 7 ? "#000000" : "#" + CadConverterUtils.GetAciColor(colorIndex).R.ToString("X2") + CadConverterUtils.GetAciColor(colorIndex).G.ToString("X2") + CadConverterUtils.GetAciColor(colorIndex).B.ToString("X2");
        }

        // ========== 生成预览图 ==========
        private static void GenerateThumbnail(CadEntityData data, (double X1, double Y1, double X2, double Y2) bounds, Stream outputStream)
        {
            // Draws a 128 x 128 PNG preview with lines and polylines in black on white. Circles,
            // arcs and text are not drawn.
            int size = 128;
            using var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(size, size);

            double w = bounds.X2 - bounds.X1;
            double h = bounds.Y2 - bounds.Y1;
            // A 5-pixel margin on each side leaves 118 pixels, and the smaller axis scale keeps
            // the aspect ratio. Bounds 200 wide and 100 high give scale 0.59, so the drawing fills
            // 118 x 59 pixels.
            double scale = Math.Min((size - 10) / w, (size - 10) / h);
            // Zero-sized bounds in both axes give infinity, and NaN bounds give NaN. These, and
            // any non-positive scale from reversed bounds, fall back to 1.
            if (double.IsInfinity(scale) || double.IsNaN(scale) || scale <= 0) scale = 1;

            image.Mutate(ctx =>
            {
                ctx.BackgroundColor(SixLabors.ImageSharp.Color.White);
                var color = SixLabors.ImageSharp.Color.Black;

                const int MAX_THUMB_LINES = 400;
                const int MAX_THUMB_POLYLINES = 200;

                int lineCount = data.Lines.Count;
                // Large drawings are thinned by drawing every n-th line: 1000 lines give step
                // ceil(2.5) = 3, so 334 lines are drawn.
                int lineStep = lineCount > MAX_THUMB_LINES ? (int)Math.Ceiling(lineCount / (double)MAX_THUMB_LINES) : 1;
                for (int i = 0; i < lineCount; i += lineStep)
                {
                    var l = data.Lines[i];
                    float x1 = (float)(5 + (l.X1 - bounds.X1) * scale);
                    // Y is flipped because image rows grow downward. With the scale above, a point
                    // at the top of the bounds (y = 100) lands on row 128 - 5 - 59 = 64.
                    float y1 = (float)(size - 5 - (l.Y1 - bounds.Y1) * scale);
                    float x2 = (float)(5 + (l.X2 - bounds.X1) * scale);
                    float y2 = (float)(size - 5 - (l.Y2 - bounds.Y1) * scale);
                    ctx.DrawLine(color, 1, new SixLabors.ImageSharp.PointF(x1, y1), new SixLabors.ImageSharp.PointF(x2, y2));
                }

                int polyCount = data.Polylines.Count;
                // Polylines are thinned the same way with a limit of 200: 450 polylines give step
                // 3, so 150 are drawn.
                int polyStep = polyCount > MAX_THUMB_POLYLINES ? (int)Math.Ceiling(polyCount / (double)MAX_THUMB_POLYLINES) : 1;
                for (int i = 0; i < polyCount; i += polyStep)
                {
                    var pl = data.Polylines[i];
                    if (pl.Points.Count < 2) continue;
                    var pts = pl.Points.Select(p => new SixLabors.ImageSharp.PointF(
                        (float)(5 + (p.X - bounds.X1) * scale),
                        (float)(size - 5 - (p.Y - bounds.Y1) * scale)
                    )).ToArray();
                    if (pts.Length >= 2)
                        ctx.DrawLine(color, 1, pts);
                }
            });

            // The PNG goes into the caller's zip entry stream, which ConvertToDwf closes after
            // this returns.
            image.SaveAsPng(outputStream);
        }

        /// <summary>
        /// Maps an RGB colour to the nearest ACI index. Near-white and near-black both map to index
        /// 7, and low-spread colours map to fixed grey indices. Other colours search indices 1 to
        /// 255 by weighted squared distance, with results cached by RGB value.
        /// </summary>
        private static AciColor RgbToAci(System.Drawing.Color color)
        {
            // All three channels above 225 count as white; for example, (230, 230, 230) gives
            // index 7.
            if (color.R > 225 && color.G > 225 && color.B > 225) return new AciColor(7);

            int maxVal = Math.Max(color.R, Math.Max(color.G, color.B));
            int minVal = Math.Min(color.R, Math.Min(color.G, color.B));
            // Very dark colours also take index 7: (30, 20, 10) has max 30, below 40, and min 10,
            // below 25.
            if (maxVal < 40 && minVal < 25) return new AciColor(7);

            // A spread under 32 between the largest and smallest channel is treated as grey and
            // binned by brightness. For example, (100, 100, 100) has max 100, below 128, and gives
            // index 8.
            if (maxVal - minVal < 32)
            {
                if (maxVal < 64) return new AciColor(250);
                if (maxVal < 96) return new AciColor(251);
                if (maxVal < 128) return new AciColor(8);
                if (maxVal < 160) return new AciColor(253);
                if (maxVal < 200) return new AciColor(9);
                return new AciColor(255);
            }

            // The key packs the channels into 24 bits, so (0x12, 0x34, 0x56) becomes 0x123456 and
            // each RGB value has one cache slot.
            int key = (color.R << 16) | (color.G << 8) | color.B;
            lock (_rgbToAciLock)
            {
                if (_rgbToAciCache.TryGetValue(key, out short cached))
                    return new AciColor(cached);
            }

            // The search runs outside the lock, so concurrent callers may both search for one key;
            // each then stores its result.
            int bestIndex = 7;
            double minDist = double.MaxValue;
            for (int i = 1; i <= 255; i++)
            {
                var c = CadConverterUtils.GetAciColor(i);
                double dr = color.R - c.R;
                double dg = color.G - c.G;
                double db = color.B - c.B;
                // Channels are weighted 0.3, 0.59 and 0.11, so a green difference counts about
                // five times as much as the same blue difference.
                double dist = 0.3 * dr * dr + 0.59 * dg * dg + 0.11 * db * db;
                if (dist < minDist)
                {
                    minDist = dist;
                    bestIndex = i;
                    // Channel differences are whole numbers, so the smallest non-zero distance is
                    // 0.11. A distance below 0.001 therefore means an exact match, and the search
                    // stops early.
                    if (minDist < 0.001) break;
                }
            }
            lock (_rgbToAciLock)
            {
                _rgbToAciCache[key] = (short)bestIndex;
            }
            return new AciColor((short)bestIndex);
        }

        /// <summary>
        /// Reads an SVG file and writes the shapes ProcessSvgElements handles into a new DXF
        /// document.
        /// </summary>
        private static ConvertResult ConvertSvgToDxf(string svgPath, string dxfPath)
        {
            try
            {
                var svgDoc = Svg.SvgDocument.Open(svgPath);
                var dxf = new netDxf.DxfDocument();
                // The SVG height is used to flip every Y, since SVG Y grows downward and DXF Y
                // upward. With height 100, an SVG y of 20 becomes 80.
                float svgHeight = svgDoc.Height.ToDeviceValue(null, Svg.UnitRenderingType.Other, null);

                ProcessSvgElements(svgDoc.Children, dxf, svgHeight);
                dxf.Save(dxfPath);
                return new ConvertResult { Success = true, OutputPath = dxfPath };
            }
            catch (Exception ex)
            {
                return new ConvertResult { Success = false, Message = "SVG解析失败: " + ex.Message };
            }
        }

        /// <summary>
        /// Walks the elements recursively, turning paths, lines, rectangles and circles into netDxf
        /// entities with colour and lineweight taken from the stroke. Groups are entered with the
        /// same height, and other element types are ignored.
        /// </summary>
        private static void ProcessSvgElements(Svg.SvgElementCollection elements, netDxf.DxfDocument dxf, float docHeight)
        {
            foreach (var element in elements)
            {
                // Hidden or undisplayed elements are skipped before the group check, so a hidden
                // group drops all of its children.
                if (element.Visibility == "hidden" || element.Display == "none") continue;
                // Without a solid stroke colour, the entity keeps ByLayer colour.
                var aci = netDxf.AciColor.ByLayer;
                if (element.Stroke != null && element.Stroke != Svg.SvgPaintServer.None)
                {
                    if (element.Stroke is Svg.SvgColourServer cs)
                        aci = RgbToAci(cs.Colour);
                }
                double widthMm = 0.25;
                // Stroke width is taken as pixels at 96 per inch and converted to millimetres: 2
                // px gives 2 x 25.4 / 96 ≈ 0.53 mm. Widths not above zero use 0.25 mm.
                if (element.StrokeWidth > 0) widthMm = element.StrokeWidth.Value * 25.4 / 96;
                var weight = CadConverterUtils.MapToDxfLineWeight(widthMm);

                if (element is Svg.SvgPath svgPath)
                {
                    using var path = new System.Drawing.Drawing2D.GraphicsPath();
                    var pos = System.Drawing.PointF.Empty;
                    // Each segment appends to the GraphicsPath and returns the new current point,
                    // which the next segment continues from.
                    foreach (var seg in svgPath.PathData) pos = seg.AddToPath(path, pos, svgPath.PathData);
                    if (path.PointCount > 0)
                    {
                        // Curves are flattened to straight runs with a tolerance of 0.5 user
                        // units. Each subpath (it begins at a Start point) becomes its own
                        // Polyline2D, closed when its last point carries the CloseSubpath flag.
                        path.Flatten(null, 0.5f);
                        var allPts = path.PathPoints;
                        var types = path.PathTypes;
                        for (int start = 0, end; start < allPts.Length; start = end)
                        {
                            // PathPointType.Start is 0, so the scan stops at the next point whose
                            // masked type is zero, which begins the next subpath.
                            for (end = start + 1; end < allPts.Length && (types[end] & (byte)System.Drawing.Drawing2D.PathPointType.PathTypeMask) != 0; end++) { }
                            // The range start..end excludes end, so each slice holds exactly one
                            // subpath, with Y flipped against the document height.
                            var pts = allPts[start..end].Select(p => new netDxf.Vector2(p.X, docHeight - p.Y)).ToArray();
                            if (pts.Length >= 2)
                            {
                                var poly = new netDxf.Entities.Polyline2D(pts, (types[end - 1] & (byte)System.Drawing.Drawing2D.PathPointType.CloseSubpath) != 0);
                                poly.Color = aci; poly.Lineweight = weight;
                                dxf.Entities.Add(poly);
                            }
                        }
                    }
                }
                else if (element is Svg.SvgLine svgLine)
                {
                    var line = new netDxf.Entities.Line(
                        new netDxf.Vector2(svgLine.StartX.Value, docHeight - svgLine.StartY.Value),
                        new netDxf.Vector2(svgLine.EndX.Value, docHeight - svgLine.EndY.Value));
                    line.Color = aci; line.Lineweight = weight;
                    dxf.Entities.Add(line);
                }
                else if (element is Svg.SvgRectangle rect)
                {
                    // The rectangle becomes a closed four-corner polyline that starts at its
                    // top-left corner in SVG terms, with every corner flipped in Y.
                    var x = rect.X.Value; var y = rect.Y.Value; var w = rect.Width.Value; var h = rect.Height.Value;
                    var poly = new netDxf.Entities.Polyline2D(new[]
                    {
                        new netDxf.Vector2(x, docHeight - y), new netDxf.Vector2(x+w, docHeight - y),
                        new netDxf.Vector2(x+w, docHeight - (y+h)), new netDxf.Vector2(x, docHeight - (y+h))
                    }, true);
                    poly.Color = aci; poly.Lineweight = weight;
                    dxf.Entities.Add(poly);
                }
                else if (element is Svg.SvgCircle circle)
                {
                    var circ = new netDxf.Entities.Circle(new netDxf.Vector2(circle.CenterX.Value, docHeight - circle.CenterY.Value), circle.Radius.Value);
                    circ.Color = aci; circ.Lineweight = weight;
                    dxf.Entities.Add(circ);
                }
                else if (element is Svg.SvgGroup group)
                {
                    ProcessSvgElements(group.Children, dxf, docHeight);
                }
            }
        }
    }
}
