/*
 * Static helpers for turning CAD drawings into other outputs such as PDF and DXF. They find an
 * Inkscape executable, strip MTEXT formatting into plain text, and compute drawing bounds that
 * ignore outlying points. They also map AutoCAD color indexes and line weights to screen colors,
 * hex strings and DXF enums, and resolve an entity's ByLayer and ByBlock color and weight. They
 * pick paper sizes in millimetres or as PDF page settings. The only shared state is the file
 * system, and the methods need no call order.
 */
using ACadSharp.Entities;
using netDxf;
using PdfSharpCore.Pdf;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Color = System.Drawing.Color;

namespace CadConverter.Services
{
public static class CadConverterUtils
{
    /// <summary>
    /// Probes a fixed list of candidate paths in order and returns the first that exists. Copies
    /// bundled beside the application win over system installs. Returns null when none exists.
    /// </summary>
    public static string FindInkscapePath()
    {
        string[] searchPaths =
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "inkscape", "bin", "inkscape.exe"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "inkscape", "inkscape.exe"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Inkscape", "bin", "inkscape.exe"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Inkscape", "inkscape.exe"),
                "C:\\Program Files\\Inkscape\\bin\\inkscape.exe",
                "C:\\Program Files\\Inkscape\\inkscape.exe",
                "D:\\Program Files\\Inkscape\\bin\\inkscape.exe"
        };
        foreach (var path in searchPaths)
        {
            if (File.Exists(path)) return path;
        }
        return null!;
    }

    /// <summary>
    /// Returns the folder holding the found executable, or an empty string when no executable was
    /// found or the path has no directory part.
    /// </summary>
    public static string GetInkscapeToolsDir()
    {
        var inkscapePath = FindInkscapePath();
        return inkscapePath != null ? Path.GetDirectoryName(inkscapePath) ?? "" : "";
    }
    /// <summary>
    /// Does nothing for null or empty paths, so callers can pass a possibly missing directory
    /// without checking it first.
    /// </summary>
    public static void EnsureDirectoryExists(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Returns "" for null or empty input. For example "{\fArial|b0;Hello}\PWorld" loses
    /// "{\fArial|b0;" in the first step, its "}" in the second, and has "\P" turned into a space,
    /// giving "Hello World".
    /// </summary>
    public static string GetMTextPlainText(string mtextValue)
    {
        if (string.IsNullOrEmpty(mtextValue)) return "";

        // Remove common MTEXT formatting codes
        // \f... ... ; -> font name
        // { and } -> grouping
        // \P -> newline
        // \S...^...; -> stacked text (fraction)
        // \C...; \H...; -> color/height

        string plain = mtextValue;

        // Remove font codes
        plain = Regex.Replace(plain, @"\{\\f[^;]+;", "");
        // Remove grouping braces
        plain = Regex.Replace(plain, @"\{|\}", "");
        // Replace \P with space
        plain = Regex.Replace(plain, @"\\P", " ");
        // Remove stack / fraction codes
        plain = Regex.Replace(plain, @"\\S[^;]+;", ""); // Simple case
        // Remove common formatting params: \C1; \H2.5; \W0.9;
        plain = Regex.Replace(plain, @"\\C\d+;", "");
        // Height and width codes may carry decimals, so these match anything up to the semicolon,
        // whereas color codes above only match digits.
        plain = Regex.Replace(plain, @"\\H[^;]+;", "");
        plain = Regex.Replace(plain, @"\\W[^;]+;", "");
        // This runs last because it removes only a backslash and one letter. Earlier steps must
        // first consume the parameterised codes, or their parameters would be left as stray text.
        plain = Regex.Replace(plain, @"\\[a-zA-Z]", ""); // Generic escape removal

        // Collapses the spaces left behind by removed codes and by \P into single spaces and trims
        // the ends.
        return Regex.Replace(plain, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Text adds only its anchor point, so the width of the text itself is not counted. Arcs add
    /// the box of their full circle, not just the swept part.
    /// </summary>
    public static (double minX, double minY, double maxX, double maxY) GetTightContentBounds(CadEntityData data)
    {
        // Every geometry type adds the same number of x and y values, so both lists are empty
        // together or filled together.
        var xValues = new List<double>();
        var yValues = new List<double>();

        // Collect bounds from all geometry types
        foreach (var line in data.Lines) { xValues.Add(line.X1); xValues.Add(line.X2); yValues.Add(line.Y1); yValues.Add(line.Y2); }
        foreach (var circle in data.Circles) { xValues.Add(circle.CX - circle.Radius); xValues.Add(circle.CX + circle.Radius); yValues.Add(circle.CY - circle.Radius); yValues.Add(circle.CY + circle.Radius); }
        foreach (var arc in data.Arcs) { xValues.Add(arc.CX - arc.Radius); xValues.Add(arc.CX + arc.Radius); yValues.Add(arc.CY - arc.Radius); yValues.Add(arc.CY + arc.Radius); }
        foreach (var poly in data.Polylines) { foreach (var p in poly.Points) { xValues.Add(p.X); yValues.Add(p.Y); } }
        foreach (var text in data.Texts) { xValues.Add(text.X); yValues.Add(text.Y); }

        // With no geometry at all, returns a 100 by 100 default box so that callers such as
        // CalculateScale still get a nonzero size.
        if (xValues.Count == 0) return (0, 0, 100, 100);

        // Both filters below index into the lists by position, so they must be sorted first.
        xValues.Sort();
        yValues.Sort();

        // STEP 1: Use IQR method with the strict threshold (1.5)
        var (minX, maxX) = GetBoundsWithIQR(xValues);
        // Each axis is filtered on its own. For example xs [0,0,10,10,10,10,20,1000] give q1=10
        // (index 2) and q3=20 (index 6), so the limits are -5..35. The value 1000 is dropped and
        // the x range becomes 0..20.
        var (minY, maxY) = GetBoundsWithIQR(yValues);

        // STEP 2: If bounds became too tight (collapsed), fall back to loose IQR
        if (maxX - minX < 1.0 || maxY - minY < 1.0)
        {
            // If either axis collapses below one unit, both axes are recomputed with the wider
            // filter, so their bounds come from the same method.
            var (lx, mx) = GetBoundsWithLooseIQR(xValues);
            var (ly, my) = GetBoundsWithLooseIQR(yValues);
            minX = lx; maxX = mx; minY = ly; maxY = my;
        }

        return (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Uses the 10th and 90th percentile positions and a 2.0 multiplier, so it keeps more spread
    /// than GetBoundsWithIQR. Fewer than four values are returned unfiltered as first and last.
    /// </summary>
    private static (double min, double max) GetBoundsWithLooseIQR(List<double> sortedValues)
    {
        if (sortedValues.Count < 4) return (sortedValues.First(), sortedValues.Last());
        int n = sortedValues.Count;
        // Integer division floors the index. For n=20, q1 is element 2 and q3 is element 18.
        var q1 = sortedValues[n / 10];
        var q3 = sortedValues[n * 9 / 10];
        var iqr = q3 - q1;
        var lowerBound = q1 - iqr * 2.0;
        var upperBound = q3 + iqr * 2.0;
        var filtered = sortedValues.Where(v => v >= lowerBound && v <= upperBound).ToList();
        return filtered.Count == 0 ? (sortedValues.First(), sortedValues.Last()) : (filtered.First(), filtered.Last());
    }

    /// <summary>
    /// Uses the quartile positions n/4 and 3n/4 with the 1.5 multiplier. The list must be sorted
    /// and non-empty, because First and Last are used on it.
    /// </summary>
    private static (double min, double max) GetBoundsWithIQR(List<double> sortedValues)
    {
        if (sortedValues.Count < 4) return (sortedValues.First(), sortedValues.Last());
        int n = sortedValues.Count;
        var q1 = sortedValues[n / 4];
        var q3 = sortedValues[n * 3 / 4];
        var iqr = q3 - q1;
        var lowerBound = q1 - iqr * 1.5;
        var upperBound = q3 + iqr * 1.5;
        var filtered = sortedValues.Where(v => v >= lowerBound && v <= upperBound).ToList();
        return filtered.Count == 0 ? (sortedValues.First(), sortedValues.Last()) : (filtered.First(), filtered.Last());
    }

    /// <summary>
    /// Used for rendering against a background. Indexes 0, 256 and 7 follow the background, white
    /// on dark and black on light. The 250–255 grays come from this method's own values, so
    /// GetAciColor's gray branch is never reached from here.
    /// </summary>
    public static Color GetDrawingColor(int colorIndex, bool isDarkBg)
    {
        if (colorIndex == 0 || colorIndex == 256) return isDarkBg ? Color.White : Color.Black;
        if (colorIndex == 7) return isDarkBg ? Color.White : Color.Black;
        if (colorIndex >= 250 && colorIndex <= 255)
        {
            int v = colorIndex switch { 250 => 51, 251 => 80, 252 => 105, 253 => 128, 254 => 190, 255 => 255, _ => 128 };
            return Color.FromArgb(v, v, v);
        }
        return GetAciColor(colorIndex);
    }

    /// <summary>
    /// Builds the lookup on every call. Indexes 1–9 and 20–249 are in the table, so 10–19 always
    /// take the computed hue fallback below, and 0, 256 and out-of-range values end as black.
    /// </summary>
    public static Color GetAciColor(int index)
    {
        // AutoCAD Color Index (ACI)
        // Index 1-9 are Standard Colors
        // Index 10-249 are 24 Hue Groups of 10 Shades each
        // Index 250-255 are Grayscale

        Dictionary<int, (int r, int g, int b)> standardColors = new Dictionary<int, (int r, int g, int b)> {
            {1, (255,0,0)}, {2, (255,255,0)}, {3, (0,255,0)}, {4, (0,255,255)}, {5, (0,0,255)}, {6, (255,0,255)}, {7, (255,255,255)}, {8, (128,128,128)}, {9, (192,192,192)},
            
            {20, (255,63,0)}, {21, (255,159,127)}, {22, (204,51,0)}, {23, (204,127,102)}, {24, (153,38,0)}, {25, (153,95,76)}, {26, (127,31,0)}, {27, (127,79,63)}, {28, (76,19,0)}, {29, (76,47,38)},
            
            {30, (255,127,0)}, {31, (255,191,127)}, {32, (204,102,0)}, {33, (204,153,102)}, {34, (153,76,0)}, {35, (153,114,76)}, {36, (127,63,0)}, {37, (127,95,63)}, {38, (76,38,0)}, {39, (76,57,38)},
            
            {40, (255,191,0)}, {41, (255,223,127)}, {42, (204,153,0)}, {43, (204,178,102)}, {44, (153,114,0)}, {45, (153,133,76)}, {46, (127,95,0)}, {47, (127,111,63)}, {48, (76,57,0)}, {49, (76,66,38)},
            
            {50, (255,255,0)}, {51, (255,255,127)}, {52, (204,204,0)}, {53, (204,204,102)}, {54, (153,153,0)}, {55, (153,153,76)}, {56, (127,127,0)}, {57, (127,127,63)}, {58, (76,76,0)}, {59, (76,76,38)},

            {60, (191,255,0)}, {61, (223,255,127)}, {62, (153,204,0)}, {63, (178,204,102)}, {64, (114,153,0)}, {65, (133,153,76)}, {66, (95,127,0)}, {67, (111,127,63)}, {68, (57,76,0)}, {69, (66,76,38)},
            
            {70, (127,255,0)}, {71, (191,255,127)}, {72, (102,204,0)}, {73, (153,204,102)}, {74, (76,153,0)}, {75, (114,153,76)}, {76, (63,127,0)}, {77, (95,127,63)}, {78, (38,76,0)}, {79, (57,76,38)},
            
            {80, (63,255,0)}, {81, (159,255,127)}, {82, (51,204,0)}, {83, (127,204,102)}, {84, (38,153,0)}, {85, (95,153,76)}, {86, (31,127,0)}, {87, (79,127,63)}, {88, (19,76,0)}, {89, (47,76,38)},
            
            {90, (0,255,0)}, {91, (127,255,127)}, {92, (0,204,0)}, {93, (102,204,102)}, {94, (0,153,0)}, {95, (76,153,76)}, {96, (0,127,0)}, {97, (63,127,63)}, {98, (0,76,0)}, {99, (38,76,38)},

            {100, (0,255,63)}, {101, (127,255,159)}, {102, (0,204,51)}, {103, (102,204,127)}, {104, (0,153,38)}, {105, (76,153,95)}, {106, (0,127,31)}, {107, (63,127,79)}, {108, (0,76,19)}, {109, (38,76,47)},
            
            {110, (0,255,127)}, {111, (127,255,191)}, {112, (0,204,102)}, {113, (102,204,153)}, {114, (0,153,76)}, {115, (76,153,114)}, {116, (0,127,63)}, {117, (63,127,95)}, {118, (0,76,38)}, {119, (38,76,57)},
            
            {120, (0,255,191)}, {121, (127,255,223)}, {122, (0,204,153)}, {123, (102,204,178)}, {124, (0,153,114)}, {125, (76,153,133)}, {126, (0,127,95)}, {127, (63,127,111)}, {128, (0,76,57)}, {129, (38,76,66)},

            {130, (0,255,255)}, {131, (127,255,255)}, {132, (0,204,204)}, {133, (102,204,204)}, {134, (0,153,153)}, {135, (76,153,153)}, {136, (0,127,127)}, {137, (63,127,127)}, {138, (0,76,76)}, {139, (38,76,76)},
            
            {140, (0,191,255)}, {141, (127,223,255)}, {142, (0,153,204)}, {143, (102,178,204)}, {144, (0,114,153)}, {145, (76,133,153)}, {146, (0,95,127)}, {147, (63,111,127)}, {148, (0,57,76)}, {149, (38,66,76)},
            
            {150, (0,127,255)}, {151, (127,191,255)}, {152, (0,102,204)}, {153, (102,153,204)}, {154, (0,76,153)}, {155, (76,114,153)}, {156, (0,63,127)}, {157, (63,95,127)}, {158, (0,38,76)}, {159, (38,57,76)},

            {160, (0,63,255)}, {161, (127,159,255)}, {162, (0,51,204)}, {163, (102,127,204)}, {164, (0,38,153)}, {165, (76,95,153)}, {166, (0,31,127)}, {167, (63,79,127)}, {168, (0,19,76)}, {169, (38,47,76)},
            
            {170, (0,0,255)}, {171, (127,127,255)}, {172, (0,0,204)}, {173, (102,102,204)}, {174, (0,0,153)}, {175, (76,76,153)}, {176, (0,0,127)}, {177, (63,63,127)}, {178, (0,0,76)}, {179, (38,38,76)},
            
            {180, (63,0,255)}, {181, (159,127,255)}, {182, (51,0,204)}, {183, (127,102,204)}, {184, (38,0,153)}, {185, (95,76,153)}, {186, (31,0,127)}, {187, (79,63,127)}, {188, (19,0,76)}, {189, (47,38,76)},

            {190, (127,0,255)}, {191, (191,127,255)}, {192, (102,0,204)}, {193, (153,102,204)}, {194, (76,0,153)}, {195, (114,76,153)}, {196, (63,0,127)}, {197, (95,63,127)}, {198, (38,0,76)}, {199, (57,38,76)},
            
            {200, (191,0,255)}, {201, (223,127,255)}, {202, (153,0,204)}, {203, (178,102,204)}, {204, (114,0,153)}, {205, (133,76,153)}, {206, (95,0,127)}, {207, (111,63,127)}, {208, (57,0,76)}, {209, (66,38,76)},
            
            {210, (255,0,255)}, {211, (255,127,255)}, {212, (204,0,204)}, {213, (204,102,204)}, {214, (153,0,153)}, {215, (153,76,153)}, {216, (127,0,127)}, {217, (127,63,127)}, {218, (76,0,76)}, {219, (76,38,76)},

            {220, (255,0,191)}, {221, (255,127,223)}, {222, (204,0,153)}, {223, (204,102,178)}, {224, (153,0,114)}, {225, (153,76,133)}, {226, (127,0,95)}, {227, (127,63,111)}, {228, (76,0,57)}, {229, (76,38,66)},
            
            {230, (255,0,127)}, {231, (255,127,191)}, {232, (204,0,102)}, {233, (204,102,153)}, {234, (153,0,76)}, {235, (153,76,114)}, {236, (127,0,63)}, {237, (127,63,95)}, {238, (76,0,38)}, {239, (76,38,57)},
            
            {240, (255,0,63)}, {241, (255,127,159)}, {242, (204,0,51)}, {243, (204,102,127)}, {244, (153,0,38)}, {245, (153,76,95)}, {246, (127,0,31)}, {247, (127,63,79)}, {248, (76,0,19)}, {249, (76,38,47)}
        };

        if (standardColors.TryGetValue(index, out var c)) return Color.FromArgb(c.r, c.g, c.b);

        // For indices 10-249, we can use a hue-based fallback if not in the dictionary
        if (index >= 10 && index < 250)
        {
            // Colors 10-249 are divided into 24 hue groups of 10 shades each
            int group = (index - 10) / 10;
            // Example index 15: group 0 gives hue 0, subIndex 5 gives saturation 0.5 and value
            // 0.6. HsvToRgb then yields (153,76,76).
            int subIndex = (index - 10) % 10;
            double h = group * 15.0; // Rough approximation of AutoCAD hue spacing
            double s = subIndex % 2 == 0 ? 1.0 : 0.5;
            double v = subIndex switch { 0 or 1 => 1.0, 2 or 3 => 0.8, 4 or 5 => 0.6, 6 or 7 => 0.45, _ => 0.3 };

            return HsvToRgb(h, s, v);
        }

        if (index >= 250 && index <= 255)
        {
            // Reached only by direct callers such as GetHexColor, since 250–255 have no table
            // entries.
            int gray = (index - 250) switch { 0 => 51, 1 => 81, 2 => 112, 3 => 143, 4 => 173, 5 => 204, _ => 255 };
            return Color.FromArgb(gray, gray, gray);
        }

        return Color.Black;
    }

    /// <summary>
    /// Standard HSV conversion. The hue is wrapped with %, which keeps positive hues in 0..360, and
    /// the chroma c = v*s is split across the three channels by 60-degree sector.
    /// </summary>
    private static Color HsvToRgb(double h, double s, double v)
    {
        h = h % 360;

        double c = v * s;
        // x is the second-largest channel. It peaks mid-sector and falls to 0 at the sector edges.
        // For h=0 it is 0.
        double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
        double m = v - c;

        double r, g, b;
        if (h < 60) { r = c; g = x; b = 0; }
        else if (h < 120) { r = x; g = c; b = 0; }
        else if (h < 180) { r = 0; g = c; b = x; }
        else if (h < 240) { r = 0; g = x; b = c; }
        else if (h < 300) { r = x; g = 0; b = c; }
        else { r = c; g = 0; b = x; }

        // Casting truncates rather than rounds, so 0.3*255 = 76.5 becomes 76.
        return Color.FromArgb(
            (int)((r + m) * 255),
            (int)((g + m) * 255),
            (int)((b + m) * 255));
    }

    /// <summary>
    /// Drops the three non-width members, then picks the width whose value divided by 100 is
    /// nearest to mm. OrderBy is stable, so on a tie the member listed first in the enum wins.
    /// </summary>
    public static Lineweight MapToDxfLineWeight(double mm)
    {
        // Find the closest valid Lineweight enum from the list
        // Lineweight enum values are standard widths in 1/100 mm
        return Enum.GetValues<Lineweight>()
            .Where(w => w != Lineweight.ByLayer && w != Lineweight.ByBlock && w != Lineweight.Default)
            .OrderBy(w => Math.Abs(((int)w / 100.0) - mm))
            .First();
    }

    /// <summary>
    /// Index 7 is forced to black for hex output, while GetAciColor alone would give white.
    /// Example: index 1 gives (255,0,0), formatted as two uppercase hex digits per channel to
    /// "#FF0000".
    /// </summary>
    public static string GetHexColor(int colorIndex)
    {
        if (colorIndex == 7) return "#000000";
        var c = GetAciColor(colorIndex);
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }


    /// <summary>
    /// Returns the largest factor that fits the bounds inside the target box. For bounds
    /// (0,0,200,100) and a 400 by 400 target it takes min(400/200, 400/100) = 2.
    /// </summary>
    public static double CalculateScale((double minX, double minY, double maxX, double maxY) bounds, double targetWidth, double targetHeight)
    {
        // Sizes are clamped to at least one unit so that single points or straight lines do not
        // divide by zero.
        double dataWidth = Math.Max(bounds.maxX - bounds.minX, 1);
        double dataHeight = Math.Max(bounds.maxY - bounds.minY, 1);
        double scale = Math.Min(targetWidth / dataWidth, targetHeight / dataHeight);
        // Falls back to 1.0 when the target sizes give NaN, infinity, zero or a negative factor.
        return (double.IsInfinity(scale) || double.IsNaN(scale) || scale <= 0) ? 1.0 : scale;
    }


    /// <summary>
    /// Only the layer's on/off flag is checked. Entities without a layer count as visible.
    /// </summary>
    public static bool IsEntityVisible(Entity entity)
    {
        // Check if layer is on
        if (entity.Layer != null && !entity.Layer.IsOn) return false;

        return true;
    }

    /// <summary>
    /// Resolves the entity's effective color index. 256 (ByLayer) takes the layer's index when a
    /// layer is set and otherwise stays 256. 251 is replaced only when the layer has one of the
    /// standard colors 1–9.
    /// </summary>
    public static int GetEntityColor(Entity entity)
    {
        short colorIndex = entity.Color.Index;
        if (colorIndex == 256 && entity.Layer != null) colorIndex = entity.Layer.Color.Index;
        else if (colorIndex == 0) colorIndex = 7; // ByBlock falls back to 7
        else if (colorIndex == 251 && entity.Layer != null)
        {
            short lc = entity.Layer.Color.Index;
            if (lc >= 1 && lc <= 9) colorIndex = lc;
        }
        return colorIndex;
    }

    /// <summary>
    /// Negative enum values, including ByLayer when there is no layer and special values the layer
    /// itself holds, become 0.25 mm. Other values are hundredths of a millimetre, so 50 gives 0.5.
    /// </summary>
    public static double GetEntityLineWeight(Entity entity)
    {
        var weight = entity.LineWeight;
        if (weight == ACadSharp.LineweightType.ByLayer && entity.Layer != null) weight = entity.Layer.LineWeight;
        int wInt = (int)weight;
        return wInt < 0 ? 0.25 : wInt / 100.0;
    }

    /// <summary>
    /// Matches by prefix, so names with a suffix such as "A3 Landscape" still resolve. Results are
    /// always portrait, width by height. Unknown names give A4, and a null name throws on
    /// StartsWith.
    /// </summary>
    public static (double width, double height) GetPaperSizeMm(string paperSize)
    {
        if (paperSize.StartsWith("A0")) return (841, 1189);
        if (paperSize.StartsWith("A1")) return (594, 841);
        if (paperSize.StartsWith("A2")) return (420, 594);
        if (paperSize.StartsWith("A3")) return (297, 420);
        if (paperSize.StartsWith("A4")) return (210, 297);
        if (paperSize.StartsWith("A5")) return (148, 210);
        if (paperSize.StartsWith("B0")) return (1000, 1414);
        if (paperSize.StartsWith("B1")) return (707, 1000);
        if (paperSize.StartsWith("B2")) return (500, 707);
        if (paperSize.StartsWith("B3")) return (353, 500);
        if (paperSize.StartsWith("B4")) return (250, 353);
        if (paperSize.StartsWith("B5")) return (176, 250);
        return (210, 297); // Default A4
    }

    /// <summary>
    /// Uses the same prefix order and A4 default as GetPaperSizeMm, so both agree on which size a
    /// name means.
    /// </summary>
    public static void SetPageSize(PdfPage page, string paperSize, bool isLandscape)
    {
        if (paperSize.StartsWith("A0")) page.Size = PdfSharpCore.PageSize.A0;
        else if (paperSize.StartsWith("A1")) page.Size = PdfSharpCore.PageSize.A1;
        else if (paperSize.StartsWith("A2")) page.Size = PdfSharpCore.PageSize.A2;
        else if (paperSize.StartsWith("A3")) page.Size = PdfSharpCore.PageSize.A3;
        else if (paperSize.StartsWith("A4")) page.Size = PdfSharpCore.PageSize.A4;
        else if (paperSize.StartsWith("A5")) page.Size = PdfSharpCore.PageSize.A5;
        else if (paperSize.StartsWith("B0")) page.Size = PdfSharpCore.PageSize.B0;
        else if (paperSize.StartsWith("B1")) page.Size = PdfSharpCore.PageSize.B1;
        else if (paperSize.StartsWith("B2")) page.Size = PdfSharpCore.PageSize.B2;
        else if (paperSize.StartsWith("B3")) page.Size = PdfSharpCore.PageSize.B3;
        else if (paperSize.StartsWith("B4")) page.Size = PdfSharpCore.PageSize.B4;
        else if (paperSize.StartsWith("B5")) page.Size = PdfSharpCore.PageSize.B5;
        else page.Size = PdfSharpCore.PageSize.A4;

        // Orientation is set after the size, and it is what applies the landscape choice to the
        // page.
        page.Orientation = isLandscape ? PdfSharpCore.PageOrientation.Landscape : PdfSharpCore.PageOrientation.Portrait;
    }
}
}
