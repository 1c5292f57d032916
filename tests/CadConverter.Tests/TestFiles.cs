/*
 * Builds test inputs and options: a unique temp directory per call, DXF text assembled from group
 * code and value pairs, and a ConvertOptions with fixed defaults. Section and Entity return plain
 * sequences of pairs, which are concatenated into a whole file and written by WriteDxf. Any
 * section, table or entity a test needs is therefore spelled out as raw group codes. SampleDxf is
 * one such file. It has layers 0 and WALLS, and a block BOX holding a closed 10 by 10 square and
 * an attribute definition, inserted at (60, 5) with its attribute and ended by SEQEND. It also has
 * two hatches: one with a polyline boundary, and one whose boundary is a line from (5, 40) to (15,
 * 40) closed by a half-circle arc of radius 5.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CadConverter.Tests
{
    /// <summary>Input files that the tests make: DXF text as CAD programs write it.</summary>
    internal static class TestFiles
    {
        public static string TempDir()
        {
            // The N format gives 32 hex digits with no hyphens, so each call gets its own
            // directory.
            string dir = Path.Combine(Path.GetTempPath(), "cadconverter_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes group code / value pairs as an ASCII DXF file.</summary>
        public static string WriteDxf(string dir, string name, IEnumerable<(int Code, object Value)> pairs)
        {
            var sb = new StringBuilder();
            foreach (var (code, value) in pairs)
                sb.Append(code.ToString().PadLeft(3)).Append('\n').Append(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            string path = Path.Combine(dir, name);
            // File.WriteAllText writes UTF-8 without a byte order mark, so ASCII-only content
            // stays plain ASCII.
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        /// <summary>
        /// Records are flattened in order between the 0 SECTION and 2 name opener and the closing 0
        /// ENDSEC.
        /// </summary>
        public static IEnumerable<(int, object)> Section(string name, params IEnumerable<(int, object)>[] records) =>
            new (int, object)[] { (0, "SECTION"), (2, name) }.Concat(records.SelectMany(r => r)).Append((0, "ENDSEC"));

        /// <summary>
        /// Group 8 is the layer and group 62 the colour index, where 256 means ByLayer in DXF.
        /// </summary>
        public static IEnumerable<(int, object)> Entity(string type, string layer, int color, params (int, object)[] fields) =>
            new (int, object)[] { (0, type), (8, layer), (62, color) }.Concat(fields);

        /// <summary>
        /// A drawing with a red line, a line on the red layer WALLS, an arc, a blue circle, a
        /// polyline, a text, a green solid, a solid and a patterned hatch, and an inserted block
        /// BOX (a square) with an attribute.
        /// Everything lies within (0,0)-(100,50).
        /// </summary>
        public static string SampleDxf(string dir, string name = "sample.dxf") => WriteDxf(dir, name,
            Section("HEADER", new (int, object)[] { (9, "$ACADVER"), (1, "AC1015") })
            .Concat(Section("TABLES", new (int, object)[]
            {
                (0, "TABLE"), (2, "LAYER"), (70, 2),
                (0, "LAYER"), (2, "0"), (70, 0), (62, 7), (6, "CONTINUOUS"),
                (0, "LAYER"), (2, "WALLS"), (70, 0), (62, 1), (6, "CONTINUOUS"),
                (0, "ENDTAB")
            }))
            .Concat(Section("BLOCKS", new (int, object)[]
            {
                (0, "BLOCK"), (8, "0"), (2, "BOX"), (70, 2), (10, 0.0), (20, 0.0), (30, 0.0), (3, "BOX")
            }, Entity("LWPOLYLINE", "0", 256, (90, 4), (70, 1), (10, 0), (20, 0), (10, 10), (20, 0), (10, 10), (20, 10), (10, 0), (20, 10)),
               Entity("ATTDEF", "0", 256, (10, 0), (20, 12), (40, 2.0), (1, ""), (3, "Name"), (2, "NAME"), (70, 0)),
               new (int, object)[] { (0, "ENDBLK"), (8, "0") }))
            .Concat(Section("ENTITIES",
                Entity("LINE", "0", 1, (10, 0), (20, 0), (30, 0), (11, 100), (21, 0), (31, 0)),
                Entity("LINE", "WALLS", 256, (10, 0), (20, 0), (11, 0), (21, 50)),
                Entity("ARC", "0", 256, (10, 50), (20, 25), (40, 10), (50, 0), (51, 180)),
                Entity("CIRCLE", "0", 5, (10, 80), (20, 40), (40, 5)),
                Entity("LWPOLYLINE", "0", 256, (90, 3), (70, 0), (10, 10), (20, 10), (10, 30), (20, 10), (10, 30), (20, 20)),
                Entity("TEXT", "0", 256, (10, 20), (20, 30), (40, 3), (1, "HELLO")),
                Entity("SOLID", "0", 3, (10, 85), (20, 5), (11, 95), (21, 5), (12, 85), (22, 15), (13, 95), (23, 15)),
                Entity("HATCH", "0", 4, (10, 0), (20, 0), (30, 0), (2, "SOLID"), (70, 1), (71, 0), (91, 1),
                    (92, 2), (72, 0), (73, 1), (93, 4), (10, 40), (20, 36), (10, 48), (20, 36), (10, 48), (20, 44), (10, 40), (20, 44), (97, 0),
                    (75, 0), (76, 1), (98, 0)),
                Entity("HATCH", "0", 6, (10, 0), (20, 0), (30, 0), (2, "ANSI31"), (70, 0), (71, 0), (91, 1),
                    (92, 1), (93, 2), (72, 1), (10, 5), (20, 40), (11, 15), (21, 40), (72, 2), (10, 10), (20, 40), (40, 5), (50, 0), (51, 180), (73, 1), (97, 0),
                    (75, 0), (76, 1), (52, 0), (41, 1), (77, 0), (78, 0), (98, 0)),
                Entity("INSERT", "0", 256, (66, 1), (2, "BOX"), (10, 60), (20, 5), (41, 1), (42, 1), (50, 0)),
                Entity("ATTRIB", "0", 256, (10, 60), (20, 17), (40, 2), (1, "A1"), (2, "NAME"), (70, 0)),
                new (int, object)[] { (0, "SEQEND"), (8, "0") }))
            .Append((0, "EOF")));

        /// <summary>
        /// The defaults are the ones these tests convert with. The optional callback runs last, so
        /// it can override any of them, as the split test does with SplitPages.
        /// </summary>
        public static Services.ConvertOptions Options(string format, Action<Services.ConvertOptions>? more = null)
        {
            var options = new Services.ConvertOptions { OutputFormat = format, LineColor = "彩色", BgColor = "白色", PaperSize = "A4 (210mmx297mm)", SplitPages = false };
            more?.Invoke(options);
            return options;
        }
    }
}
