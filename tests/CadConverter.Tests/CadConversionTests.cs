/*
 * Runs CadConverterService conversions on small DXF drawings written into a fresh temporary folder
 * and checks each output by reading it back: PDF text and paths through PdfPig, SVG and the DWF
 * drawing part as XML, PNG and JPG pixels through ImageSharp, and DWG or DXF files by their
 * leading text. Each test builds its input through TestFiles, either the shared sample or a
 * drawing assembled from DXF group-code pairs. It passes an output label with a lambda that
 * adjusts the options, and asserts Success before opening OutputPath. ReadW2d and W2dPolylines
 * unpack the DWF package for the block and insert tests.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Xml.Linq;
using CadConverter.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig;
using Xunit;

namespace CadConverter.Tests
{
    public class CadConversionTests
    {
        [Fact]
        public void CadToPdf_DrawsLinesArcCirclePolylineTextAndBlock()
        {
            string dir = TestFiles.TempDir();
            var result = CadConverterService.ConvertCadToPdf(TestFiles.SampleDxf(dir), dir, TestFiles.Options("*.pdf"));

            // Message is passed as the assertion text, so a failed conversion reports the
            // converter's own reason instead of a bare false.
            Assert.True(result.Success, result.Message);
            using var pdf = PdfDocument.Open(result.OutputPath);
            var page = pdf.GetPage(1);
            // PdfPig gives one letter per glyph, so joining their values rebuilds the page text
            // that HELLO and A1 are searched in.
            string text = string.Concat(page.Letters.Select(l => l.Value));
            Assert.Contains("HELLO", text);
            Assert.Contains("A1", text);
            // two lines, arc, circle, polyline, the block's square and the solid each make a path
            Assert.True(page.Paths.Count >= 7, $"{page.Paths.Count} paths");
            // wider than tall, so the A4 page is turned to landscape
            Assert.True(page.Width > page.Height);

            // 黑白 on a black page draws in white
            var bw = CadConverterService.ConvertCadToPdf(TestFiles.SampleDxf(dir, "bw.dxf"), dir, TestFiles.Options("*.pdf", o => { o.LineColor = "黑白"; o.BgColor = "黑色"; }));
            Assert.True(bw.Success, bw.Message);
            using var bwPdf = PdfDocument.Open(bw.OutputPath);
            // ToRGBValues gives each channel as a fraction from 0 to 1, so (1.0, 1.0, 1.0) is pure
            // white; with 黑白 (black and white) lines on a 黑色 (black) page, every letter must come
            // out white.
            Assert.All(bwPdf.GetPage(1).Letters, l => Assert.Equal((1.0, 1.0, 1.0), l.Color.ToRGBValues()));
        }

        [Fact]
        public void CadToSvg_WritesEachShapeAsItsElement()
        {
            string dir = TestFiles.TempDir();
            // The *.svg label makes ConvertCadToImage write SVG XML rather than pixels, so the
            // result is loaded as an XDocument.
            var result = CadConverterService.ConvertCadToImage(TestFiles.SampleDxf(dir), dir, TestFiles.Options("*.svg"));

            Assert.True(result.Success, result.Message);
            var svg = XDocument.Load(result.OutputPath);
            // Names are taken without their namespace, so the counts hold whether or not the SVG
            // declares an xmlns.
            var names = svg.Descendants().Select(e => e.Name.LocalName).ToList();
            // These counts are exact, so an extra line, circle, path or polyline element anywhere
            // in the file fails the test, not only a missing one.
            Assert.Equal(2, names.Count(n => n == "line"));
            Assert.Single(names, n => n == "circle");
            Assert.Single(names, n => n == "path");
            Assert.Single(names, n => n == "polyline");
            // the block's closed square, the solid and the two hatches: the solid one filled in
            // cyan, the patterned one (a line and an arc edge) outlined in magenta
            var polygons = svg.Descendants().Where(e => e.Name.LocalName == "polygon").Select(e => (string?)e.Attribute("style") ?? "").ToList();
            Assert.Equal(4, polygons.Count);
            // The hex colours are matched in uppercase and Contains is ordinal, so a lowercase
            // #00ffff would not count.
            Assert.Contains(polygons, style => style.Contains("fill:#00FFFF"));
            Assert.Contains(polygons, style => style.Contains("stroke:#FF00FF"));
            // XElement.Value joins all text under the element, so a text split into inner spans
            // still compares as one string.
            var texts = svg.Descendants().Where(e => e.Name.LocalName == "text").Select(e => e.Value).ToList();
            Assert.Contains("HELLO", texts);
            Assert.Contains("A1", texts);
            // the red line keeps its colour; the line on layer WALLS takes the layer's red
            Assert.All(svg.Descendants().Where(e => e.Name.LocalName == "line"), l => Assert.Contains("#FF0000", (string?)l.Attribute("style")));
        }
    
        /// <summary>
        /// Four entities on layer 0, in ACI colours 1 red, 5 blue, 3 green and 7: a line from (0,0)
        /// to (100,0), a circle of radius 10 at (50,50), a solid over the square (80,80)-(100,100)
        /// and a text T of height 10 at (0,90). The solid lists its corners in DXF order, with the
        /// third and fourth swapped against walking round the edge, so joining them in list order
        /// would give a bow tie.
        /// </summary>
        private static string ImageDxf(string dir) => TestFiles.WriteDxf(dir, "image.dxf",
            TestFiles.Section("ENTITIES",
                TestFiles.Entity("LINE", "0", 1, (10, 0), (20, 0), (11, 100), (21, 0)),
                TestFiles.Entity("CIRCLE", "0", 5, (10, 50), (20, 50), (40, 10)),
                TestFiles.Entity("SOLID", "0", 3, (10, 80), (20, 80), (11, 100), (21, 80), (12, 80), (22, 100), (13, 100), (23, 100)),
                TestFiles.Entity("TEXT", "0", 7, (10, 0), (20, 90), (40, 10), (1, "T")))
            .Append((0, "EOF")));

        [Fact]
        public void CadToPng_DrawsEachEntityInItsColourWhereTheDrawingPutsIt()
        {
            string dir = TestFiles.TempDir();
            var result = CadConverterService.ConvertCadToImage(ImageDxf(dir), dir, TestFiles.Options("*.png"));

            Assert.True(result.Success, result.Message);
            using var image = Image.Load<Rgba32>(result.OutputPath);
            // The default quality gives 1920 by 1080, the same size as the 普通 case in the next
            // test.
            Assert.Equal((1920, 1080), (image.Width, image.Height));
            // Content (with the text's height) spans 0..100 both ways, padded by 1%; with a 20 px
            // margin the scale is 1040 / 102.
            double s = 1040.0 / 102;
            // x = -1 lands on the 20 px left margin, and y is flipped up from the bottom margin at
            // 1060; for example X(50) = 20 + 51 * 1040 / 102 = 540 and Y(0) = round(1049.8) =
            // 1050.
            int X(double x) => (int)Math.Round(20 + (x + 1) * s);
            int Y(double y) => (int)Math.Round(1060 - (y + 1) * s);
            // Thin strokes are anti-aliased, so a colour counts when it dominates a pixel nearby.
            bool Near(int x, int y, Func<Rgba32, bool> colour) =>
                Enumerable.Range(-1, 3).Any(dx => Enumerable.Range(-1, 3).Any(dy => colour(image[x + dx, y + dy])));
            // The red line runs along y = 0, so its middle at pixel (540, 1050) is checked; red
            // means a high R with low G and B rather than exact red, which leaves room for
            // anti-aliasing.
            Assert.True(Near(X(50), Y(0), c => c.R > 200 && c.G < 150 && c.B < 150), "red line");
            // (60, 50) is the circle's rightmost point, centre 50 plus radius 10, at pixel (642,
            // 540).
            Assert.True(Near(X(60), Y(50), c => c.B > 200 && c.R < 150 && c.G < 150), "blue circle");
            // the solid's square is filled to its edges, not drawn as two triangles meeting at the middle
            Assert.Equal(new Rgba32(0, 255, 0), image[X(82), Y(90)]);
            // (50, 30), at pixel (540, 744), lies below the circle's y range of 40 to 60 and above
            // the line, so it must show the untouched default white background.
            Assert.Equal(new Rgba32(255, 255, 255), image[X(50), Y(30)]);
            // Scans x from X(0) = 30 up to X(8) = 112 and y from Y(100) = 30 up to Y(88) = 153.
            // ACI 7 shows as black on a white background, so one pixel under 80 in every channel
            // means the T was drawn.
            bool textDrawn = false;
            for (int x = X(0); x < X(8) && !textDrawn; x++)
                for (int y = Y(100); y < Y(88) && !textDrawn; y++)
                    textDrawn = image[x, y].R < 80 && image[x, y].G < 80 && image[x, y].B < 80;
            Assert.True(textDrawn, "text not drawn");
        }

        [Fact]
        public void CadToImage_BlackBackgroundAndQualitySetTheImage()
        {
            string dir = TestFiles.TempDir();
            string input = ImageDxf(dir);
            // The labels 普通, 高清 and 超清 must give 1920x1080, 2560x1440 and 3840x2160; the template
            // adds the width so each quality writes its own file.
            foreach (var (quality, width, height) in new[] { ("普通", 1920, 1080), ("高清", 2560, 1440), ("超清", 3840, 2160) })
            {
                var result = CadConverterService.ConvertCadToImage(input, dir, TestFiles.Options("*.jpg", o => { o.ImageQuality = quality; o.BgColor = "黑色"; o.FileNameTemplate = "{name}_" + width; }));
                Assert.True(result.Success, result.Message);
                using var image = Image.Load<Rgba32>(result.OutputPath);
                Assert.Equal((width, height), (image.Width, image.Height));
                // Pixel (5,5) is in the corner, outside the drawing, so it shows only the
                // background; the bound of 10 leaves room for JPEG compression noise.
                Assert.True(image[5, 5].R < 10 && image[5, 5].G < 10 && image[5, 5].B < 10);
            }
            // 黑白 on a black background draws in white
            var bw = CadConverterService.ConvertCadToImage(input, dir, TestFiles.Options("*.png", o => { o.LineColor = "黑白"; o.BgColor = "黑色"; }));
            Assert.True(bw.Success, bw.Message);
            using var bwImage = Image.Load<Rgba32>(bw.OutputPath);
            // (948, 132) is X(90), Y(90) at the earlier scale: 20 + 91 * 1040 / 102 ≈ 948 and 1060
            // - 928 ≈ 132. That lies inside the green solid, which 黑白 on black must turn pure
            // white.
            Assert.Equal(new Rgba32(255, 255, 255), bwImage[948, 132]);
        }

        [Fact]
        public void CadVersion_WritesTheChosenVersionAndReadsBack()
        {
            string dir = TestFiles.TempDir();
            string input = TestFiles.SampleDxf(dir);

            // The target R2010-R2012 DWG gives a file whose name carries _R2010_ and whose text
            // starts with AC1024, the DWG version code for R2010.
            var dwg = CadConverterService.ConvertCadVersion(input, dir, TestFiles.Options("dwg", o => o.TargetVersion = "R2010-R2012 DWG"));
            Assert.True(dwg.Success, dwg.Message);
            Assert.Contains("_R2010_", Path.GetFileName(dwg.OutputPath));
            Assert.StartsWith("AC1024", File.ReadAllText(dwg.OutputPath));
            // The message names the source version as well, and the sample drawing reads as
            // R2000-R2003.
            Assert.Contains("R2000-R2003 → R2010-R2012", dwg.Message);
            // the DWG that version conversion wrote converts on to PDF
            var pdf = CadConverterService.ConvertCadToPdf(dwg.OutputPath, dir, TestFiles.Options("*.pdf"));
            Assert.True(pdf.Success, pdf.Message);
            using (var doc = PdfDocument.Open(pdf.OutputPath))
                Assert.Contains("HELLO", string.Concat(doc.GetPage(1).Letters.Select(l => l.Value)));

            // Going back with the dxf label and R2000-R2003 writes an ASCII DXF whose header holds
            // $ACADVER with group 1 value AC1015, in CRLF lines with the group code right-aligned
            // in three characters.
            var dxf = CadConverterService.ConvertCadVersion(dwg.OutputPath, dir, TestFiles.Options("dxf", o => o.TargetVersion = "R2000-R2003 DWG"));
            Assert.True(dxf.Success, dxf.Message);
            Assert.Contains("$ACADVER\r\n  1\r\nAC1015", File.ReadAllText(dxf.OutputPath));
            var svg = CadConverterService.ConvertCadToImage(dxf.OutputPath, dir, TestFiles.Options("*.svg"));
            Assert.True(svg.Success, svg.Message);
            // The match needs the angle brackets, so HELLO must be the whole content of an
            // element, not part of an attribute or a longer string.
            Assert.Contains(">HELLO<", File.ReadAllText(svg.OutputPath));

            // a binary DXF label still names a .dxf file
            var binary = CadConverterService.ConvertCadVersion(input, dir, TestFiles.Options("*.dxf (R2018-R2022 Binary DXF)", o => o.TargetVersion = "R2013-R2017 DWG"));
            Assert.True(binary.Success, binary.Message);
            Assert.Matches(@"^sample_R2013_\d{8}_\d{6}\.dxf$", Path.GetFileName(binary.OutputPath));
            Assert.StartsWith("AutoCAD Binary DXF", File.ReadAllText(binary.OutputPath));
        }

        [Fact]
        public void CadFormat_ConvertsToDwfDwgAndBinaryDxf_AndRefusesTheSameFormat()
        {
            string dir = TestFiles.TempDir();
            string input = TestFiles.SampleDxf(dir);

            // The ASCII DWF label yields a zip package whose drawing part is named after the
            // input, Presentation/sample.w2d.xml.
            var dwf = CadConverterService.ConvertCadFormat(input, dir, TestFiles.Options("*.dwf (ASCII DWF)"));
            Assert.True(dwf.Success, dwf.Message);
            using (var zip = ZipFile.OpenRead(dwf.OutputPath))
            {
                Assert.NotNull(zip.GetEntry("manifest.xml"));
                Assert.NotNull(zip.GetEntry("Thumbnails/thumbnail.png"));
                using var reader = new StreamReader(zip.GetEntry("Presentation/sample.w2d.xml")!.Open());
                var w2d = XDocument.Parse(reader.ReadToEnd());
                // two lines, circle, arc, polyline and the block's square
                Assert.Equal(6, w2d.Descendants().Count(e => e.Name.LocalName == "Polyline"));
            }

            // The label asks for R2018-R2022, yet the DWG must start with AC1015, the R2000 code
            // of the sample itself, so format conversion is expected to keep the source version.
            var dwg = CadConverterService.ConvertCadFormat(input, dir, TestFiles.Options("*.dwg (R2018-R2022 DWG)"));
            Assert.True(dwg.Success, dwg.Message);
            Assert.StartsWith("AC1015", File.ReadAllText(dwg.OutputPath));

            // Chains DWG to binary DXF to SVG, and A1 must still be found as element text after
            // both steps.
            var binary = CadConverterService.ConvertCadFormat(dwg.OutputPath, dir, TestFiles.Options("*.dxf (R2018-R2022 Binary DXF)"));
            Assert.True(binary.Success, binary.Message);
            Assert.StartsWith("AutoCAD Binary DXF", File.ReadAllText(binary.OutputPath));
            var svg = CadConverterService.ConvertCadToImage(binary.OutputPath, dir, TestFiles.Options("*.svg"));
            Assert.True(svg.Success, svg.Message);
            Assert.Contains(">A1<", File.ReadAllText(svg.OutputPath));

            // When the input and output formats are the same, the call must fail rather than copy
            // the file, with the exact message checked below.
            var same = CadConverterService.ConvertCadFormat(input, dir, TestFiles.Options("*.dxf (R2018-R2022 ASCII DXF)"));
            Assert.False(same.Success);
            Assert.Equal("输入和输出格式相同，无需转换", same.Message);
        }

        [Fact]
        public void UnreadableFilesFailWithTheirReason()
        {
            string dir = TestFiles.TempDir();
            string text = Path.Combine(dir, "notes.dxf");
            // A text file with a .dxf extension and no DXF structure must fail with the exact
            // message 无法读取CAD文件 (cannot read CAD file).
            File.WriteAllText(text, "这不是图纸\nhello");
            var pdf = CadConverterService.ConvertCadToPdf(text, dir, TestFiles.Options("*.pdf"));
            Assert.False(pdf.Success);
            Assert.Equal("无法读取CAD文件", pdf.Message);

            string realDwg = Path.Combine(dir, "real.dwg");
            // A file that starts with the AC1032 DWG signature but that the converter cannot read
            // must fail with a message naming DWG.
            File.WriteAllBytes(realDwg, Encoding.ASCII.GetBytes("AC1032").Concat(new byte[] { 0, 0, 0, 0, 0, 0x1f, 0x80, 0xff, 3, 9 }).ToArray());
            var version = CadConverterService.ConvertCadVersion(realDwg, dir, TestFiles.Options("dxf"));
            Assert.False(version.Success);
            Assert.Contains("DWG", version.Message);
        }

        /// <summary>The drawing part of a DWFX package, and each of its polylines as a list of points.</summary>
        private static XDocument ReadW2d(string dwfPath, string name)
        {
            // The entry name is Presentation/{name}.w2d.xml. A missing entry gives null, and the !
            // lets the Open call throw on it. The whole part is read before the zip is disposed on
            // return.
            using var zip = ZipFile.OpenRead(dwfPath);
            using var reader = new StreamReader(zip.GetEntry($"Presentation/{name}.w2d.xml")!.Open());
            return XDocument.Parse(reader.ReadToEnd());
        }

        /// <summary>
        /// Turns each Polyline element, in document order, into its child points read from their X
        /// and Y attributes; the explicit double casts parse them as XML numbers and throw when
        /// either attribute is absent.
        /// </summary>
        private static System.Collections.Generic.List<System.Collections.Generic.List<(double, double)>> W2dPolylines(XDocument w2d) =>
            w2d.Descendants().Where(e => e.Name.LocalName == "Polyline")
                .Select(p => p.Elements().Select(pt => ((double)pt.Attribute("X")!, (double)pt.Attribute("Y")!)).ToList()).ToList();

        [Fact]
        public void BlockInsert_IsMovedRotatedAndScaled()
        {
            string dir = TestFiles.TempDir();
            // Block B, based at (0,0), holds a red line (0,0)-(10,0) and an arc of radius 5 at
            // (0,0) from 0° to 90°. It is inserted at (100,100), scaled 2 both ways and turned
            // 90°, and its 66 = 1 announces the ATTRIB that follows up to SEQEND.
            string input = TestFiles.WriteDxf(dir, "insert.dxf",
                TestFiles.Section("BLOCKS", new (int, object)[] { (0, "BLOCK"), (8, "0"), (2, "B"), (70, 0), (10, 0), (20, 0) },
                    TestFiles.Entity("LINE", "0", 1, (10, 0), (20, 0), (11, 10), (21, 0)),
                    TestFiles.Entity("ARC", "0", 1, (10, 0), (20, 0), (40, 5), (50, 0), (51, 90)),
                    new (int, object)[] { (0, "ENDBLK"), (8, "0") })
                .Concat(TestFiles.Section("ENTITIES", TestFiles.Entity("INSERT", "0", 256, (66, 1), (2, "B"), (10, 100), (20, 100), (41, 2), (42, 2), (50, 90)),
                    TestFiles.Entity("ATTRIB", "0", 256, (10, 95), (20, 104), (40, 4), (1, "TAG-1"), (2, "T"), (70, 0)),
                    new (int, object)[] { (0, "SEQEND"), (8, "0") }))
                .Append((0, "EOF")));

            var dwf = CadConverterService.ConvertCadFormat(input, dir, TestFiles.Options("*.dwf (ASCII DWF)"));
            Assert.True(dwf.Success, dwf.Message);
            var w2d = ReadW2d(dwf.OutputPath, "insert");
            var polylines = W2dPolylines(w2d);
            // Assert.Equal with precision 3 rounds both values to three decimals, so small
            // floating-point errors from the rotation still pass.
            void Near((double, double) expected, (double, double) actual)
            {
                Assert.Equal(expected.Item1, actual.Item1, 3);
                Assert.Equal(expected.Item2, actual.Item2, 3);
            }
            // the line (0,0)-(10,0), turned 90° and doubled at (100,100)
            Near((100, 100), polylines[0][0]);
            Near((100, 120), polylines[0][1]);
            // the arc of radius 5 from 0° to 90° now runs from 90° to 180° with radius 10
            Near((100, 110), polylines[1][0]);
            Near((90, 100), polylines[1][^1]);
            // the attribute is stored where it is drawn and stays there
            var text = w2d.Descendants().Single(e => e.Name.LocalName == "Text");
            Assert.Equal("TAG-1", text.Value);
            Near((95, 104), ((double)text.Attribute("X")!, (double)text.Attribute("Y")!));
        }

        [Fact]
        public void BlockContents_FollowTheBasePointAndTheInsert()
        {
            string dir = TestFiles.TempDir();
            // block D, based at (5,5): a line, a linear and an aligned dimension, a leader, a
            // multiline and a text; inserted at (200,0) doubled, and once more mirrored upside down
            string input = TestFiles.WriteDxf(dir, "based.dxf",
                TestFiles.Section("BLOCKS", new (int, object)[] { (0, "BLOCK"), (8, "0"), (2, "D"), (70, 0), (10, 5), (20, 5) },
                    TestFiles.Entity("LINE", "0", 1, (10, 5), (20, 5), (11, 15), (21, 5)),
                    TestFiles.Entity("DIMENSION", "0", 2, (2, "*D1"), (10, 15), (20, 8), (11, 10), (21, 8), (70, 0), (13, 5), (23, 5), (14, 15), (24, 5), (50, 0)),
                    TestFiles.Entity("DIMENSION", "0", 3, (2, "*D2"), (10, 8), (20, 12), (11, 8), (21, 8.5), (70, 1), (13, 5), (23, 5), (14, 5), (24, 12)),
                    TestFiles.Entity("LEADER", "0", 4, (76, 2), (10, 5), (20, 5), (10, 10), (20, 10)),
                    TestFiles.Entity("MLINE", "0", 5, (40, 1), (72, 2), (10, 5), (20, 5), (11, 5), (21, 5), (11, 5), (21, 10)),
                    TestFiles.Entity("TEXT", "0", 6, (10, 5), (20, 5), (40, 3), (1, "TXT")),
                    new (int, object)[] { (0, "ENDBLK"), (8, "0") })
                .Concat(TestFiles.Section("ENTITIES",
                    TestFiles.Entity("INSERT", "0", 256, (2, "D"), (10, 200), (20, 0), (41, 2), (42, 2), (50, 0)),
                    TestFiles.Entity("INSERT", "0", 256, (2, "D"), (10, 0), (20, 0), (41, 1), (42, -1), (50, 0))))
                .Append((0, "EOF")));

            // Each block point p is drawn at (p - (5,5)) * scale + insert point. For the doubled
            // insert, (15,5) becomes (10,0) * 2 + (200,0) = (220,0); for the mirrored one with
            // scale (1,-1), (5,10) becomes (0,-5).
            var dwf = CadConverterService.ConvertCadFormat(input, dir, TestFiles.Options("*.dwf (ASCII DWF)"));
            Assert.True(dwf.Success, dwf.Message);
            var w2d = ReadW2d(dwf.OutputPath, "based");
            // Only two-point polylines are kept, so curves and longer outlines never match.
            // HasSegment accepts either direction, and Close allows 0.001 per coordinate.
            var segments = W2dPolylines(w2d).Where(p => p.Count == 2).Select(p => (p[0], p[1])).ToList();
            void HasSegment((double, double) a, (double, double) b) => Assert.Contains(segments, s =>
                (Close(s.Item1, a) && Close(s.Item2, b)) || (Close(s.Item1, b) && Close(s.Item2, a)));
            static bool Close((double X, double Y) p, (double X, double Y) q) => System.Math.Abs(p.X - q.X) < 1e-3 && System.Math.Abs(p.Y - q.Y) < 1e-3;
            // the line from the base point lands on the insert point
            HasSegment((200, 0), (220, 0));
            // the linear dimension line 3 above it, the aligned one 3 to its right
            HasSegment((200, 6), (220, 6));
            HasSegment((206, 0), (206, 14));
            // the leader and the multiline
            HasSegment((200, 0), (210, 10));
            HasSegment((200, 0), (200, 10));
            var texts = w2d.Descendants().Where(e => e.Name.LocalName == "Text")
                .Select(t => (t.Value, X: (double)t.Attribute("X")!, Y: (double)t.Attribute("Y")!, H: (double)t.Attribute("Height")!)).ToList();
            // Dimension texts give the lengths in block units, 10 and 7, not the drawn 20 and 14.
            // They sit at the moved text points: (10,8) goes to (210,6) and (8,8.5) goes to
            // (206,7).
            Assert.Contains(texts, t => t.Value == "10" && Close((t.X, t.Y), (210, 6)));
            Assert.Contains(texts, t => t.Value == "7" && Close((t.X, t.Y), (206, 7)));
            // The block text at the base point lands on (200,0), with its height of 3 doubled to 6
            // and compared exactly.
            Assert.Contains(texts, t => t.Value == "TXT" && Close((t.X, t.Y), (200, 0)) && t.H == 6);
            // mirrored upside down, the text keeps a positive height
            Assert.Contains(texts, t => t.Value == "TXT" && Close((t.X, t.Y), (0, 0)) && t.H == 3);
        }

        [Fact]
        public void PolyfaceMesh_DrawsEachFaceWithAllItsCorners()
        {
            string dir = TestFiles.TempDir();
            (int, object)[] Vertex(double x, double y) => new (int, object)[] { (0, "VERTEX"), (8, "0"), (10, x), (20, y), (70, 192) };
            (int, object)[] Face(params int[] i) => new (int, object)[] { (0, "VERTEX"), (8, "0"), (10, 0), (20, 0), (70, 128), (71, i[0]), (72, i[1]), (73, i[2]), (74, i[3]) };
            // two squares side by side; the second face hides its last edge (a negative index)
            string input = TestFiles.WriteDxf(dir, "mesh.dxf", TestFiles.Section("ENTITIES",
                    TestFiles.Entity("POLYLINE", "0", 3, (66, 1), (70, 64), (71, 6), (72, 2)),
                    Vertex(0, 0), Vertex(10, 0), Vertex(10, 10), Vertex(0, 10), Vertex(20, 0), Vertex(20, 10),
                    Face(1, 2, 3, 4), Face(2, 5, 6, -3),
                    new (int, object)[] { (0, "SEQEND"), (8, "0") })
                .Append((0, "EOF")));

            // POLYLINE flag 64 marks a polyface mesh with 6 vertices (group 71) and 2 faces (group
            // 72). Vertices carry flag 192 and faces carry flag 128, with 1-based corner indices
            // in groups 71 to 74. The second face joins (10,0), (20,0), (20,10) and (10,10), and
            // its -3 still names a corner.
            var result = CadConverterService.ConvertCadToImage(input, dir, TestFiles.Options("*.svg"));
            Assert.True(result.Success, result.Message);
            var svg = XDocument.Load(result.OutputPath);
            // The mesh must not be drawn as one open polyline through its vertex list.
            Assert.DoesNotContain(svg.Descendants(), e => e.Name.LocalName == "polyline");
            var polygons = svg.Descendants().Where(e => e.Name.LocalName == "polygon").ToList();
            Assert.Equal(2, polygons.Count);
            // The points attribute holds x,y pairs split on spaces and commas, so 8 numbers means
            // four corners per face, with the hidden edge's corner included.
            Assert.All(polygons, p => Assert.Equal(8, ((string)p.Attribute("points")!).Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries).Length));
        }

        [Fact]
        public void FileNameTemplate_NamesTheOutput()
        {
            string dir = TestFiles.TempDir();
            string input = TestFiles.SampleDxf(dir);

            // {name} gives sample and {format} gives PDF, and the slash is dropped rather than
            // making a folder, so the output is sample-PDF1.pdf in the output folder.
            var named = CadConverterService.ConvertCadToPdf(input, dir, TestFiles.Options("*.pdf", o => o.FileNameTemplate = "{name}-{format}/1"));
            Assert.Equal(Path.Combine(dir, "sample-PDF1.pdf"), named.OutputPath);
            Assert.True(File.Exists(named.OutputPath));

            // a template that leaves no letter or digit falls back to name and timestamp
            var fallback = CadConverterService.ConvertCadToPdf(input, dir, TestFiles.Options("*.pdf", o => o.FileNameTemplate = "__"));
            // Eight and six digits follow the input name, the same timestamp pattern as in version
            // conversion.
            Assert.Matches(@"^sample_\d{8}_\d{6}\.pdf$", Path.GetFileName(fallback.OutputPath));
        }
    }
}
