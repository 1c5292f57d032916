// Part of the ACadSharp stand-in (see Model.cs): writes the drawing model as ASCII or binary DXF
// (R2000 layout and later), with the header, the symbol tables, blocks, entities and a root
// dictionary, so that this reader and other DXF readers read the same entities back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO
{
    public class DxfWriter : IDisposable
    {
        private readonly string _path;
        private readonly Stream _stream;
        private readonly CadDocument _doc;
        private readonly bool _binary;
        private readonly List<(int Code, object Value)> _out = new List<(int, object)>();
        private int _nextHandle = 0x30;
        private readonly Dictionary<BlockRecord, string> _blockHandles = new Dictionary<BlockRecord, string>();
        private string _mlineStyleHandle;

        public DxfWriter(string path, CadDocument document, bool binary)
        {
            _path = path;
            _doc = document;
            _binary = binary;
        }

        /// <summary>
        /// The stream constructor is internal in this stub, whereas ACadSharp's DxfWriter takes a
        /// stream through a public constructor.
        /// </summary>
        internal DxfWriter(Stream stream, CadDocument document, bool binary)
        {
            _stream = stream;
            _doc = document;
            _binary = binary;
        }

        public void Dispose() { }

        public void Write()
        {
            if (_stream != null) { WriteTo(_stream); return; }
            using var fs = new FileStream(_path, FileMode.Create, FileAccess.Write);
            WriteTo(fs);
        }

        private void WriteTo(Stream stream)
        {
            // Handles here are handed out afresh from 0x30 during each write, in the order the
            // records are written; ACadSharp instead writes the handle that each document object
            // already holds.
            foreach (var block in _doc.BlockRecords) _blockHandles[block] = NewHandle();
            _mlineStyleHandle = NewHandle();
            var body = new List<(int, object)>();
            WriteTables();
            WriteBlocks();
            WriteEntitiesSection();
            WriteObjects();
            body.AddRange(_out);
            _out.Clear();

            string version = _doc.Header.Version == ACadVersion.Unknown ? "AC1032" : _doc.Header.Version.ToString();
            // The header gets only four variables here, with $ACADVER falling back to AC1032 for
            // an unknown version; ACadSharp writes the full set of header variables from the
            // document's header.
            Section("HEADER");
            Add(9, "$ACADVER"); Add(1, version);
            Add(9, "$DWGCODEPAGE"); Add(3, "ANSI_1252");
            Add(9, "$HANDSEED"); Add(5, _nextHandle.ToString("X"));
            Add(9, "$DIMSTYLE"); Add(2, _doc.Header.CurrentDimensionStyleName ?? "Standard");
            Add(0, "ENDSEC");
            // The CLASSES section is left empty in this stub, while ACadSharp writes the
            // document's class list there.
            Section("CLASSES");
            Add(0, "ENDSEC");
            _out.AddRange(body);
            Add(0, "EOF");

            bool utf8 = string.CompareOrdinal(version, "AC1021") >= 0;
            if (_binary) Serialize(stream, utf8);
            else
            {
                var sb = new StringBuilder();
                foreach (var (code, value) in _out)
                    sb.Append(code.ToString().PadLeft(3)).Append("\r\n").Append(Text(value, utf8)).Append("\r\n");
                var bytes = (utf8 ? new UTF8Encoding(false) : DxfCodes.Latin1).GetBytes(sb.ToString());
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static string Text(object value, bool utf8) => value switch
        {
            double d => DxfCodes.Format(d),
            bool b => b ? "1" : "0",
            string s => utf8 ? s : DxfCodes.Escape(s),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };

        private void Serialize(Stream stream, bool utf8)
        {
            using var w = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
            w.Write(DxfCodes.Latin1.GetBytes(DxfCodes.BinarySentinel));
            foreach (var (code, value) in _out)
            {
                w.Write((short)code);
                string text = Text(value, utf8);
                switch (DxfCodes.TypeOf(code))
                {
                    case DxfValueType.Double: w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture)); break;
                    case DxfValueType.Int16: w.Write(Convert.ToInt16(value, CultureInfo.InvariantCulture)); break;
                    case DxfValueType.Int32: w.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
                    case DxfValueType.Int64: w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
                    case DxfValueType.Bool: w.Write((byte)(Convert.ToBoolean(value) ? 1 : 0)); break;
                    case DxfValueType.Binary:
                        var bytes = Convert.FromHexString(text);
                        w.Write((byte)bytes.Length); w.Write(bytes); break;
                    default:
                        w.Write((utf8 ? Encoding.UTF8 : DxfCodes.Latin1).GetBytes(text));
                        w.Write((byte)0); break;
                }
            }
        }

        // ---------- helpers ----------

        private string NewHandle() => (_nextHandle++).ToString("X");
        private void Add(int code, object value) => _out.Add((code, value));
        private void Section(string name) { Add(0, "SECTION"); Add(2, name); }

        private void Point(int code, XYZ p) { Add(code, p.X); Add(code + 10, p.Y); Add(code + 20, p.Z); }
        private void Point(int code, double x, double y, double z = 0) => Point(code, new XYZ(x, y, z));
        private static double Deg(double radians) => radians * 180 / Math.PI;

        /// <summary>A table and its records; each record writes its own fields after the common ones.</summary>
        private void Table<T>(string name, IEnumerable<T> records, Action<T> fields, string recordClass, string extraClass = null)
            where T : INamedCadObject
        {
            var list = records.ToList();
            string tableHandle = NewHandle();
            Add(0, "TABLE"); Add(2, name); Add(5, tableHandle); Add(330, "0");
            Add(100, "AcDbSymbolTable"); Add(70, (short)list.Count);
            if (extraClass != null) Add(100, extraClass);
            foreach (var record in list)
            {
                Add(0, name);
                Add(name == "DIMSTYLE" ? 105 : 5, NewHandle());
                Add(330, tableHandle);
                Add(100, "AcDbSymbolTableRecord"); Add(100, recordClass);
                Add(2, record.Name); Add(70, (short)0);
                fields(record);
            }
            Add(0, "ENDTAB");
        }

        private sealed class Named : INamedCadObject
        {
            public string Name { get; set; }
        }

        // ---------- sections ----------

        private void WriteTables()
        {
            Section("TABLES");
            Table("VPORT", _doc.VPorts, v =>
            {
                Add(10, 0.0); Add(20, 0.0); Add(11, 1.0); Add(21, 1.0);
                Add(12, v.Center.X); Add(22, v.Center.Y);
                Add(13, 0.0); Add(23, 0.0); Add(14, 10.0); Add(24, 10.0); Add(15, 10.0); Add(25, 10.0);
                Point(16, 0, 0, 1); Point(17, 0, 0, 0);
                Add(40, v.ViewHeight <= 0 ? 1.0 : v.ViewHeight); Add(41, 1.5); Add(42, 50.0);
                Add(43, 0.0); Add(44, 0.0); Add(50, 0.0); Add(51, 0.0);
                Add(71, (short)0); Add(72, (short)100); Add(73, (short)1); Add(74, (short)3);
                Add(75, (short)0); Add(76, (short)0); Add(77, (short)0); Add(78, (short)0);
            }, "AcDbViewportTableRecord");
            // Only three fixed linetypes are written, whatever the document holds, and every layer
            // names Continuous; ACadSharp writes the document's own linetype table and each
            // layer's linetype.
            var linetypes = new[] { "ByBlock", "ByLayer", "Continuous" }.Select(n => new Named { Name = n });
            Table("LTYPE", linetypes, l =>
            {
                Add(3, l.Name == "Continuous" ? "Solid line" : ""); Add(72, (short)65); Add(73, (short)0); Add(40, 0.0);
            }, "AcDbLinetypeTableRecord");
            Table("LAYER", _doc.Layers, l =>
            {
                Add(62, (short)(l.IsOn ? l.Color.Index : -l.Color.Index)); Add(6, "Continuous");
                Add(370, (short)l.LineWeight);
            }, "AcDbLayerTableRecord");
            Table("STYLE", _doc.TextStyles, s =>
            {
                Add(40, 0.0); Add(41, 1.0); Add(50, 0.0); Add(71, (short)0); Add(42, 2.5);
                Add(3, s.Filename ?? "arial.ttf"); Add(4, "");
            }, "AcDbTextStyleTableRecord");
            // VIEW and UCS come out empty and APPID holds only ACAD here, unlike ACadSharp, which
            // writes these tables from the document.
            Table("VIEW", Enumerable.Empty<Named>(), _ => { }, "AcDbViewTableRecord");
            Table("UCS", Enumerable.Empty<Named>(), _ => { }, "AcDbUCSTableRecord");
            Table("APPID", new[] { new Named { Name = "ACAD" } }, _ => { }, "AcDbRegAppTableRecord");
            Table("DIMSTYLE", _doc.DimensionStyles, d =>
            {
                Add(40, d.ScaleFactor); Add(140, d.TextHeight);
                Add(176, d.DimensionLineColor.Index); Add(177, d.ExtensionLineColor.Index); Add(178, d.TextColor.Index);
            }, "AcDbDimStyleTableRecord", "AcDbDimStyleTable");
            // Block records keep the handles that their blocks and entities name as owner.
            string tableHandle = NewHandle();
            Add(0, "TABLE"); Add(2, "BLOCK_RECORD"); Add(5, tableHandle); Add(330, "0");
            Add(100, "AcDbSymbolTable"); Add(70, (short)_doc.BlockRecords.Count());
            foreach (var block in _doc.BlockRecords)
            {
                Add(0, "BLOCK_RECORD"); Add(5, _blockHandles[block]); Add(330, tableHandle);
                Add(100, "AcDbSymbolTableRecord"); Add(100, "AcDbBlockTableRecord"); Add(2, block.Name);
            }
            Add(0, "ENDTAB");
            Add(0, "ENDSEC");
        }

        private static bool IsModel(BlockRecord b) => b.Name.Equals(CadDocument.ModelSpaceName, StringComparison.OrdinalIgnoreCase);
        private static bool IsPaper(BlockRecord b) => b.Name.Equals(CadDocument.PaperSpaceName, StringComparison.OrdinalIgnoreCase);

        private void WriteBlocks()
        {
            Section("BLOCKS");
            foreach (var block in _doc.BlockRecords)
            {
                string owner = _blockHandles[block];
                Add(0, "BLOCK"); Add(5, NewHandle()); Add(330, owner); Add(100, "AcDbEntity");
                if (IsPaper(block)) Add(67, (short)1);
                Add(8, "0"); Add(100, "AcDbBlockBegin"); Add(2, block.Name);
                Add(70, (short)(block.Name.StartsWith("*") && !IsModel(block) && !block.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase) ? 1 : 0));
                Point(10, block.BlockEntity.BasePoint); Add(3, block.Name); Add(1, "");
                if (!IsModel(block) && !IsPaper(block))
                    foreach (var entity in block.Entities) WriteEntity(entity, owner, false);
                Add(0, "ENDBLK"); Add(5, NewHandle()); Add(330, owner); Add(100, "AcDbEntity");
                if (IsPaper(block)) Add(67, (short)1);
                Add(8, "0"); Add(100, "AcDbBlockEnd");
            }
            Add(0, "ENDSEC");
        }

        private void WriteEntitiesSection()
        {
            Section("ENTITIES");
            foreach (var block in _doc.BlockRecords.Where(b => IsModel(b) || IsPaper(b)))
                foreach (var entity in block.Entities) WriteEntity(entity, _blockHandles[block], IsPaper(block));
            Add(0, "ENDSEC");
        }

        private void WriteObjects()
        {
            Section("OBJECTS");
            // The OBJECTS section is a fixed root dictionary with fixed handles C, D and 17 plus
            // one Standard MLINESTYLE; ACadSharp writes the document's own dictionary and object
            // tree instead.
            Add(0, "DICTIONARY"); Add(5, "C"); Add(330, "0"); Add(100, "AcDbDictionary"); Add(281, (short)1);
            Add(3, "ACAD_GROUP"); Add(350, "D");
            Add(3, "ACAD_MLINESTYLE"); Add(350, "17");
            Add(0, "DICTIONARY"); Add(5, "D"); Add(330, "C"); Add(100, "AcDbDictionary"); Add(281, (short)1);
            Add(0, "DICTIONARY"); Add(5, "17"); Add(330, "C"); Add(100, "AcDbDictionary"); Add(281, (short)1);
            Add(3, "Standard"); Add(350, _mlineStyleHandle);
            Add(0, "MLINESTYLE"); Add(5, _mlineStyleHandle); Add(330, "17"); Add(100, "AcDbMlineStyle");
            Add(2, "Standard"); Add(70, (short)0); Add(3, ""); Add(62, (short)256); Add(51, 90.0); Add(52, 90.0);
            Add(71, (short)2);
            Add(49, 0.5); Add(62, (short)256); Add(6, "BYLAYER");
            Add(49, -0.5); Add(62, (short)256); Add(6, "BYLAYER");
            Add(0, "ENDSEC");
        }

        // ---------- entities ----------

        private void Common(string type, Entity e, string owner, bool paper)
        {
            Add(0, type); Add(5, NewHandle()); Add(330, owner); Add(100, "AcDbEntity");
            if (paper) Add(67, (short)1);
            Add(8, e.Layer?.Name ?? "0");
            if (e.Color.Index != 256) Add(62, e.Color.Index);
            if (e.LineWeight != LineweightType.ByLayer) Add(370, (short)e.LineWeight);
            if (e.IsInvisible) Add(60, (short)1);
        }

        private void Seqend(string owner, Entity e, bool paper)
        {
            Add(0, "SEQEND"); Add(5, NewHandle()); Add(330, owner); Add(100, "AcDbEntity");
            if (paper) Add(67, (short)1);
            Add(8, e.Layer?.Name ?? "0");
        }

        private void TextFields(TextEntity t)
        {
            Add(100, "AcDbText"); Point(10, t.InsertPoint); Add(40, t.Height); Add(1, t.Value ?? "");
            if (t.Rotation != 0) Add(50, t.Rotation);
            Add(7, t.Style?.Name ?? "Standard");
        }

        private void WriteEntity(Entity entity, string owner, bool paper)
        {
            switch (entity)
            {
                case Line l:
                    Common("LINE", l, owner, paper);
                    Add(100, "AcDbLine"); Point(10, l.StartPoint); Point(11, l.EndPoint);
                    break;
                case Entities.Point p:
                    Common("POINT", p, owner, paper);
                    Add(100, "AcDbPoint"); Point(10, p.Location);
                    break;
                case Arc a:
                    Common("ARC", a, owner, paper);
                    Add(100, "AcDbCircle"); Point(10, a.Center); Add(40, a.Radius);
                    Add(100, "AcDbArc"); Add(50, Deg(a.StartAngle)); Add(51, Deg(a.EndAngle));
                    break;
                case Circle c:
                    Common("CIRCLE", c, owner, paper);
                    Add(100, "AcDbCircle"); Point(10, c.Center); Add(40, c.Radius);
                    break;
                case Ellipse el:
                    Common("ELLIPSE", el, owner, paper);
                    Add(100, "AcDbEllipse"); Point(10, el.Center); Point(11, el.EndPoint); Point(210, 0, 0, 1);
                    Add(40, el.RadiusRatio); Add(41, el.StartParameter); Add(42, el.EndParameter);
                    break;
                case LwPolyline lw:
                    Common("LWPOLYLINE", lw, owner, paper);
                    Add(100, "AcDbPolyline"); Add(90, lw.Vertices.Count); Add(70, (short)(lw.IsClosed ? 1 : 0));
                    Add(43, lw.ConstantWidth);
                    foreach (var v in lw.Vertices) { Add(10, v.Location.X); Add(20, v.Location.Y); }
                    break;
                case PolyfaceMesh mesh:
                {
                    Common("POLYLINE", mesh, owner, paper);
                    Add(100, "AcDbPolyFaceMesh"); Add(66, (short)1); Point(10, 0, 0, 0); Add(70, (short)64);
                    Add(71, (short)mesh.Vertices.Count); Add(72, (short)mesh.Faces.Count);
                    string polyHandle = (_nextHandle - 1).ToString("X");
                    foreach (var v in mesh.Vertices)
                    {
                        Common("VERTEX", mesh, polyHandle, paper);
                        Add(100, "AcDbVertex"); Add(100, "AcDbPolyFaceMeshVertex"); Point(10, v.Location); Add(70, (short)192);
                    }
                    foreach (var f in mesh.Faces)
                    {
                        Common("VERTEX", mesh, polyHandle, paper);
                        Add(100, "AcDbFaceRecord"); Point(10, 0, 0, 0); Add(70, (short)128);
                        Add(71, f.Index1); Add(72, f.Index2); Add(73, f.Index3); Add(74, f.Index4);
                    }
                    Seqend(polyHandle, mesh, paper);
                    break;
                }
                case Polyline pl:
                {
                    Common("POLYLINE", pl, owner, paper);
                    Add(100, pl.Is3D ? "AcDb3dPolyline" : "AcDb2dPolyline"); Add(66, (short)1); Point(10, 0, 0, 0);
                    Add(70, (short)((pl.IsClosed ? 1 : 0) | (pl.Is3D ? 8 : 0)));
                    string polyHandle = (_nextHandle - 1).ToString("X");
                    foreach (var v in pl.Vertices)
                    {
                        Common("VERTEX", pl, polyHandle, paper);
                        Add(100, "AcDbVertex"); Add(100, pl.Is3D ? "AcDb3dPolylineVertex" : "AcDb2dVertex");
                        Point(10, v.Location); Add(70, (short)(pl.Is3D ? 32 : 0));
                    }
                    Seqend(polyHandle, pl, paper);
                    break;
                }
                case Spline s:
                    Common("SPLINE", s, owner, paper);
                    bool rational = s.Weights.Count == s.ControlPoints.Count && s.Weights.Count > 0;
                    Add(100, "AcDbSpline"); Point(210, 0, 0, 1);
                    Add(70, (short)(8 | (s.IsClosed ? 1 : 0) | (rational ? 4 : 0))); Add(71, (short)s.Degree);
                    Add(72, (short)s.Knots.Count); Add(73, (short)s.ControlPoints.Count); Add(74, (short)s.FitPoints.Count);
                    Add(42, 1e-10); Add(43, 1e-10);
                    if (s.FitPoints.Count > 0) Add(44, 1e-10);
                    foreach (var k in s.Knots) Add(40, k);
                    if (rational) foreach (var w in s.Weights) Add(41, w);
                    foreach (var cp in s.ControlPoints) Point(10, cp);
                    foreach (var fp in s.FitPoints) Point(11, fp);
                    break;
                case AttributeDefinition ad:
                    Common("ATTDEF", ad, owner, paper);
                    TextFields(ad);
                    Add(100, "AcDbAttributeDefinition"); Add(280, (short)0); Add(3, ad.Prompt ?? ""); Add(2, ad.Tag ?? "");
                    Add(70, (short)(ad.IsInvisible ? 1 : 0));
                    break;
                case AttributeEntity at:
                    Common("ATTRIB", at, owner, paper);
                    TextFields(at);
                    Add(100, "AcDbAttribute"); Add(280, (short)0); Add(2, at.Tag ?? ""); Add(70, (short)(at.IsInvisible ? 1 : 0));
                    break;
                case TextEntity t:
                    Common("TEXT", t, owner, paper);
                    TextFields(t);
                    Add(100, "AcDbText");
                    break;
                case MText mt:
                    Common("MTEXT", mt, owner, paper);
                    Add(100, "AcDbMText"); Point(10, mt.InsertPoint); Add(40, mt.Height); Add(41, mt.RectangleWidth);
                    Add(71, (short)1); Add(72, (short)5);
                    string value = mt.Value ?? "";
                    for (; value.Length > 250; value = value.Substring(250)) Add(3, value.Substring(0, 250));
                    Add(1, value); Add(7, "Standard");
                    break;
                case Insert ins:
                {
                    Common("INSERT", ins, owner, paper);
                    string insertHandle = (_nextHandle - 1).ToString("X");
                    Add(100, "AcDbBlockReference");
                    if (ins.Attributes.Count > 0) Add(66, (short)1);
                    Add(2, ins.Block?.Name ?? ins.BlockName ?? ""); Point(10, ins.InsertPoint);
                    Add(41, ins.XScale); Add(42, ins.YScale); Add(43, ins.ZScale); Add(50, ins.Rotation);
                    if (ins.Attributes.Count == 0) break;
                    foreach (var att in ins.Attributes) WriteEntity(att, insertHandle, paper);
                    Seqend(insertHandle, ins, paper);
                    break;
                }
                case Hatch h:
                    WriteHatch(h, owner, paper);
                    break;
                case Solid so:
                    bool face = so is Face3D;
                    Common(face ? "3DFACE" : "SOLID", so, owner, paper);
                    Add(100, face ? "AcDbFace" : "AcDbTrace");
                    Point(10, so.FirstCorner); Point(11, so.SecondCorner); Point(12, so.ThirdCorner); Point(13, so.FourthCorner);
                    if (face) Add(70, (short)0);
                    break;
                case Dimension d:
                    Common("DIMENSION", d, owner, paper);
                    Add(100, "AcDbDimension");
                    if (!string.IsNullOrEmpty(d.BlockName)) Add(2, d.BlockName);
                    Point(10, d.DefinitionPoint); Point(11, d.TextMiddlePoint);
                    Add(70, (short)d.DimensionType); Add(1, ""); Add(3, d.Style?.Name ?? "Standard"); Add(42, d.Measurement);
                    if (d is DimensionAligned al)
                    {
                        Add(100, "AcDbAlignedDimension"); Point(13, al.FirstPoint); Point(14, al.SecondPoint);
                        if (d is DimensionLinear lin) { Add(50, Deg(lin.Rotation)); Add(100, "AcDbRotatedDimension"); }
                    }
                    break;
                case Leader le:
                    Common("LEADER", le, owner, paper);
                    Add(100, "AcDbLeader"); Add(3, "Standard"); Add(71, (short)1); Add(72, (short)0); Add(73, (short)3);
                    Add(74, (short)0); Add(75, (short)0); Add(40, 0.0); Add(41, 0.0); Add(76, (short)le.Vertices.Count);
                    foreach (var v in le.Vertices) Point(10, v);
                    break;
                case MLine ml:
                    Common("MLINE", ml, owner, paper);
                    Add(100, "AcDbMline"); Add(2, "Standard"); Add(340, _mlineStyleHandle); Add(40, ml.ScaleFactor);
                    Add(70, (short)0); Add(71, (short)1); Add(72, (short)ml.Vertices.Count); Add(73, (short)2);
                    Point(10, ml.Vertices.Count > 0 ? ml.Vertices[0].Position : new XYZ()); Point(210, 0, 0, 1);
                    foreach (var v in ml.Vertices)
                    {
                        Point(11, v.Position); Point(12, v.Direction); Point(13, v.Miter);
                        for (int i = 0; i < 2; i++) { Add(74, (short)2); Add(41, 0.0); Add(41, 0.0); Add(75, (short)0); }
                    }
                    break;
                case Mesh m:
                    Common("MESH", m, owner, paper);
                    Add(100, "AcDbSubDMesh"); Add(71, (short)2); Add(72, (short)0); Add(91, 0);
                    Add(92, m.Vertices.Count);
                    foreach (var v in m.Vertices) Point(10, v);
                    Add(93, m.Faces.Sum(f => f.Length + 1));
                    foreach (var f in m.Faces) { Add(90, f.Length); foreach (var idx in f) Add(90, idx); }
                    Add(94, 0); Add(95, 0); Add(90, 0);
                    break;
            }
        }

        private void WriteHatch(Hatch h, string owner, bool paper)
        {
            Common("HATCH", h, owner, paper);
            bool solid = string.Equals(h.Pattern?.Name, "SOLID", StringComparison.OrdinalIgnoreCase);
            Add(100, "AcDbHatch"); Point(10, 0, 0, 0); Point(210, 0, 0, 1);
            Add(2, h.Pattern?.Name ?? "SOLID"); Add(70, (short)(solid ? 1 : 0)); Add(71, (short)0);
            Add(91, h.Paths.Count);
            foreach (var path in h.Paths)
            {
                if (path.Edges.Count == 1 && path.Edges[0] is Hatch.BoundaryPath.Polyline poly)
                {
                    bool bulges = poly.Vertices.Any(v => v.Z != 0);
                    Add(92, path.Flags | 2); Add(72, (short)(bulges ? 1 : 0)); Add(73, (short)(poly.IsClosed ? 1 : 0));
                    Add(93, poly.Vertices.Count);
                    foreach (var v in poly.Vertices) { Add(10, v.X); Add(20, v.Y); if (bulges) Add(42, v.Z); }
                }
                else
                {
                    var edges = path.Edges.Where(e => e is Hatch.BoundaryPath.Line || e is Hatch.BoundaryPath.Arc).ToList();
                    Add(92, path.Flags & ~2); Add(93, edges.Count);
                    foreach (var edge in edges)
                    {
                        if (edge is Hatch.BoundaryPath.Line l)
                        {
                            Add(72, (short)1); Add(10, l.Start.X); Add(20, l.Start.Y); Add(11, l.End.X); Add(21, l.End.Y);
                        }
                        else if (edge is Hatch.BoundaryPath.Arc a)
                        {
                            Add(72, (short)2); Add(10, a.Center.X); Add(20, a.Center.Y); Add(40, a.Radius);
                            Add(50, a.StartAngle); Add(51, a.EndAngle); Add(73, (short)1);
                        }
                    }
                }
                Add(97, 0);
            }
            Add(75, (short)1); Add(76, (short)1);
            if (!solid) { Add(52, 0.0); Add(41, 1.0); Add(77, (short)0); Add(78, (short)0); }
            Add(98, 0);
        }
    }
}
