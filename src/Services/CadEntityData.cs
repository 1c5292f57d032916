/*
 * Holds extracted drawing entities in one list per kind; each list starts empty, never null, so
 * consumers can loop without checks.
 */
using System.Collections.Generic;

namespace CadConverter.Services
{
    /// <summary>所有 CAD 实体的统一数据容器</summary>
    public class CadEntityData
    {
        public List<LineData> Lines { get; set; } = new List<LineData>();
        public List<CircleData> Circles { get; set; } = new List<CircleData>();
        public List<ArcData> Arcs { get; set; } = new List<ArcData>();
        public List<PolylineData> Polylines { get; set; } = new List<PolylineData>();
        public List<TextData> Texts { get; set; } = new List<TextData>();
        public List<HatchData> Hatches { get; set; } = new List<HatchData>();
        public List<SolidData> Solids { get; set; } = new List<SolidData>();
    }

    /// <summary>
    /// Positional record: two endpoints, an integer colour and a line weight that defaults to 0.
    /// </summary>
    public record LineData(double X1, double Y1, double X2, double Y2, int Color, double LineWeight = 0);
}
