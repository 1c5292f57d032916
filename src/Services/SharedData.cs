/*
 * Positional records hold point coordinates, an integer color and, where stroked, a line weight
 * that defaults to zero when omitted.
 */
using System.Collections.Generic;

namespace CadConverter.Services
{
    public record CircleData(double CX, double CY, double Radius, int Color, double LineWeight = 0);
    public record ArcData(double CX, double CY, double Radius, double StartAngle, double EndAngle, int Color, double LineWeight = 0, bool IsMirrored = false);
    public record PolylineData(List<(double X, double Y)> Points, bool IsClosed, int Color, double LineWeight = 0);
    public record TextData(double X, double Y, string Content, double Height, int Color);
    /// <summary>
    /// Each inner list is one boundary of points. Record equality compares list references, not
    /// their contents.
    /// </summary>
    public record HatchData(List<List<(double X, double Y)>> Boundaries, int Color, bool IsSolid);
    public record SolidData(List<(double X, double Y)> Points, int Color);
}
