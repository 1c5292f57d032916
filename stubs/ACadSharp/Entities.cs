// Part of the ACadSharp stand-in (see Model.cs): the entity kinds CadConverter reads and writes.
// Angles follow the callers: Arc angles and dimension rotation in radians, Insert rotation in
// degrees, hatch arc edges in degrees, ellipse parameters in radians.
using System;
using System.Collections.Generic;
using CSMath;
using ACadSharp.Tables;

namespace ACadSharp.Entities
{
    public abstract class Entity
    {
        /// <summary>Null until set; the DXF reader always sets it.</summary>
        public Layer Layer { get; set; }
        public Color Color { get; set; } = Color.ByLayer;
        public LineweightType LineWeight { get; set; } = LineweightType.ByLayer;
        public bool IsInvisible { get; set; }
        internal object Owner { get; set; }
    }

    public class Line : Entity
    {
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
        public Line() { }
        public Line(XYZ start, XYZ end) { StartPoint = start; EndPoint = end; }
    }

    public class Circle : Entity
    {
        public XYZ Center { get; set; }
        public double Radius { get; set; }
    }

    public class Arc : Circle
    {
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
    }

    public class Ellipse : Entity
    {
        public XYZ Center { get; set; }
        /// <summary>End of the major axis, relative to the centre.</summary>
        public XYZ EndPoint { get; set; }
        public double RadiusRatio { get; set; } = 1;
        public double StartParameter { get; set; }
        public double EndParameter { get; set; } = 2 * Math.PI;
    }

    public class Point : Entity
    {
        public XYZ Location { get; set; }
    }

    public class LwPolyline : Entity
    {
        public class Vertex
        {
            public XY Location { get; set; }
            public Vertex() { }
            public Vertex(XY location) { Location = location; }
        }

        public List<Vertex> Vertices { get; } = new List<Vertex>();
        public bool IsClosed { get; set; }
        public double ConstantWidth { get; set; }
    }

    public class Vertex
    {
        public XYZ Location { get; set; }
    }

    /// <summary>A 2D or 3D POLYLINE with its VERTEX records.</summary>
    public class Polyline : Entity
    {
        public List<Vertex> Vertices { get; } = new List<Vertex>();
        public bool IsClosed { get; set; }
        internal bool Is3D { get; set; }
    }

    public class VertexFaceRecord
    {
        public short Index1 { get; set; }
        public short Index2 { get; set; }
        public short Index3 { get; set; }
        public short Index4 { get; set; }
    }

    /// <summary>A POLYLINE of polyface mesh vertices and face records; like ACadSharp's, it is a Polyline.</summary>
    public class PolyfaceMesh : Polyline
    {
        public List<VertexFaceRecord> Faces { get; } = new List<VertexFaceRecord>();
    }

    public class Mesh : Entity
    {
        public List<XYZ> Vertices { get; } = new List<XYZ>();
        /// <summary>Each face lists 0-based vertex indices.</summary>
        public List<int[]> Faces { get; } = new List<int[]>();
    }

    public class Spline : Entity
    {
        public List<XYZ> ControlPoints { get; } = new List<XYZ>();
        public List<double> Knots { get; } = new List<double>();
        public int Degree { get; set; } = 3;
        public bool IsClosed { get; set; }
        internal List<double> Weights { get; } = new List<double>();
        internal List<XYZ> FitPoints { get; } = new List<XYZ>();
    }

    public class TextEntity : Entity
    {
        public string Value { get; set; } = "";
        public XYZ InsertPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public TextStyle Style { get; set; }
        internal double Rotation { get; set; }
    }

    public class AttributeDefinition : TextEntity
    {
        internal string Tag { get; set; } = "";
        internal string Prompt { get; set; } = "";
    }

    public class AttributeEntity : TextEntity
    {
        internal string Tag { get; set; } = "";
    }

    public class MText : Entity
    {
        public string Value { get; set; } = "";
        public XYZ InsertPoint { get; set; }
        public double Height { get; set; } = 2.5;
        internal double RectangleWidth { get; set; }
    }

    /// <summary>
    /// This stub's Insert keeps Rotation in degrees, while ACadSharp's Insert keeps it in radians.
    /// The same number therefore stands for a different angle here than it would in the library.
    /// </summary>
    public class Insert : Entity
    {
        public BlockRecord Block { get; set; }
        public XYZ InsertPoint { get; set; }
        public double XScale { get; set; } = 1;
        public double YScale { get; set; } = 1;
        internal double ZScale { get; set; } = 1;
        /// <summary>Degrees.</summary>
        public double Rotation { get; set; }
        public List<AttributeEntity> Attributes { get; } = new List<AttributeEntity>();
        internal string BlockName { get; set; }
    }

    public class Hatch : Entity
    {
        public class BoundaryPath
        {
            public abstract class Edge { }

            public class Line : Edge
            {
                public XY Start { get; set; }
                public XY End { get; set; }
            }

            public class Polyline : Edge
            {
                public List<XYZ> Vertices { get; } = new List<XYZ>();
                internal bool IsClosed { get; set; } = true;
            }

            /// <summary>Circular arc edge; angles in degrees, counter-clockwise.</summary>
            public class Arc : Edge
            {
                public XY Center { get; set; }
                public double Radius { get; set; }
                public double StartAngle { get; set; }
                public double EndAngle { get; set; }
            }

            public List<Edge> Edges { get; } = new List<Edge>();
            internal int Flags { get; set; } = 1;
        }

        public class HatchPattern
        {
            public string Name { get; set; }
            public HatchPattern(string name) { Name = name; }
        }

        public List<BoundaryPath> Paths { get; } = new List<BoundaryPath>();
        public HatchPattern Pattern { get; set; } = new HatchPattern("SOLID");
    }

    public class Solid : Entity
    {
        public XYZ FirstCorner { get; set; }
        public XYZ SecondCorner { get; set; }
        public XYZ ThirdCorner { get; set; }
        public XYZ FourthCorner { get; set; }
    }

    /// <summary>
    /// Here Face3D derives from Solid, so a check such as "is Solid" also matches every 3D face. In
    /// ACadSharp, Face3D and Solid are separate subclasses of Entity.
    /// </summary>
    public class Face3D : Solid { }

    /// <summary>A dimension of a kind the callers draw only by its text.</summary>
    public class Dimension : Entity
    {
        public XYZ DefinitionPoint { get; set; }
        public XYZ TextMiddlePoint { get; set; }
        public DimensionStyle Style { get; set; }
        /// <summary>
        /// This stub's base Dimension gives back StoredMeasurement, so a value read from file is
        /// returned as it stands. ACadSharp leaves Measurement abstract and has each dimension kind
        /// work it out from its own points.
        /// </summary>
        public virtual double Measurement => StoredMeasurement;
        internal double StoredMeasurement { get; set; }
        internal int DimensionType { get; set; } = 6;
        internal string BlockName { get; set; }
    }

    public class DimensionAligned : Dimension
    {
        public XYZ FirstPoint { get; set; }
        public XYZ SecondPoint { get; set; }
        public DimensionAligned() { DimensionType = 1; }

        public override double Measurement
        {
            get
            {
                double dx = SecondPoint.X - FirstPoint.X, dy = SecondPoint.Y - FirstPoint.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }
    }

    public class DimensionLinear : DimensionAligned
    {
        /// <summary>Radians.</summary>
        public double Rotation { get; set; }
        public DimensionLinear() { DimensionType = 0; }

        /// <summary>The measured points' distance along the dimension line's direction.</summary>
        public override double Measurement =>
            Math.Abs((SecondPoint.X - FirstPoint.X) * Math.Cos(Rotation) + (SecondPoint.Y - FirstPoint.Y) * Math.Sin(Rotation));
    }

    public class Leader : Entity
    {
        public List<XYZ> Vertices { get; } = new List<XYZ>();
    }

    public class MLine : Entity
    {
        public class Vertex
        {
            public XYZ Position { get; set; }
            internal XYZ Direction { get; set; } = new XYZ(1, 0, 0);
            internal XYZ Miter { get; set; } = new XYZ(0, 1, 0);
        }

        public List<Vertex> Vertices { get; } = new List<Vertex>();
        internal double ScaleFactor { get; set; } = 1;
    }
}
