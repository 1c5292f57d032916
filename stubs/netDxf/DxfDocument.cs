// Stand-in for netDxf, which no package registry here serves. It holds only the types and members
// that CadConverter calls, and hands its DXF reading and writing on to the ACadSharp stand-in
// (stubs/ACadSharp) rather than holding a second codec.
using System;
using System.Collections.Generic;
using System.Linq;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;
using Acad = ACadSharp;

namespace netDxf
{
    public struct Vector2
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Vector2(double x, double y) { X = x; Y = y; }
    }

    public struct Vector3
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public class AciColor
    {
        public short Index { get; }
        public AciColor(short index) { Index = index; }
        public static AciColor ByLayer => new AciColor(256);
    }

    /// <summary>Hundredths of a millimetre; the negative values are the markers.</summary>
    public enum Lineweight : short
    {
        Default = -3, ByBlock = -2, ByLayer = -1,
        W0 = 0, W5 = 5, W9 = 9, W13 = 13, W15 = 15, W18 = 18, W20 = 20, W25 = 25, W30 = 30, W35 = 35,
        W40 = 40, W50 = 50, W53 = 53, W60 = 60, W70 = 70, W80 = 80, W90 = 90, W100 = 100, W106 = 106,
        W120 = 120, W140 = 140, W158 = 158, W200 = 200, W211 = 211
    }

    public class DrawingEntities
    {
        private readonly List<EntityObject> _all = new List<EntityObject>();
        public IEnumerable<EntityObject> All => _all;
        public void Add(EntityObject entity) => _all.Add(entity);
    }

    public class TextStyles
    {
        private readonly Dictionary<string, TextStyle> _styles = new Dictionary<string, TextStyle>(StringComparer.OrdinalIgnoreCase);
        public bool TryGetValue(string name, out TextStyle style) => _styles.TryGetValue(name, out style);
        public void Add(TextStyle style) => _styles[style.Name] = style;
        internal IEnumerable<TextStyle> Items => _styles.Values;
    }

    public class Block
    {
        public string Name { get; }
        public List<EntityObject> Entities { get; } = new List<EntityObject>();
        internal Block(string name) { Name = name; }
    }

    public class DxfDocument
    {
        public DrawingEntities Entities { get; } = new DrawingEntities();
        public TextStyles TextStyles { get; } = new TextStyles();
        public List<Block> Blocks { get; } = new List<Block>();
        public HeaderVariables DrawingVariables { get; } = new HeaderVariables();

        public static DxfDocument Load(string file)
        {
            Acad.CadDocument cad;
            using (var reader = new Acad.IO.DxfReader(file)) cad = reader.Read();
            var doc = new DxfDocument();
            doc.DrawingVariables.AcadVer = cad.Header.Version switch
            {
                Acad.ACadVersion.AC1015 => DxfVersion.AutoCad2000,
                Acad.ACadVersion.AC1018 => DxfVersion.AutoCad2004,
                Acad.ACadVersion.AC1021 => DxfVersion.AutoCad2007,
                Acad.ACadVersion.AC1024 => DxfVersion.AutoCad2010,
                Acad.ACadVersion.AC1027 => DxfVersion.AutoCad2013,
                _ => DxfVersion.AutoCad2018
            };
            foreach (var style in cad.TextStyles) doc.TextStyles.Add(new TextStyle(style.Name, style.Filename));
            foreach (var record in cad.BlockRecords)
            {
                bool isLayout = record.Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase)
                    || record.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
                var block = new Block(record.Name);
                foreach (var entity in record.Entities.Select(e => FromAcad(e, doc)).Where(e => e != null))
                {
                    if (isLayout) doc.Entities.Add(entity);
                    else block.Entities.Add(entity);
                }
                if (!isLayout) doc.Blocks.Add(block);
            }
            return doc;
        }

        public void Save(string file, bool isBinary = false)
        {
            var cad = new Acad.CadDocument();
            cad.Header.Version = DrawingVariables.AcadVer switch
            {
                DxfVersion.AutoCad2000 => Acad.ACadVersion.AC1015,
                DxfVersion.AutoCad2004 => Acad.ACadVersion.AC1018,
                DxfVersion.AutoCad2007 => Acad.ACadVersion.AC1021,
                DxfVersion.AutoCad2010 => Acad.ACadVersion.AC1024,
                DxfVersion.AutoCad2013 => Acad.ACadVersion.AC1027,
                _ => Acad.ACadVersion.AC1032
            };
            foreach (var style in TextStyles.Items)
                if (cad.TextStyles[style.Name] == null) cad.TextStyles.Add(new Acad.Tables.TextStyle(style.Name) { Filename = style.FontFile });
            foreach (var entity in Entities.All) cad.Entities.Add(ToAcad(entity, cad));
            foreach (var block in Blocks.Where(b => cad.BlockRecords[b.Name] == null))
            {
                var record = new Acad.Tables.BlockRecord(block.Name);
                foreach (var entity in block.Entities) record.Entities.Add(ToAcad(entity, cad));
                cad.BlockRecords.Add(record);
            }
            using var writer = new Acad.IO.DxfWriter(file, cad, isBinary);
            writer.Write();
        }

        private static EntityObject FromAcad(Acad.Entities.Entity e, DxfDocument doc)
        {
            // Arcs, 3D faces, attribute definitions and every type not matched here come back as
            // null and are dropped from the loaded drawing in this stub, whereas netDxf reads them
            // as Arc, Face3D, AttributeDefinition and its other entity types.
            EntityObject result = e switch
            {
                Acad.Entities.Line l => new Line(new Vector3(l.StartPoint.X, l.StartPoint.Y, l.StartPoint.Z), new Vector3(l.EndPoint.X, l.EndPoint.Y, l.EndPoint.Z)),
                Acad.Entities.Arc => null,
                Acad.Entities.Circle c => new Circle(new Vector2(c.Center.X, c.Center.Y), c.Radius),
                Acad.Entities.LwPolyline p => new Polyline2D(p.Vertices.Select(v => new Vector2(v.Location.X, v.Location.Y)), p.IsClosed),
                Acad.Entities.Face3D => null,
                Acad.Entities.Solid s => new Solid(V(s.FirstCorner), V(s.SecondCorner), V(s.ThirdCorner), V(s.FourthCorner)),
                Acad.Entities.AttributeDefinition => null,
                Acad.Entities.TextEntity t => new Text(t.Value, V(t.InsertPoint), t.Height)
                {
                    Style = doc.TextStyles.TryGetValue(t.Style?.Name ?? "", out var style) ? style : new TextStyle(t.Style?.Name ?? "Standard", "arial.ttf")
                },
                _ => null
            };
            if (result == null) return null;
            result.Color = new AciColor(e.Color.Index);
            result.Lineweight = (Lineweight)(short)e.LineWeight;
            return result;
        }

        private static Vector2 V(CSMath.XYZ p) => new Vector2(p.X, p.Y);
        private static CSMath.XYZ P(Vector2 p) => new CSMath.XYZ(p.X, p.Y, 0);

        private static Acad.Entities.Entity ToAcad(EntityObject e, Acad.CadDocument cad)
        {
            Acad.Entities.Entity result = e switch
            {
                Line l => new Acad.Entities.Line(new CSMath.XYZ(l.StartPoint.X, l.StartPoint.Y, l.StartPoint.Z), new CSMath.XYZ(l.EndPoint.X, l.EndPoint.Y, l.EndPoint.Z)),
                Circle c => new Acad.Entities.Circle { Center = P(c.Center), Radius = c.Radius },
                Solid s => new Acad.Entities.Solid { FirstCorner = P(s.FirstVertex), SecondCorner = P(s.SecondVertex), ThirdCorner = P(s.ThirdVertex), FourthCorner = P(s.FourthVertex) },
                Text t => new Acad.Entities.TextEntity { Value = t.Value, InsertPoint = P(t.Position), Height = t.Height, Style = cad.TextStyles[t.Style?.Name ?? ""] },
                Polyline2D p => ToLwPolyline(p),
                _ => throw new NotSupportedException(e.GetType().Name)
            };
            // Every saved entity goes on layer 0 in this stub, since its entities hold no layer,
            // unlike netDxf, where each entity keeps its own Layer.
            result.Layer = cad.Layers["0"];
            result.Color = new Acad.Color(e.Color.Index);
            result.LineWeight = (Acad.LineweightType)(short)e.Lineweight;
            return result;
        }

        private static Acad.Entities.LwPolyline ToLwPolyline(Polyline2D p)
        {
            var lw = new Acad.Entities.LwPolyline { IsClosed = p.IsClosed };
            foreach (var v in p.Vertexes) lw.Vertices.Add(new Acad.Entities.LwPolyline.Vertex(new CSMath.XY(v.X, v.Y)));
            return lw;
        }
    }
}

namespace netDxf.Header
{
    public enum DxfVersion { AutoCad2000, AutoCad2004, AutoCad2007, AutoCad2010, AutoCad2013, AutoCad2018 }

    public class HeaderVariables
    {
        public DxfVersion AcadVer { get; set; } = DxfVersion.AutoCad2000;
    }
}

namespace netDxf.Tables
{
    public class TextStyle
    {
        public string Name { get; }
        public string FontFile { get; }
        public TextStyle(string name, string font) { Name = name; FontFile = font; }
    }
}

namespace netDxf.Entities
{
    public enum EntityType { Line, Circle, Polyline2D, Solid, Text }

    public abstract class EntityObject
    {
        public abstract EntityType Type { get; }
        public AciColor Color { get; set; } = AciColor.ByLayer;
        public Lineweight Lineweight { get; set; } = Lineweight.ByLayer;
    }

    public class Line : EntityObject
    {
        public Vector3 StartPoint { get; set; }
        public Vector3 EndPoint { get; set; }
        public override EntityType Type => EntityType.Line;
        public Line(Vector2 start, Vector2 end) : this(new Vector3(start.X, start.Y, 0), new Vector3(end.X, end.Y, 0)) { }
        public Line(Vector3 start, Vector3 end) { StartPoint = start; EndPoint = end; }
    }

    public class Circle : EntityObject
    {
        public Vector2 Center { get; set; }
        public double Radius { get; set; }
        public override EntityType Type => EntityType.Circle;
        public Circle(Vector2 center, double radius) { Center = center; Radius = radius; }
    }

    public class Polyline2D : EntityObject
    {
        /// <summary>
        /// Vertices are bare points in this stub, so the bulges of a lightweight polyline are lost
        /// on load; netDxf keeps a bulge with each Polyline2DVertex.
        /// </summary>
        public List<Vector2> Vertexes { get; }
        public bool IsClosed { get; set; }
        public override EntityType Type => EntityType.Polyline2D;
        public Polyline2D(IEnumerable<Vector2> vertexes, bool isClosed = false)
        {
            Vertexes = vertexes.ToList();
            IsClosed = isClosed;
        }
    }

    public class Solid : EntityObject
    {
        public Vector2 FirstVertex { get; set; }
        public Vector2 SecondVertex { get; set; }
        public Vector2 ThirdVertex { get; set; }
        public Vector2 FourthVertex { get; set; }
        public override EntityType Type => EntityType.Solid;
        public Solid(Vector2 first, Vector2 second, Vector2 third, Vector2 fourth)
        {
            FirstVertex = first; SecondVertex = second; ThirdVertex = third; FourthVertex = fourth;
        }
    }

    public class Text : EntityObject
    {
        public string Value { get; set; }
        public Vector2 Position { get; set; }
        public double Height { get; set; }
        public TextStyle Style { get; set; }
        public override EntityType Type => EntityType.Text;
        public Text(string value, Vector2 position, double height) { Value = value; Position = position; Height = height; }
    }
}
