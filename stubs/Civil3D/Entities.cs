// Stand-in for Autodesk AutoCAD (AcDbMgd.dll): Autodesk.AutoCAD.DatabaseServices symbol tables, dictionaries and
// the entities the plug-in makes (Polyline, Solid3d, BlockReference), all held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
        public override string ToString() => $"({MinPoint},{MaxPoint})";
    }

    // ------------------------------------------------------------------ symbol tables

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal List<ObjectId> _records = new List<ObjectId>();

        internal IEnumerable<SymbolTableRecord> Records =>
            _records.Select(id => id.GetObjectInternal() as SymbolTableRecord).Where(r => r != null && !r.IsErased);

        public bool Has(string key) => !Find(key).IsNull;
        public bool Has(ObjectId id) => _records.Contains(id) && !id.IsErased;

        public ObjectId this[string key]
        {
            get
            {
                var id = Find(key);
                if (id.IsNull) throw new ArgumentException("eKeyNotFound: " + key);
                return id;
            }
        }

        /// <summary>Adds a new record to the table (the table must be in a database); returns its id.</summary>
        public ObjectId Add(SymbolTableRecord value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (_db == null) throw new InvalidOperationException("eNoDatabase");
            if (value._db != null) throw new InvalidOperationException("eAlreadyInDb");
            ValidateName(value.Name);
            if (Has(value.Name)) throw new ArgumentException("eDuplicateRecordName: " + value.Name);
            Touch();
            _db.AddObject(value, ObjectId, 0, true);
            _records.Add(value.ObjectId);
            return value.ObjectId;
        }

        internal ObjectId Find(string key)
        {
            if (key == null) return ObjectId.Null;
            foreach (var r in Records)
                if (string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase)) return r.ObjectId;
            return ObjectId.Null;
        }

        internal static void ValidateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("eInvalidInput: empty symbol name");
            var body = name.StartsWith("*") ? name.Substring(1) : name;
            if (body.IndexOfAny(new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', '=', '`', ',' }) >= 0)
                throw new ArgumentException("eInvalidInput: invalid symbol name '" + name + "'");
        }

        public IEnumerator GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();

        internal override IEnumerable<ObjectId> OwnedIds() => base.OwnedIds().Concat(_records);

        internal override void RemapIds(Func<ObjectId, ObjectId> map)
        {
            base.RemapIds(map);
            _records = _records.Select(map).Where(x => !x.IsNull).ToList();
        }
    }

    public sealed class BlockTable : SymbolTable { internal BlockTable() { } }
    public sealed class LayerTable : SymbolTable { internal LayerTable() { } }

    public abstract class SymbolTableRecord : DBObject
    {
        internal string _name;
        public string Name { get => _name; set { Touch(); _name = value; } }
        /// <summary>True for xref-dependent records (name "xref|name").</summary>
        public bool IsDependent => (_name ?? "").Contains("|");
        /// <summary>
        /// Always false in this stub, unlike AutoCAD, where a dependent record of a resolved xref
        /// reports true.
        /// </summary>
        public bool IsResolved => false;
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        internal Color _color = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public LayerTableRecord() { }
        public Color Color { get => _color; set { Touch(); _color = value ?? Color.FromColorIndex(ColorMethod.ByAci, 7); } }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        internal List<ObjectId> _entities = new List<ObjectId>();
        internal Point3d _origin = Point3d.Origin;

        public BlockTableRecord() { }

        public Point3d Origin { get => _origin; set { Touch(); _origin = value; } }
        public bool IsLayout => string.Equals(_name, ModelSpace, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(_name, PaperSpace, StringComparison.OrdinalIgnoreCase);

        /// <summary>Adds a new entity to this block (the block must be in a database); returns its id.</summary>
        public ObjectId AppendEntity(Entity entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (_db == null) throw new InvalidOperationException("eNoDatabase: add the block to the block table first");
            if (entity._db != null) throw new InvalidOperationException("eAlreadyInDb");
            Touch();
            _db.AddObject(entity, ObjectId, 0, true);
            _entities.Add(entity.ObjectId);
            return entity.ObjectId;
        }

        internal IEnumerable<Entity> Entities =>
            _entities.Select(id => id.GetObjectInternal() as Entity).Where(e => e != null && !e.IsErased);

        public IEnumerator GetEnumerator() => Entities.Select(e => e.ObjectId).ToList().GetEnumerator();

        internal override IEnumerable<ObjectId> OwnedIds() => base.OwnedIds().Concat(_entities);

        internal override void RemapIds(Func<ObjectId, ObjectId> map)
        {
            base.RemapIds(map);
            _entities = _entities.Select(map).Where(x => !x.IsNull).ToList();
        }
    }

    // ------------------------------------------------------------------ dictionaries

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        internal List<KeyValuePair<string, ObjectId>> _entries = new List<KeyValuePair<string, ObjectId>>();

        public DBDictionary() { }

        internal IEnumerable<KeyValuePair<string, ObjectId>> LiveEntries => _entries.Where(e => !e.Value.IsErased);

        public int Count => LiveEntries.Count();
        public bool Contains(string entryName) => LiveEntries.Any(e => Same(e.Key, entryName));
        public bool Contains(ObjectId id) => LiveEntries.Any(e => e.Value == id);

        public ObjectId GetAt(string entryName)
        {
            foreach (var e in LiveEntries) if (Same(e.Key, entryName)) return e.Value;
            throw new ArgumentException("eKeyNotFound: " + entryName);
        }

        /// <summary>Puts newValue under key (adding it to the database when new); an object already under key is erased.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (newValue == null) throw new ArgumentNullException(nameof(newValue));
            if (_db == null) throw new InvalidOperationException("eNoDatabase");
            Touch();
            int index = _entries.FindIndex(e => Same(e.Key, searchKey));
            if (index >= 0)
            {
                var old = _entries[index].Value.GetObjectInternal();
                _entries.RemoveAt(index);
                if (old != null && old != newValue && !old.IsErased) old.Erase();
            }
            if (newValue._db == null) _db.AddObject(newValue, ObjectId, 0, true);
            else { newValue.Touch(); newValue._ownerId = ObjectId; }
            _entries.Add(new KeyValuePair<string, ObjectId>(searchKey, newValue.ObjectId));
            return newValue.ObjectId;
        }

        public ObjectId Remove(string entryName)
        {
            int index = _entries.FindIndex(e => Same(e.Key, entryName) && !e.Value.IsErased);
            if (index < 0) throw new ArgumentException("eKeyNotFound: " + entryName);
            Touch();
            var id = _entries[index].Value;
            _entries.RemoveAt(index);
            return id;
        }

        internal string KeyOf(ObjectId id)
        {
            foreach (var e in _entries) if (e.Value == id) return e.Key;
            return null;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public IEnumerator GetEnumerator() =>
            LiveEntries.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();

        internal override IEnumerable<ObjectId> OwnedIds() => base.OwnedIds().Concat(_entries.Select(e => e.Value));

        internal override void RemapIds(Func<ObjectId, ObjectId> map)
        {
            base.RemapIds(map);
            _entries = _entries.Select(e => new KeyValuePair<string, ObjectId>(e.Key, map(e.Value))).Where(e => !e.Value.IsNull).ToList();
        }
    }

    // ------------------------------------------------------------------ entities

    public class Polyline : Entity
    {
        internal List<Point2d> _vertices = new List<Point2d>();
        internal bool _closed;
        internal double _constantWidth;

        public Polyline() { }
        /// <summary>
        /// The vertex count argument is ignored here. In AutoCAD it only reserves room, so in both
        /// cases the polyline starts with no vertices.
        /// </summary>
        public Polyline(int vertices) { }

        public bool Closed { get => _closed; set { Touch(); _closed = value; } }
        public double ConstantWidth { get => _constantWidth; set { Touch(); _constantWidth = value; } }
        public int NumberOfVertices => _vertices.Count;
        public Point2d GetPoint2dAt(int index) => _vertices[index];

        /// <summary>Inserts a vertex (bulge and widths are ignored by the stand-in).</summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            Touch();
            _vertices.Insert(index, pt);
        }
    }

    /// <summary>A 3D solid. The stand-in keeps only its volume (0 = empty) and a label.</summary>
    public class Solid3d : Entity
    {
        internal double _volume;
        internal string _name;

        public Solid3d() { }

        /// <summary>Stand-in-only: the solid's volume (0 when empty).</summary>
        public double Volume => _volume;
        public bool IsNull => _volume <= 0;
        /// <summary>Stand-in-only label: "&lt;corridor&gt;:&lt;code&gt;" for corridor solids, the surface name for surface solids.</summary>
        public string Name { get => _name; set { Touch(); _name = value; } }

        /// <summary>Stand-in-only: when set and returning true for (this, other), BooleanOperation throws
        /// InvalidOperationException("Boolean operation failed") — lets tests make a union fail.</summary>
        public static Func<Solid3d, Solid3d, bool> UnionFails { get; set; }

        public void CreateBox(double lengthAlongX, double lengthAlongY, double lengthAlongZ)
        {
            Touch();
            // Only the absolute product of the three lengths is kept as the volume. AutoCAD builds
            // real box geometry centred on the origin.
            _volume = Math.Abs(lengthAlongX * lengthAlongY * lengthAlongZ);
        }

        /// <summary>BoolUnite: this solid takes in the other's volume and the other is left empty. Throws
        /// InvalidOperationException when other is null, empty or this same solid (or when UnionFails says so).</summary>
        public void BooleanOperation(BooleanOperationType operation, Solid3d solid)
        {
            if (solid == null || solid.IsNull || ReferenceEquals(solid, this))
                throw new InvalidOperationException("eInvalidInput: Boolean operation needs another, non-empty solid");
            var fails = UnionFails;
            if (fails != null && fails(this, solid)) throw new InvalidOperationException("Boolean operation failed");
            Touch();
            solid.Touch();
            switch (operation)
            {
                case BooleanOperationType.BoolUnite: _volume += solid._volume; break;
                case BooleanOperationType.BoolSubtract: _volume = Math.Max(0, _volume - solid._volume); break;
                // Any other operation, such as intersect, keeps the smaller of the two volumes.
                // AutoCAD computes the volume the two solids actually share.
                default: _volume = Math.Min(_volume, solid._volume); break;
            }
            solid._volume = 0;
        }
    }

    public class BlockReference : Entity
    {
        internal Point3d _position;
        internal ObjectId _blockId;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            _position = position;
            _blockId = blockTableRecord;
        }

        public Point3d Position { get => _position; set { Touch(); _position = value; } }
        public ObjectId BlockTableRecord => _blockId;
        public string Name => (_blockId.GetObjectInternal() as BlockTableRecord)?.Name;

        internal override IEnumerable<ObjectId> ReferencedIds() => base.ReferencedIds().Concat(new[] { _blockId });

        internal override void RemapIds(Func<ObjectId, ObjectId> map)
        {
            base.RemapIds(map);
            _blockId = map(_blockId);
        }
    }
}
