// Stand-in for ACadSharp and CSMath, which no package registry here serves. It holds only the
// types and members that CadConverter calls: the drawing model (document, tables, blocks,
// entities), a DXF reader and writer (ASCII and binary) and a DWG stand-in (see Dwg.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace CSMath
{
    public struct XY
    {
        public double X { get; set; }
        public double Y { get; set; }
        public XY(double x, double y) { X = x; Y = y; }
    }

    public struct XYZ
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    }
}

namespace ACadSharp
{
    /// <summary>AutoCAD colour index: 0 ByBlock, 1-255 palette, 256 ByLayer.</summary>
    public struct Color
    {
        /// <summary>
        /// Only a palette index is kept in this stub, unlike ACadSharp's Color, which can also
        /// carry a true (RGB) colour.
        /// </summary>
        public short Index { get; }
        public Color(short index) { Index = index; }
        public static Color ByLayer => new Color(256);
        public static Color ByBlock => new Color(0);
    }

    /// <summary>Line weights in hundredths of a millimetre; negative values are the markers.</summary>
    public enum LineweightType : short
    {
        Default = -3, ByBlock = -2, ByLayer = -1,
        W0 = 0, W5 = 5, W9 = 9, W13 = 13, W15 = 15, W18 = 18, W20 = 20, W25 = 25, W30 = 30, W35 = 35,
        W40 = 40, W50 = 50, W53 = 53, W60 = 60, W70 = 70, W80 = 80, W90 = 90, W100 = 100, W106 = 106,
        W120 = 120, W140 = 140, W158 = 158, W200 = 200, W211 = 211
    }

    public enum ACadVersion
    {
        Unknown, AC1009, AC1012, AC1014, AC1015, AC1018, AC1021, AC1024, AC1027, AC1032
    }

    public interface INamedCadObject
    {
        string Name { get; }
    }

    /// <summary>Named entries, looked up by name without regard to case.</summary>
    public class Table<T> : IEnumerable<T> where T : class, INamedCadObject
    {
        private readonly List<T> _items = new List<T>();

        public T this[string name] => _items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Add(T item)
        {
            if (this[item.Name] != null) throw new ArgumentException($"Entry '{item.Name}' already exists.");
            _items.Add(item);
        }

        public bool Remove(string name) => _items.RemoveAll(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The entities of one block; an entity belongs to one collection at a time.</summary>
    public class EntityCollection : IEnumerable<Entity>
    {
        private readonly List<Entity> _items = new List<Entity>();
        private readonly object _owner;

        internal EntityCollection(object owner) { _owner = owner; }

        public int Count => _items.Count;

        public void Add(Entity entity)
        {
            if (entity.Owner != null)
                throw new ArgumentException("The entity already belongs to another collection.");
            entity.Owner = _owner;
            _items.Add(entity);
        }

        public bool Remove(Entity entity)
        {
            if (!_items.Remove(entity)) return false;
            entity.Owner = null;
            return true;
        }

        public bool Contains(Entity entity) => _items.Contains(entity);
        public IEnumerator<Entity> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CadHeader
    {
        public ACadVersion Version { get; set; } = ACadVersion.AC1032;
        public string CurrentDimensionStyleName { get; set; } = "Standard";
    }

    public class CadDocument
    {
        public const string ModelSpaceName = "*Model_Space";
        public const string PaperSpaceName = "*Paper_Space";

        public CadHeader Header { get; } = new CadHeader();
        public Table<BlockRecord> BlockRecords { get; } = new Table<BlockRecord>();
        public Table<Layer> Layers { get; } = new Table<Layer>();
        public Table<TextStyle> TextStyles { get; } = new Table<TextStyle>();
        public Table<DimensionStyle> DimensionStyles { get; } = new Table<DimensionStyle>();
        public Table<VPort> VPorts { get; } = new Table<VPort>();
        public Table<Layout> Layouts { get; } = new Table<Layout>();

        /// <summary>Model space: the same list as BlockRecords["*Model_Space"].Entities.</summary>
        public EntityCollection Entities => BlockRecords[ModelSpaceName].Entities;

        public CadDocument()
        {
            var model = new BlockRecord(ModelSpaceName);
            var paper = new BlockRecord(PaperSpaceName);
            BlockRecords.Add(model);
            BlockRecords.Add(paper);
            Layouts.Add(new Layout("Model") { AssociatedBlock = model });
            Layouts.Add(new Layout("Layout1") { AssociatedBlock = paper });
            Layers.Add(new Layer("0"));
            TextStyles.Add(new TextStyle("Standard"));
            DimensionStyles.Add(new DimensionStyle("Standard"));
            VPorts.Add(new VPort("*Active"));
        }

        /// <summary>The layer of that name, created when the document has none.</summary>
        internal Layer GetOrAddLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) name = "0";
            var layer = Layers[name];
            if (layer == null) Layers.Add(layer = new Layer(name));
            return layer;
        }
    }
}

namespace ACadSharp.Tables
{
    public abstract class TableEntry : INamedCadObject
    {
        public string Name { get; set; }
        protected TableEntry(string name) { Name = name; }
    }

    public class Layer : TableEntry
    {
        public Color Color { get; set; } = new Color(7);
        public LineweightType LineWeight { get; set; } = LineweightType.Default;
        public bool IsOn { get; set; } = true;
        public Layer(string name) : base(name) { }
    }

    public class TextStyle : TableEntry
    {
        /// <summary>The font file, written as group code 3.</summary>
        public string Filename { get; set; } = "arial.ttf";
        public TextStyle(string name) : base(name) { }
    }

    public class DimensionStyle : TableEntry
    {
        public Color DimensionLineColor { get; set; } = Color.ByBlock;
        public Color ExtensionLineColor { get; set; } = Color.ByBlock;
        public Color TextColor { get; set; } = Color.ByBlock;
        public double TextHeight { get; set; } = 2.5;
        public double ScaleFactor { get; set; } = 1.0;
        public DimensionStyle(string name) : base(name) { }
    }

    public class VPort : TableEntry
    {
        public CSMath.XY Center { get; set; }
        public double ViewHeight { get; set; } = 100;
        public VPort(string name) : base(name) { }
    }

    public class BlockRecord : TableEntry
    {
        public EntityCollection Entities { get; }
        public Blocks.Block BlockEntity { get; } = new Blocks.Block();
        public BlockRecord(string name) : base(name) { Entities = new EntityCollection(this); }
    }
}

namespace ACadSharp.Blocks
{
    /// <summary>The BLOCK record that opens a block definition: its base point.</summary>
    public class Block
    {
        public CSMath.XYZ BasePoint { get; set; }
    }
}

namespace ACadSharp.Objects
{
    public class Layout : INamedCadObject
    {
        public string Name { get; set; }
        public BlockRecord AssociatedBlock { get; set; }
        public Layout(string name) { Name = name; }
    }
}
