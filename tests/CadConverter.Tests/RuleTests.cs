/*
 * Checks CadConverterUtils helpers against fixed values. It covers how an entity's colour index is
 * resolved from its layer, and how an index becomes a drawing colour or a hex string. It also
 * covers paper size lookup and the PDF page sizes it matches, scale fitting, MText code stripping
 * and lineweight rounding. One test runs a whole DXF-to-SVG conversion to check that the content
 * bounds leave out a far-away entity.
 */
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CadConverter.Services;
using Xunit;

namespace CadConverter.Tests
{
    public class RuleTests
    {
        [Fact]
        public void EntityColours_ResolveByLayerByBlockAndGrey251()
        {
            var red = new Layer("WALLS") { Color = new Color(1) };
            // ByLayer takes the layer's index, ByBlock resolves to 7, and an explicit index wins
            // over the layer.
            Assert.Equal(1, CadConverterUtils.GetEntityColor(new Line { Layer = red, Color = Color.ByLayer }));
            Assert.Equal(7, CadConverterUtils.GetEntityColor(new Line { Layer = red, Color = Color.ByBlock }));
            Assert.Equal(5, CadConverterUtils.GetEntityColor(new Line { Layer = red, Color = new Color(5) }));
            // grey 251 on a layer with a standard colour takes the layer's colour
            Assert.Equal(1, CadConverterUtils.GetEntityColor(new Line { Layer = red, Color = new Color(251) }));
            // Here the layer colour is 30, so grey 251 stays as it is.
            Assert.Equal(251, CadConverterUtils.GetEntityColor(new Line { Layer = new Layer("G") { Color = new Color(30) }, Color = new Color(251) }));
        }

        [Fact]
        public void DrawingColours_FollowTheBackgroundAndGreyTable()
        {
            // Indexes 0, 7 and 256 all follow the flag: black with false, white with true.
            foreach (int index in new[] { 0, 7, 256 })
            {
                Assert.Equal(System.Drawing.Color.Black.ToArgb(), CadConverterUtils.GetDrawingColor(index, false).ToArgb());
                Assert.Equal(System.Drawing.Color.White.ToArgb(), CadConverterUtils.GetDrawingColor(index, true).ToArgb());
            }
            var grey = CadConverterUtils.GetDrawingColor(252, false);
            // Index 252 maps to the fixed grey 105, 105, 105.
            Assert.Equal((105, 105, 105), (grey.R, grey.G, grey.B));
            var red = CadConverterUtils.GetDrawingColor(1, true);
            Assert.Equal((255, 0, 0), (red.R, red.G, red.B));
            Assert.Equal("#000000", CadConverterUtils.GetHexColor(7));
            // Hex output is upper case with a leading #, and index 7 gives black here.
            Assert.Equal("#0000FF", CadConverterUtils.GetHexColor(5));
        }

        [Fact]
        public void ContentBounds_LeaveOutAFarOutlier()
        {
            string dir = TestFiles.TempDir();
            // Makes 21 vertical lines at x 0, 5, ..., 100, each 50 units tall, plus one short line
            // near (1e6, 1e6).
            var lines = Enumerable.Range(0, 21).Select(i => TestFiles.Entity("LINE", "0", 7, (10, i * 5), (20, 0), (11, i * 5), (21, 50))).ToList();
            lines.Add(TestFiles.Entity("LINE", "0", 7, (10, 1e6), (20, 1e6), (11, 1e6 + 1), (21, 1e6 + 1)));
            string input = TestFiles.WriteDxf(dir, "outlier.dxf", TestFiles.Section("ENTITIES", lines.ToArray()).Append((0, "EOF")));

            var result = CadConverterService.ConvertCadToImage(input, dir, TestFiles.Options("*.svg"));
            Assert.True(result.Success, result.Message);
            var svg = System.Xml.Linq.XDocument.Load(result.OutputPath);
            // The viewBox is split on spaces or commas, and its third number is the width.
            double width = double.Parse(svg.Root!.Attribute("viewBox")!.Value.Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries)[2], System.Globalization.CultureInfo.InvariantCulture);
            // The test takes the first and twenty-first line elements as the x 0 and x 100 lines.
            // If the far line counted in the bounds, those 100 units would shrink to about a
            // ten-thousandth of the width.
            var xs = svg.Descendants().Where(e => e.Name.LocalName == "line").Select(e => (double)e.Attribute("x1")!).ToList();
            // the 100 units of real content fill the page; the far line does not squash them
            Assert.True(xs[20] - xs[0] > width * 0.5, $"{xs[20] - xs[0]} of {width}");
        }

        [Fact]
        public void PaperSizesAndScale()
        {
            Assert.Equal((297.0, 420.0), CadConverterUtils.GetPaperSizeMm("A3 (297mmx420mm)"));
            Assert.Equal((1000.0, 1414.0), CadConverterUtils.GetPaperSizeMm("B0 (1000mmx1414mm)"));
            // Letter gives the same size as A4 here.
            Assert.Equal((210.0, 297.0), CadConverterUtils.GetPaperSizeMm("Letter"));
            // the B series halves from B0, and each size is the PDF page that size sets
            foreach (var name in new[] { "A0", "A3", "B0", "B1", "B2", "B3", "B4", "B5" })
            {
                var page = new PdfSharpCore.Pdf.PdfDocument().AddPage();
                CadConverterUtils.SetPageSize(page, name, false);
                var (width, height) = CadConverterUtils.GetPaperSizeMm(name);
                // Precision 0 compares whole millimetres, so rounding between points and
                // millimetres does not fail the check.
                Assert.Equal(page.Width.Millimeter, width, 0);
                Assert.Equal(page.Height.Millimeter, height, 0);
            }
            // Fitting 200 by 100 into 100 by 100 gives 0.5, the width ratio 100/200, rather than
            // the height ratio of 1.
            Assert.Equal(0.5, CadConverterUtils.CalculateScale((0, 0, 200, 100), 100, 100));
            // a single point counts as one unit wide; a zero-sized target falls back to 1
            Assert.Equal(40, CadConverterUtils.CalculateScale((5, 5, 5, 5), 40, 60));
            Assert.Equal(1, CadConverterUtils.CalculateScale((0, 0, 10, 10), 0, 0));
        }

        [Fact]
        public void MTextCodes_AreStripped()
        {
            // Font switches, braces, and colour and height codes are dropped, and \P becomes a
            // space.
            Assert.Equal("Hello World redx", CadConverterUtils.GetMTextPlainText(@"{\fArial|b0;Hello}\PWorld \C1;red\H2.5;x"));
            // A stacked fraction from \S to its ; is removed whole, as is the width code.
            Assert.Equal("1 half", CadConverterUtils.GetMTextPlainText(@"1\S1^2; \W0.8;half"));
            // Null input gives an empty string.
            Assert.Equal("", CadConverterUtils.GetMTextPlainText(null!));
        }

        [Fact]
        public void DxfLineWeights_MapToTheNearestStandardWeight()
        {
            // 0.26 rounds to the 0.25 weight, 0.01 falls to W0, and 5 maps to the largest weight,
            // W211.
            Assert.Equal(netDxf.Lineweight.W25, CadConverterUtils.MapToDxfLineWeight(0.26));
            Assert.Equal(netDxf.Lineweight.W0, CadConverterUtils.MapToDxfLineWeight(0.01));
            Assert.Equal(netDxf.Lineweight.W211, CadConverterUtils.MapToDxfLineWeight(5));
        }
    }
}
