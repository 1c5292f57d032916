/*
 * Converts PDFs built here with PdfSharpCore through CadConverterService.ConvertPdfToCad, then
 * reads the output back with ACadSharp to check where the geometry lands. TwoPagePdf builds the
 * shared two-page input, and Read loads a DXF result. Each test passes a format label through
 * TestFiles.Options to choose ASCII DXF, binary DXF or DWG output, or page splitting. Positions
 * are checked against a page height of 842 points. A PDF y therefore becomes 842 - y on the first
 * page and -y on the second, whose top sits at Y = 0.
 */
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using CadConverter.Services;
using PdfSharpCore.Drawing;
using Xunit;

namespace CadConverter.Tests
{
    public class PdfToCadTests
    {
        /// <summary>
        /// Two A4 pages: page 1 has a line, a filled rectangle and the text "Page 1"; page 2 a line
        /// and the text "Page 2". PDF coordinates run down from the top; CAD's run up.
        /// </summary>
        private static string TwoPagePdf(string dir)
        {
            // Each call writes the same file name, so a second call into the same directory
            // overwrites the first.
            string path = Path.Combine(dir, "drawing.pdf");
            using var doc = new PdfSharpCore.Pdf.PdfDocument();
            var font = new XFont("Arial", 12);
            for (int n = 1; n <= 2; n++)
            {
                var page = doc.AddPage();
                // The graphics object is disposed at the end of each loop pass, before the next
                // page is added and before the document is saved.
                using var gfx = XGraphics.FromPdfPage(page);
                gfx.DrawLine(new XPen(XColors.Black, 1), 100, 100, 300, 100);
                // Only page 1 gets the fill: x 100 to 300 and PDF y 300 to 450, which the test
                // expects as a red solid at CAD y 392 to 542.
                if (n == 1) gfx.DrawRectangle(XBrushes.Red, 100, 300, 200, 150);
                gfx.DrawString("Page " + n, font, XBrushes.Black, 100, 600);
            }
            doc.Save(path);
            return path;
        }

        private static CadDocument Read(string path)
        {
            // Only DXF output, ASCII or binary, goes through this; DWG output is read with
            // DwgReader instead.
            using var reader = new DxfReader(path);
            return reader.Read();
        }

        [Fact]
        public void PdfToDxf_PutsLinesFillsAndTextWherePdfDrewThem_PageTwoBelowPageOne()
        {
            string dir = TestFiles.TempDir();
            var result = CadConverterService.ConvertPdfToCad(TwoPagePdf(dir), dir, TestFiles.Options("*.dxf (R2018-R2022 ASCII DXF)"));

            Assert.True(result.Success, result.Message);
            var doc = Read(result.OutputPath);
            const double pageHeight = 842;
            // Drawn lines come back as lightweight polylines with two vertices, and the filter
            // keeps only those.
            var lines = doc.Entities.OfType<LwPolyline>().Where(p => p.Vertices.Count == 2).ToList();
            Assert.Equal(2, lines.Count);
            // Page 1's line at PDF y 100 must land at CAD y 742 and keep its x range of 100 to
            // 300.
            Assert.Contains(lines, l => l.Vertices.All(v => System.Math.Abs(v.Location.Y - (pageHeight - 100)) < 0.01) && l.Vertices.Min(v => v.Location.X) == 100 && l.Vertices.Max(v => v.Location.X) == 300);
            // Page 2's identical line lands at y -100, one full page height lower.
            Assert.Contains(lines, l => l.Vertices.All(v => System.Math.Abs(v.Location.Y - (-100)) < 0.01));
            var solid = Assert.Single(doc.Entities.OfType<Solid>());
            // Colour index 1 is the red of the fill brush.
            Assert.Equal(1, solid.Color.Index);
            // Two distinct x values and two distinct y values mean the four corners form an
            // axis-aligned rectangle; rounding y to three places absorbs float error from the
            // flip.
            Assert.Equal(new[] { 100.0, 300.0 }, new[] { solid.FirstCorner, solid.SecondCorner, solid.ThirdCorner, solid.FourthCorner }.Select(c => c.X).Distinct().OrderBy(x => x));
            Assert.Equal(new[] { pageHeight - 450, pageHeight - 300 }, new[] { solid.FirstCorner, solid.SecondCorner, solid.ThirdCorner, solid.FourthCorner }.Select(c => System.Math.Round(c.Y, 3)).Distinct().OrderBy(y => y));
            // a DXF solid's outline runs first, second, fourth, third corner
            Assert.Equal(solid.FirstCorner.X, solid.ThirdCorner.X);
            Assert.Equal(solid.SecondCorner.X, solid.FourthCorner.X);
            // ToDictionary throws on a duplicate key, so this also checks that each page's text
            // appears only once.
            var texts = doc.Entities.OfType<TextEntity>().ToDictionary(t => t.Value);
            // The text was drawn at PDF y 600, so its insert point may sit up to ten units either
            // side of 242.
            Assert.InRange(texts["Page 1"].InsertPoint.Y, pageHeight - 610, pageHeight - 590);
            Assert.InRange(texts["Page 2"].InsertPoint.Y, -610, -590);

            // a landscape page after a portrait one sits its own height below it
            string mixed = Path.Combine(dir, "mixed.pdf");
            using (var pdf = new PdfSharpCore.Pdf.PdfDocument())
            {
                foreach (var orientation in new[] { PdfSharpCore.PageOrientation.Portrait, PdfSharpCore.PageOrientation.Landscape })
                {
                    var page = pdf.AddPage();
                    page.Orientation = orientation;
                    using var gfx = XGraphics.FromPdfPage(page);
                    // Each line runs from 10 below the page's top to 10 above its bottom, whatever
                    // the orientation.
                    gfx.DrawLine(new XPen(XColors.Black, 1), 10, 10, 10, page.Height - 10);
                }
                pdf.Save(mixed);
            }
            var stacked = CadConverterService.ConvertPdfToCad(mixed, dir, TestFiles.Options("*.dxf (R2018-R2022 ASCII DXF)"));
            Assert.True(stacked.Success, stacked.Message);
            var ys = Read(stacked.OutputPath).Entities.OfType<LwPolyline>().Select(p => p.Vertices.Select(v => v.Location.Y).OrderBy(y => y).ToList()).OrderBy(y => y[0]).ToList();
            // The portrait page is 842 high, so its line maps to 832 and 10. The landscape page is
            // 595 high and sits directly below, so its line at PDF 10 and 585 maps to -10 and
            // -585.
            Assert.Equal(new[] { -585.0, -10.0, 10.0, 832.0 }, ys.SelectMany(y => y).Select(y => System.Math.Round(y, 3)));
        }

        [Fact]
        public void PdfToCad_BinaryDwgAndSplitChoices()
        {
            string dir = TestFiles.TempDir();
            string pdf = TwoPagePdf(dir);

            var binary = CadConverterService.ConvertPdfToCad(pdf, dir, TestFiles.Options("*.dxf (R2018-R2022 Binary DXF)"));
            Assert.True(binary.Success, binary.Message);
            // Latin1 maps every byte to one character, so the binary header can be matched as
            // text.
            Assert.StartsWith("AutoCAD Binary DXF", File.ReadAllText(binary.OutputPath, Encoding.Latin1));
            Assert.Equal(2, Read(binary.OutputPath).Entities.OfType<TextEntity>().Count());

            var dwg = CadConverterService.ConvertPdfToCad(pdf, dir, TestFiles.Options("*.dwg (R2018-R2022 DWG)"));
            Assert.True(dwg.Success, dwg.Message);
            Assert.EndsWith(".dwg", dwg.OutputPath);
            // Both pages' texts must survive in the one DWG document.
            Assert.Equal(2, DwgReader.Read(dwg.OutputPath).Entities.OfType<TextEntity>().Count());

            string splitDir = Path.Combine(dir, "split");
            // splitDir is new, so the file count below counts only this conversion's output.
            var split = CadConverterService.ConvertPdfToCad(pdf, splitDir, TestFiles.Options("*.dxf (R2018-R2022 ASCII DXF)", o => o.SplitPages = true));
            Assert.True(split.Success, split.Message);
            var files = Directory.GetFiles(splitDir).Select(Path.GetFileName).OrderBy(f => f).ToList();
            Assert.Equal(2, files.Count);
            // Ordinal order puts page 1's file first; the page number follows the input name and
            // an underscore.
            Assert.StartsWith("drawing_1_", files[0]);
            Assert.StartsWith("drawing_2_", files[1]);
            // Each split file holds only its own page, so the second file has exactly one text,
            // page 2's.
            Assert.Equal("Page 2", Read(Path.Combine(splitDir, files[1]!)).Entities.OfType<TextEntity>().Single().Value);
        }
    }
}
