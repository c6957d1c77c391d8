// Stand-in for Autodesk AEC (AecBaseMgd.dll / AecPropDataMgd.dll): Autodesk.Aec.PropertyData.DatabaseServices —
// property set definitions (kept in the named objects dictionary under "AEC_PROPERTY_SET_DEFS") and the property set
// instances attached to objects, with the static PropertyDataServices that CorridorPropertyDataService finds by
// reflection: GetPropertySets(DBObject), AddPropertySet(DBObject, ObjectId definitionId),
// RemovePropertySet(DBObject, ObjectId instanceOrDefinitionId).
// Values are stored by property name; a property removed from the definition is gone from every instance.
// Stand-in-only: PropertyDefinitionCollection.Add(PropertyDefinition), new PropertyDefinition(string name).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Aec.DatabaseServices
{
    // The plug-in only has "using Autodesk.Aec.DatabaseServices;"; this (non-public) type makes the namespace exist.
    internal static class AecNamespaceMarker { }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    public class PropertyDefinition : IStandInCopyable
    {
        internal int _id;
        public PropertyDefinition() { }
        public PropertyDefinition(string name) { Name = name; }
        public string Name { get; set; }
        /// <summary>The value an instance shows before one is set.</summary>
        public object DefaultData { get; set; }
        public int Id => _id;
    }

    public class PropertyDefinitionCollection : IEnumerable, IStandInCopyable
    {
        internal List<PropertyDefinition> _items = new List<PropertyDefinition>();
        internal PropertySetDefinition _owner;

        internal PropertyDefinitionCollection() { }

        public int Count => _items.Count;
        public PropertyDefinition this[int index] => _items[index];

        public int Add(PropertyDefinition value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            _owner?.Touch();
            value._id = _items.Count == 0 ? 1 : _items.Max(p => p._id) + 1;
            _items.Add(value);
            return _items.Count - 1;
        }

        public void RemoveAt(int index) { _owner?.Touch(); _items.RemoveAt(index); }
        public void Remove(PropertyDefinition value) { _owner?.Touch(); _items.Remove(value); }
        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    public class PropertySetDefinition : DBObject
    {
        internal string _name;
        internal PropertyDefinitionCollection _definitions;

        public PropertySetDefinition()
        {
            _definitions = new PropertyDefinitionCollection { _owner = this };
        }

        public string Name { get => _name; set { Touch(); _name = value; } }

        public PropertyDefinitionCollection Definitions
        {
            get { _definitions._owner = this; return _definitions; }
        }

        internal PropertyDefinition Find(string name) =>
            _definitions._items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A property set instance: values for the properties of one definition, attached to (owned by) an object.</summary>
    public class PropertySet : DBObject
    {
        internal ObjectId _definitionId;
        internal Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal PropertySet() { }

        public ObjectId PropertySetDefinition => _definitionId;

        internal PropertySetDefinition Definition =>
            _definitionId.GetObjectInternal() as Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition;

        /// <summary>The id of the named property; throws ArgumentException when the definition has no such property.</summary>
        public int PropertyNameToId(string name)
        {
            var p = Definition?.Find(name);
            if (p == null) throw new ArgumentException("eKeyNotFound: property '" + name + "'");
            return p._id;
        }

        public object GetAt(int id)
        {
            var p = ById(id);
            return _values.TryGetValue(p.Name, out var v) ? v : p.DefaultData;
        }

        public void SetAt(int id, object value)
        {
            var p = ById(id);
            Touch();
            _values[p.Name] = value;
        }

        private PropertyDefinition ById(int id) =>
            Definition?._definitions._items.FirstOrDefault(p => p._id == id)
            ?? throw new ArgumentException("eKeyNotFound: property id " + id);

        internal override IEnumerable<ObjectId> ReferencedIds() => base.ReferencedIds().Concat(new[] { _definitionId });

        internal override void RemapIds(Func<ObjectId, ObjectId> map)
        {
            base.RemapIds(map);
            _definitionId = map(_definitionId);
        }
    }

    public static class PropertyDataServices
    {
        /// <summary>The ids of the property sets attached to obj.</summary>
        public static ObjectIdCollection GetPropertySets(DBObject dbObj)
        {
            var ids = new ObjectIdCollection();
            if (dbObj == null) return ids;
            foreach (var id in dbObj._propertySets)
                if (!id.IsErased) ids.Add(id);
            return ids;
        }

        /// <summary>Attaches a new (empty) property set of the definition; obj and definition must be in one database.</summary>
        public static void AddPropertySet(DBObject dbObj, ObjectId propertySetDefinitionId)
        {
            if (dbObj == null) throw new ArgumentNullException(nameof(dbObj));
            if (dbObj.Database == null) throw new InvalidOperationException("eNoDatabase");
            if (propertySetDefinitionId.Database != dbObj.Database) throw new InvalidOperationException("eWrongDatabase");
            if (!(propertySetDefinitionId.GetObjectInternal() is PropertySetDefinition def) || def.IsErased)
                throw new ArgumentException("eInvalidInput: not a property set definition");
            if (Find(dbObj, propertySetDefinitionId) != null) throw new InvalidOperationException("eAlreadyInDb: property set already attached");
            Attach(dbObj, propertySetDefinitionId);
        }

        /// <summary>Removes (erases) the property set given by its instance id or by its definition id.</summary>
        public static void RemovePropertySet(DBObject dbObj, ObjectId id)
        {
            if (dbObj == null) throw new ArgumentNullException(nameof(dbObj));
            var ps = Find(dbObj, id) ?? throw new ArgumentException("eKeyNotFound: no such property set on the object");
            dbObj.Touch();
            dbObj._propertySets.Remove(ps.ObjectId);
            ps.Erase();
        }

        private static PropertySet Find(DBObject obj, ObjectId id)
        {
            foreach (var psId in obj._propertySets)
            {
                if (psId.GetObjectInternal() is PropertySet ps && !ps.IsErased && (psId == id || ps._definitionId == id)) return ps;
            }
            return null;
        }

        internal static PropertySet Attach(DBObject obj, ObjectId definitionId)
        {
            var ps = new PropertySet { _definitionId = definitionId };
            obj.Touch();
            obj.Database.AddObject(ps, obj.ObjectId, 0, true);
            obj._propertySets.Add(ps.ObjectId);
            return ps;
        }

        /// <summary>The id of a definition named like def in db (cloned into db's AEC_PROPERTY_SET_DEFS when missing).</summary>
        internal static ObjectId DefinitionIn(Database db, PropertySetDefinition def)
        {
            if (def.Database == db) return def.ObjectId;
            var dict = db.PropertySetDefinitionDictionary(false);
            if (dict != null)
            {
                foreach (DBDictionaryEntry e in dict)
                    if (e.Value.GetObjectInternal() is PropertySetDefinition d && string.Equals(d.Name, def.Name, StringComparison.OrdinalIgnoreCase))
                        return e.Value;
            }
            dict = db.PropertySetDefinitionDictionary(true);
            var map = new IdMapping();
            def.Database.WblockCloneObjects(new ObjectIdCollection(new[] { def.ObjectId }), dict.ObjectId, map, DuplicateRecordCloning.Ignore, false);
            return map[def.ObjectId].Value;
        }
    }
}
