// Part of the ACadSharp stand-in (see Model.cs): reads ASCII and binary DXF into the drawing model.
// Sections, tables, blocks and entities are read; objects, classes, extended data and the kinds
// of entity that CadConverter never asks for are skipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO
{
    public class DxfReader : IDisposable
    {
        private readonly byte[] _data;
        private List<DxfPair> _pairs;
        private int _pos;
        private CadDocument _doc;
        private readonly List<Insert> _inserts = new List<Insert>();

        public DxfReader(string path) : this(File.ReadAllBytes(path)) { }

        internal DxfReader(byte[] data) { _data = data; }

        public void Dispose() { }

        public CadDocument Read()
        {
            _pairs = Tokenize(_data);
            _doc = new CadDocument();
            _pos = 0;
            bool sawSection = false;
            while (_pos < _pairs.Count)
            {
                var p = _pairs[_pos++];
                if (p.Code != 0) continue;
                if (p.Value == "EOF") break;
                if (p.Value != "SECTION" || _pos >= _pairs.Count) continue;
                sawSection = true;
                string name = _pairs[_pos++].Value;
                switch (name)
                {
                    case "HEADER": ReadHeader(); break;
                    case "TABLES": ReadTables(); break;
                    case "BLOCKS": ReadBlocks(); break;
                    case "ENTITIES": ReadEntitySection(); break;
                    // Sections other than HEADER, TABLES, BLOCKS and ENTITIES, such as CLASSES and
                    // OBJECTS, are skipped whole in this stub, while ACadSharp reads those
                    // sections into the document as well.
                    default: SkipToEndSec(); break;
                }
            }
            if (!sawSection) throw new InvalidDataException("The file holds no DXF section.");

            foreach (var insert in _inserts)
                insert.Block = _doc.BlockRecords[insert.BlockName ?? ""];
            // Layouts are made up here from the blocks whose names begin with the paper-space name
            // but are longer than it, numbered Layout2, Layout3 and so on in block order.
            // ACadSharp instead takes its layouts, with their own names, from the LAYOUT objects
            // in the OBJECTS section.
            int n = 1;
            foreach (var block in _doc.BlockRecords.ToList())
            {
                if (block.Name.StartsWith(CadDocument.PaperSpaceName, StringComparison.OrdinalIgnoreCase)
                    && !block.Name.Equals(CadDocument.PaperSpaceName, StringComparison.OrdinalIgnoreCase))
                    _doc.Layouts.Add(new Layout("Layout" + ++n) { AssociatedBlock = block });
            }
            return _doc;
        }

        // ---------- tokens ----------

        private static List<DxfPair> Tokenize(byte[] data)
        {
            var raw = new List<DxfPair>();
            if (data.Length >= 22 && DxfCodes.Latin1.GetString(data, 0, 22) == DxfCodes.BinarySentinel)
                ReadBinary(data, raw);
            else
                ReadAscii(data, raw);

            // Strings were read as Latin-1, byte for byte; they are decoded once the header has
            // named the version and code page.
            string ver = null, codePage = null;
            for (int i = 0; i + 1 < raw.Count && i < 4000; i++)
            {
                if (raw[i].Code != 9) continue;
                if (raw[i].Value == "$ACADVER") ver = raw[i + 1].Value.Trim();
                else if (raw[i].Value == "$DWGCODEPAGE") codePage = raw[i + 1].Value.Trim();
            }
            var enc = DxfCodes.EncodingFor(ver, codePage);
            var pairs = new List<DxfPair>(raw.Count);
            foreach (var p in raw)
            {
                string v = p.Value;
                if (DxfCodes.TypeOf(p.Code) == DxfValueType.String && v.Any(c => c > 127))
                    v = enc.GetString(DxfCodes.Latin1.GetBytes(v));
                pairs.Add(new DxfPair(p.Code, DxfCodes.TypeOf(p.Code) == DxfValueType.String ? DxfCodes.Unescape(v) : v));
            }
            return pairs;
        }

        private static void ReadAscii(byte[] data, List<DxfPair> pairs)
        {
            var text = DxfCodes.Latin1.GetString(data);
            int start = text.StartsWith("\u00ef\u00bb\u00bf") ? 3 : 0;
            var lines = text.Substring(start).Split('\n');
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                string codeText = lines[i].Trim();
                if (codeText.Length == 0 && i + 2 >= lines.Length) break;
                if (!int.TryParse(codeText, out int code))
                    throw new InvalidDataException($"Not a DXF file: line {i + 1} holds no group code.");
                pairs.Add(new DxfPair(code, lines[i + 1].TrimEnd('\r')));
            }
            if (pairs.Count == 0) throw new InvalidDataException("Not a DXF file: it is empty.");
        }

        private static void ReadBinary(byte[] data, List<DxfPair> pairs)
        {
            int pos = 22;
            // R13 and later write two-byte group codes; R12 writes one byte, with 255 as escape.
            bool wideCodes = data.Length > 24 && data[22] == 0 && data[23] == 0;
            while (pos < data.Length)
            {
                int code;
                if (wideCodes) { code = BitConverter.ToInt16(data, pos); pos += 2; }
                else
                {
                    code = data[pos++];
                    if (code == 255) { code = BitConverter.ToInt16(data, pos); pos += 2; }
                }
                string value;
                switch (DxfCodes.TypeOf(code))
                {
                    case DxfValueType.Double: value = DxfCodes.Format(BitConverter.ToDouble(data, pos)); pos += 8; break;
                    case DxfValueType.Int16: value = BitConverter.ToInt16(data, pos).ToString(); pos += 2; break;
                    case DxfValueType.Int32: value = BitConverter.ToInt32(data, pos).ToString(); pos += 4; break;
                    case DxfValueType.Int64: value = BitConverter.ToInt64(data, pos).ToString(); pos += 8; break;
                    case DxfValueType.Bool: value = data[pos].ToString(); pos += 1; break;
                    case DxfValueType.Binary:
                        int len = data[pos++];
                        value = Convert.ToHexString(data, pos, len); pos += len; break;
                    default:
                        int end = Array.IndexOf(data, (byte)0, pos);
                        if (end < 0) throw new InvalidDataException("Binary DXF ends inside a string.");
                        value = DxfCodes.Latin1.GetString(data, pos, end - pos); pos = end + 1; break;
                }
                pairs.Add(new DxfPair(code, value));
                if (code == 0 && value == "EOF") break;
            }
        }

        /// <summary>The pairs of one record, from after its 0 code up to the next 0 code.</summary>
        private List<DxfPair> NextRecord()
        {
            var rec = new List<DxfPair>();
            while (_pos < _pairs.Count && _pairs[_pos].Code != 0) rec.Add(_pairs[_pos++]);
            return rec;
        }

        private void SkipToEndSec()
        {
            while (_pos < _pairs.Count && !(_pairs[_pos].Code == 0 && _pairs[_pos].Value == "ENDSEC")) _pos++;
            _pos++;
        }

        // ---------- header and tables ----------

        private void ReadHeader()
        {
            // Only $ACADVER and $DIMSTYLE are taken from the header in this stub, and every other
            // variable is passed over. ACadSharp fills its header from all the variables it knows.
            while (_pos < _pairs.Count && _pairs[_pos].Code != 0)
            {
                var p = _pairs[_pos++];
                if (p.Code != 9 || _pos >= _pairs.Count) continue;
                if (p.Value == "$ACADVER")
                    _doc.Header.Version = Enum.TryParse(_pairs[_pos].Value.Trim(), out ACadVersion v) ? v : ACadVersion.AC1032;
                else if (p.Value == "$DIMSTYLE")
                    _doc.Header.CurrentDimensionStyleName = _pairs[_pos].Value;
            }
            SkipToEndSec();
        }

        private void ReadTables()
        {
            var vportsRead = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (_pos < _pairs.Count)
            {
                var p = _pairs[_pos++];
                if (p.Code != 0) continue;
                if (p.Value == "ENDSEC") return;
                if (p.Value == "TABLE" || p.Value == "ENDTAB") { NextRecord(); continue; }
                var rec = new Rec(NextRecord());
                string name = rec.S(2);
                if (string.IsNullOrEmpty(name)) continue;
                // Only LAYER, STYLE, DIMSTYLE and VPORT entries are kept in this stub. Entries of
                // other tables, such as LTYPE, UCS, VIEW and APPID, are read past and dropped,
                // while ACadSharp fills those tables too. Of the kept entries, only the few codes
                // read below are used.
                switch (p.Value)
                {
                    case "LAYER":
                        var layer = _doc.GetOrAddLayer(name);
                        int color = rec.I(62, 7);
                        layer.IsOn = color >= 0;
                        layer.Color = new Color((short)Math.Abs(color));
                        layer.LineWeight = (LineweightType)rec.I(370, -3);
                        break;
                    case "STYLE":
                        var style = _doc.TextStyles[name];
                        if (style == null) _doc.TextStyles.Add(style = new TextStyle(name));
                        style.Filename = rec.S(3) ?? style.Filename;
                        break;
                    case "DIMSTYLE":
                        var dim = _doc.DimensionStyles[name];
                        if (dim == null) _doc.DimensionStyles.Add(dim = new DimensionStyle(name));
                        dim.ScaleFactor = rec.D(40, 1);
                        dim.TextHeight = rec.D(140, 2.5);
                        dim.DimensionLineColor = new Color((short)rec.I(176, 0));
                        dim.ExtensionLineColor = new Color((short)rec.I(177, 0));
                        dim.TextColor = new Color((short)rec.I(178, 0));
                        break;
                    case "VPORT":
                        // Tiled views repeat *Active; the first record is the current view.
                        if (!vportsRead.Add(name)) break;
                        var vport = _doc.VPorts[name];
                        if (vport == null) _doc.VPorts.Add(vport = new VPort(name));
                        vport.Center = new XY(rec.D(12), rec.D(22));
                        vport.ViewHeight = rec.D(40, 100);
                        break;
                }
            }
        }

        // ---------- blocks and entities ----------

        private void ReadBlocks()
        {
            while (_pos < _pairs.Count)
            {
                var p = _pairs[_pos++];
                if (p.Code != 0) continue;
                if (p.Value == "ENDSEC") return;
                if (p.Value != "BLOCK") { NextRecord(); continue; }
                var rec = new Rec(NextRecord());
                string name = rec.S(2) ?? "";
                var block = _doc.BlockRecords[name];
                if (block == null) _doc.BlockRecords.Add(block = new BlockRecord(name));
                block.BlockEntity.BasePoint = rec.P(10);
                foreach (var (entity, _) in ReadEntities("ENDBLK"))
                    block.Entities.Add(entity);
                NextRecord();
            }
        }

        private void ReadEntitySection()
        {
            var paper = _doc.BlockRecords[CadDocument.PaperSpaceName];
            foreach (var (entity, inPaper) in ReadEntities("ENDSEC"))
                (inPaper ? paper : _doc.BlockRecords[CadDocument.ModelSpaceName]).Entities.Add(entity);
        }

        /// <summary>Reads entities until the 0 record named <paramref name="end"/>, which is consumed.</summary>
        private IEnumerable<(Entity, bool)> ReadEntities(string end)
        {
            var result = new List<(Entity, bool)>();
            while (_pos < _pairs.Count)
            {
                var p = _pairs[_pos++];
                if (p.Code != 0) continue;
                if (p.Value == end || p.Value == "ENDSEC" || p.Value == "EOF") break;
                var rec = new Rec(NextRecord());
                var entity = CreateEntity(p.Value, rec);
                if (entity == null) continue;
                entity.Layer = _doc.GetOrAddLayer(rec.S(8));
                entity.Color = new Color((short)rec.I(62, 256));
                entity.LineWeight = (LineweightType)rec.I(370, -1);
                entity.IsInvisible |= rec.I(60, 0) == 1;
                result.Add((entity, rec.I(67, 0) == 1));
            }
            return result;
        }

        private Entity CreateEntity(string type, Rec rec)
        {
            switch (type)
            {
                case "LINE":
                    return new Line(rec.P(10), rec.P(11));
                case "POINT":
                    return new Entities.Point { Location = rec.P(10) };
                case "CIRCLE":
                    return new Circle { Center = rec.P(10), Radius = rec.D(40) };
                case "ARC":
                    return new Arc { Center = rec.P(10), Radius = rec.D(40), StartAngle = rec.D(50) * Math.PI / 180, EndAngle = rec.D(51) * Math.PI / 180 };
                case "ELLIPSE":
                    return new Ellipse { Center = rec.P(10), EndPoint = rec.P(11), RadiusRatio = rec.D(40, 1), StartParameter = rec.D(41), EndParameter = rec.D(42, 2 * Math.PI) };
                case "LWPOLYLINE":
                    var lw = new LwPolyline { IsClosed = (rec.I(70, 0) & 1) != 0, ConstantWidth = rec.D(43) };
                    foreach (var p in rec.Pairs)
                    {
                        if (p.Code == 10) lw.Vertices.Add(new LwPolyline.Vertex(new XY(p.AsDouble, 0)));
                        else if (p.Code == 20 && lw.Vertices.Count > 0)
                            lw.Vertices[^1].Location = new XY(lw.Vertices[^1].Location.X, p.AsDouble);
                    }
                    return lw;
                case "POLYLINE":
                    return ReadPolyline(rec.I(70, 0));
                case "SPLINE":
                    var spline = new Spline { Degree = rec.I(71, 3), IsClosed = (rec.I(70, 0) & 1) != 0 };
                    foreach (var p in rec.Pairs)
                    {
                        if (p.Code == 40) spline.Knots.Add(p.AsDouble);
                        else if (p.Code == 41) spline.Weights.Add(p.AsDouble);
                    }
                    spline.ControlPoints.AddRange(rec.Points(10));
                    spline.FitPoints.AddRange(rec.Points(11));
                    return spline;
                case "TEXT":
                    return FillText(new TextEntity(), rec);
                case "ATTDEF":
                    var def = FillText(new AttributeDefinition { Tag = rec.S(2) ?? "", Prompt = rec.S(3) ?? "" }, rec);
                    def.IsInvisible = (rec.I(70, 0) & 1) != 0;
                    return def;
                case "MTEXT":
                    string value = string.Concat(rec.Pairs.TakeWhile(p => p.Code != 101).Where(p => p.Code == 3).Select(p => p.Value)) + (rec.S(1) ?? "");
                    return new MText { Value = value, InsertPoint = rec.P(10), Height = rec.D(40, 2.5), RectangleWidth = rec.D(41) };
                case "INSERT":
                    var insert = new Insert
                    {
                        BlockName = rec.S(2), InsertPoint = rec.P(10), XScale = rec.D(41, 1), YScale = rec.D(42, 1),
                        ZScale = rec.D(43, 1), Rotation = rec.D(50)
                    };
                    _inserts.Add(insert);
                    if (rec.I(66, 0) == 1) ReadAttributes(insert);
                    return insert;
                case "HATCH":
                    return ReadHatch(rec);
                case "SOLID":
                case "TRACE":
                case "3DFACE":
                    var solid = type == "3DFACE" ? new Face3D() : new Solid();
                    solid.FirstCorner = rec.P(10); solid.SecondCorner = rec.P(11);
                    solid.ThirdCorner = rec.P(12); solid.FourthCorner = rec.Has(13) ? rec.P(13) : rec.P(12);
                    return solid;
                case "DIMENSION":
                    int dimType = rec.I(70, 0) & 7;
                    Dimension dimension = dimType == 0 ? new DimensionLinear { Rotation = rec.D(50) * Math.PI / 180 }
                        : dimType == 1 ? new DimensionAligned() : new Dimension { DimensionType = dimType, StoredMeasurement = rec.D(42) };
                    if (dimension is DimensionAligned aligned)
                    {
                        aligned.FirstPoint = rec.P(13);
                        aligned.SecondPoint = rec.P(14);
                    }
                    dimension.DefinitionPoint = rec.P(10);
                    dimension.TextMiddlePoint = rec.P(11);
                    dimension.BlockName = rec.S(2);
                    dimension.Style = _doc.DimensionStyles[rec.S(3) ?? ""] ?? _doc.DimensionStyles["Standard"];
                    return dimension;
                case "LEADER":
                    var leader = new Leader();
                    leader.Vertices.AddRange(rec.Points(10));
                    return leader;
                case "MLINE":
                    var mline = new MLine { ScaleFactor = rec.D(40, 1) };
                    var pos = rec.Points(11); var dir = rec.Points(12); var miter = rec.Points(13);
                    for (int i = 0; i < pos.Count; i++)
                        mline.Vertices.Add(new MLine.Vertex { Position = pos[i], Direction = i < dir.Count ? dir[i] : new XYZ(1, 0, 0), Miter = i < miter.Count ? miter[i] : new XYZ(0, 1, 0) });
                    return mline;
                case "MESH":
                    return ReadMesh(rec);
                default:
                    return null;
            }
        }

        private T FillText<T>(T text, Rec rec) where T : TextEntity
        {
            text.Value = rec.S(1) ?? "";
            text.InsertPoint = rec.P(10);
            text.Height = rec.D(40, 2.5);
            text.Rotation = rec.D(50);
            text.Style = _doc.TextStyles[rec.S(7) ?? ""] ?? _doc.TextStyles["Standard"];
            return text;
        }

        private Entity ReadPolyline(int flags)
        {
            var records = new List<Rec>();
            while (_pos < _pairs.Count && _pairs[_pos].Code == 0 && _pairs[_pos].Value == "VERTEX")
            {
                _pos++;
                records.Add(new Rec(NextRecord()));
            }
            if (_pos < _pairs.Count && _pairs[_pos].Value == "SEQEND") { _pos++; NextRecord(); }

            if ((flags & 64) != 0)
            {
                var mesh = new PolyfaceMesh();
                foreach (var v in records)
                {
                    int vf = v.I(70, 0);
                    if ((vf & 64) != 0) mesh.Vertices.Add(new Vertex { Location = v.P(10) });
                    else if ((vf & 128) != 0)
                        mesh.Faces.Add(new VertexFaceRecord { Index1 = (short)v.I(71, 0), Index2 = (short)v.I(72, 0), Index3 = (short)v.I(73, 0), Index4 = (short)v.I(74, 0) });
                }
                return mesh;
            }
            var poly = new Polyline { IsClosed = (flags & 1) != 0, Is3D = (flags & 8) != 0 };
            foreach (var v in records) poly.Vertices.Add(new Vertex { Location = v.P(10) });
            return poly;
        }

        private void ReadAttributes(Insert insert)
        {
            while (_pos < _pairs.Count && _pairs[_pos].Code == 0 && _pairs[_pos].Value == "ATTRIB")
            {
                _pos++;
                var rec = new Rec(NextRecord());
                var att = FillText(new AttributeEntity { Tag = rec.S(2) ?? "" }, rec);
                att.Layer = _doc.GetOrAddLayer(rec.S(8));
                att.Color = new Color((short)rec.I(62, 256));
                att.LineWeight = (LineweightType)rec.I(370, -1);
                att.IsInvisible = (rec.I(70, 0) & 1) != 0 || rec.I(60, 0) == 1;
                insert.Attributes.Add(att);
            }
            if (_pos < _pairs.Count && _pairs[_pos].Value == "SEQEND") { _pos++; NextRecord(); }
        }

        private static Hatch ReadHatch(Rec rec)
        {
            var hatch = new Hatch { Pattern = new Hatch.HatchPattern(rec.S(2) ?? "SOLID") };
            var p = rec.Pairs;
            int i = p.FindIndex(x => x.Code == 91);
            if (i < 0) return hatch;
            int paths = p[i++].AsInt;
            double Next(int code) => i < p.Count && p[i].Code == code ? p[i++].AsDouble : 0;
            for (int n = 0; n < paths && i < p.Count && p[i].Code == 92; n++)
            {
                var path = new Hatch.BoundaryPath { Flags = p[i++].AsInt };
                if ((path.Flags & 2) != 0)
                {
                    bool hasBulge = Next(72) != 0;
                    var poly = new Hatch.BoundaryPath.Polyline { IsClosed = Next(73) != 0 };
                    int count = (int)Next(93);
                    for (int v = 0; v < count; v++)
                    {
                        double x = Next(10), y = Next(20), bulge = hasBulge ? Next(42) : 0;
                        poly.Vertices.Add(new XYZ(x, y, bulge));
                    }
                    path.Edges.Add(poly);
                }
                else
                {
                    int edges = (int)Next(93);
                    for (int e = 0; e < edges && i < p.Count && p[i].Code == 72; e++)
                    {
                        int kind = p[i++].AsInt;
                        if (kind == 1)
                            path.Edges.Add(new Hatch.BoundaryPath.Line { Start = new XY(Next(10), Next(20)), End = new XY(Next(11), Next(21)) });
                        else if (kind == 2)
                        {
                            var arc = new Hatch.BoundaryPath.Arc { Center = new XY(Next(10), Next(20)), Radius = Next(40), StartAngle = Next(50), EndAngle = Next(51) };
                            // A clockwise edge (73 = 0) keeps its angles measured the other way round.
                            bool ccw = i >= p.Count || p[i].Code != 73 || p[i++].AsInt != 0;
                            if (!ccw) (arc.StartAngle, arc.EndAngle) = (360 - arc.EndAngle, 360 - arc.StartAngle);
                            path.Edges.Add(arc);
                        }
                        else
                        {
                            // Ellipse and spline edges are skipped up to the next edge or the
                            // path's source-object count.
                            while (i < p.Count && p[i].Code != 72 && p[i].Code != 92 && p[i].Code != 75 && !(p[i].Code == 97 && kind == 3)) i++;
                        }
                    }
                }
                if (i < p.Count && p[i].Code == 97)
                {
                    int sources = p[i++].AsInt;
                    for (int s = 0; s < sources && i < p.Count && p[i].Code == 330; s++) i++;
                }
                hatch.Paths.Add(path);
            }
            return hatch;
        }

        private static Mesh ReadMesh(Rec rec)
        {
            var mesh = new Mesh();
            var p = rec.Pairs;
            int i = p.FindIndex(x => x.Code == 92);
            if (i < 0) return mesh;
            int count = p[i++].AsInt;
            for (int v = 0; v < count && i + 2 < p.Count && p[i].Code == 10; v++, i += 3)
                mesh.Vertices.Add(new XYZ(p[i].AsDouble, p[i + 1].AsDouble, p[i + 2].AsDouble));
            if (i < p.Count && p[i].Code == 93)
            {
                int size = p[i++].AsInt, end = Math.Min(p.Count, i + size);
                while (i < end && p[i].Code == 90)
                {
                    int n = p[i++].AsInt;
                    var face = new int[n];
                    for (int k = 0; k < n && i < end; k++) face[k] = p[i++].AsInt;
                    mesh.Faces.Add(face);
                }
            }
            return mesh;
        }

        /// <summary>One record's pairs; single values are taken from before any extended data.</summary>
        private sealed class Rec
        {
            public List<DxfPair> Pairs { get; }
            private readonly int _plainEnd;

            public Rec(List<DxfPair> pairs)
            {
                Pairs = pairs;
                // Lookups stop at the first 1001 or 101 pair, so extended data never reaches the
                // model in this stub, while ACadSharp keeps it on the object it belongs to.
                int end = pairs.FindIndex(p => p.Code == 1001 || p.Code == 101);
                _plainEnd = end < 0 ? pairs.Count : end;
            }

            private int Find(int code)
            {
                for (int i = 0; i < _plainEnd; i++) if (Pairs[i].Code == code) return i;
                return -1;
            }

            public bool Has(int code) => Find(code) >= 0;
            public string S(int code) { int i = Find(code); return i < 0 ? null : Pairs[i].Value; }
            public double D(int code, double def = 0) { int i = Find(code); return i < 0 ? def : Pairs[i].AsDouble; }
            public int I(int code, int def) { int i = Find(code); return i < 0 ? def : Pairs[i].AsInt; }
            public XYZ P(int code) => new XYZ(D(code), D(code + 10), D(code + 20));

            /// <summary>Every point whose X has this code, each with the Y and Z that follow it.</summary>
            public List<XYZ> Points(int code)
            {
                var list = new List<XYZ>();
                for (int i = 0; i < _plainEnd; i++)
                {
                    if (Pairs[i].Code != code) continue;
                    double y = i + 1 < _plainEnd && Pairs[i + 1].Code == code + 10 ? Pairs[i + 1].AsDouble : 0;
                    double z = i + 2 < _plainEnd && Pairs[i + 2].Code == code + 20 ? Pairs[i + 2].AsDouble : 0;
                    list.Add(new XYZ(Pairs[i].AsDouble, y, z));
                }
                return list;
            }
        }
    }
}
