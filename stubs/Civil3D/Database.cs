// Stand-in for Autodesk AutoCAD (AcDbMgd.dll): Autodesk.AutoCAD.DatabaseServices.Database — an in-memory drawing:
// objects by handle, block table (model space), layer table (layer "0"), named objects dictionary, layer filters,
// Purge, WblockCloneObjects / DeepCloneObjects, and the plain text drawing file of DrawingFile.cs (SaveAs / ReadDwgFile).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.LayerManager;
using Autodesk.Aec.PropertyData.DatabaseServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class Database : IDisposable
    {
        internal const long FirstFreeHandle = 0x20;
        internal Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        internal long _nextHandle = FirstFreeHandle;
        private ObjectId _clayer;
        private LayerFilterTree _layerFilters = new LayerFilterTree();

        /// <summary>
        /// Both arguments are ignored. This stub always builds layer 0, model space and paper
        /// space, while AutoCAD with buildDefaultDrawing false gives an empty database meant to be
        /// filled by ReadDwgFile.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BuildDefaults();
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId => new ObjectId(this, 1);
        public ObjectId LayerTableId => new ObjectId(this, 2);
        public ObjectId NamedObjectsDictionaryId => new ObjectId(this, 3);
        /// <summary>Model space (the stand-in has no layouts to switch to).</summary>
        public ObjectId CurrentSpaceId => new ObjectId(this, 0x11);
        /// <summary>The current layer.</summary>
        public ObjectId Clayer { get => _clayer; set => _clayer = value; }
        /// <summary>The file this database was read from or last saved to (null when never).</summary>
        public string Filename { get; private set; }

        /// <summary>The layer filter tree (layer groups). Get returns a copy; set it back to keep changes.</summary>
        public LayerFilterTree LayerFilters
        {
            get => (LayerFilterTree)StandInCopy.Copy(_layerFilters);
            set => _layerFilters = value == null ? new LayerFilterTree() : (LayerFilterTree)StandInCopy.Copy(value);
        }

        /// <summary>
        /// Does nothing in this stub; AutoCAD's Dispose releases the native database.
        /// </summary>
        public void Dispose() { }

        // ------------------------------------------------------------------ objects

        private void BuildDefaults()
        {
            _objects.Clear();
            _nextHandle = FirstFreeHandle;
            _layerFilters = new LayerFilterTree();
            var bt = new BlockTable();
            var lt = new LayerTable();
            var nod = new DBDictionary();
            AddObject(bt, ObjectId.Null, 1, false);
            AddObject(lt, ObjectId.Null, 2, false);
            AddObject(nod, ObjectId.Null, 3, false);
            var layer0 = new LayerTableRecord { _name = "0" };
            AddObject(layer0, lt.ObjectId, 0x10, false);
            lt._records.Add(layer0.ObjectId);
            var ms = new BlockTableRecord { _name = BlockTableRecord.ModelSpace };
            AddObject(ms, bt.ObjectId, 0x11, false);
            bt._records.Add(ms.ObjectId);
            var ps = new BlockTableRecord { _name = BlockTableRecord.PaperSpace };
            AddObject(ps, bt.ObjectId, 0x12, false);
            bt._records.Add(ps.ObjectId);
            _clayer = layer0.ObjectId;
        }

        internal DBObject Lookup(long handle) => _objects.TryGetValue(handle, out var o) ? o : null;

        /// <summary>Puts obj into this database under owner (handle 0 = next free one) and records it in the
        /// top transaction, so that an Abort removes it again.</summary>
        internal void AddObject(DBObject obj, ObjectId owner, long handle, bool runHook)
        {
            if (handle == 0 || _objects.ContainsKey(handle)) handle = _nextHandle;
            if (handle >= _nextHandle) _nextHandle = handle + 1;
            obj._db = this;
            obj._handle = handle;
            obj._ownerId = owner;
            obj._erased = false;
            _objects[handle] = obj;
            if (runHook) obj.OnAddedToDatabase();
            TransactionManager.RecordAdded(obj);
        }

        internal void Remove(DBObject obj)
        {
            if (obj._db != this) return;
            if (Lookup(obj._handle) == obj) _objects.Remove(obj._handle);
            obj._db = null;
            obj._handle = 0;
        }

        internal BlockTable BlockTable => (BlockTable)Lookup(1);
        internal LayerTable LayerTable => (LayerTable)Lookup(2);
        internal DBDictionary NamedObjects => (DBDictionary)Lookup(3);
        internal BlockTableRecord ModelSpace => (BlockTableRecord)Lookup(0x11);
        internal ObjectId FindLayer(string name) => LayerTable.Find(name);
        internal IEnumerable<DBObject> LiveObjects => _objects.Values.Where(o => !o.IsErased).ToList();

        /// <summary>The AEC_PROPERTY_SET_DEFS dictionary, made when create is true and it is missing.</summary>
        internal DBDictionary PropertySetDefinitionDictionary(bool create)
        {
            var nod = NamedObjects;
            if (nod.Contains("AEC_PROPERTY_SET_DEFS")) return nod.GetAt("AEC_PROPERTY_SET_DEFS").GetObjectInternal() as DBDictionary;
            if (!create) return null;
            var dict = new DBDictionary();
            nod.SetAt("AEC_PROPERTY_SET_DEFS", dict);
            return dict;
        }

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (Lookup(objHandle.Value) == null) throw new ArgumentException("eUnknownHandle: " + objHandle);
            return new ObjectId(this, objHandle.Value);
        }

        /// <summary>Leaves in ids only the objects nothing refers to (an entity's layer, a block reference's block, a
        /// property set's definition...); layer "0", the current layer and the layouts are never purgeable.</summary>
        public void Purge(ObjectIdCollection ids)
        {
            if (ids == null) return;
            var used = new HashSet<ObjectId>();
            foreach (var o in LiveObjects)
                foreach (var r in o.ReferencedIds()) used.Add(r);
            used.Add(_clayer);
            used.Add(FindLayer("0"));
            used.Add(CurrentSpaceId);
            used.Add(new ObjectId(this, 0x12));
            for (int i = ids.Count - 1; i >= 0; i--)
                if (used.Contains(ids[i])) ids.RemoveAt(i);
        }

        // ------------------------------------------------------------------ files

        /// <summary>Reads a drawing written in the stand-in's text format (see DrawingFile.cs); replaces the content.</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            // Reads the plain text format that SaveAs writes and ignores mode, allowCPConversion
            // and password, whereas AutoCAD reads DWG files.
            var lines = File.ReadAllLines(fileName);
            BuildDefaults();
            DrawingFile.Read(this, lines, fileName);
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>
        /// Empty in this stub; in AutoCAD, CloseInput releases the input drawing file.
        /// </summary>
        public void CloseInput(bool closeFile) { }

        /// <summary>
        /// version is ignored and the file written is plain text, whereas AutoCAD writes a DWG of
        /// the requested version.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(fileName, DrawingFile.Write(this));
            Filename = Path.GetFullPath(fileName);
        }

        // ------------------------------------------------------------------ cloning

        /// <summary>Copies the objects (with what they own) into owner (a block, dictionary or symbol table of another
        /// — or this — database); layers, blocks and property set definitions they refer to come along, matched by
        /// name when the target already has them. Records to existing by key follow cloning (Ignore keeps the target's).</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
            => Clone(identifiers, id, mapping, cloning, true);

        /// <summary>Copies the objects (with what they own) into owner in this same database.</summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferTranslation)
        {
            if (id.Database != this) throw new InvalidOperationException("eWrongDatabase: DeepCloneObjects works within one database");
            Clone(identifiers, id, mapping, DuplicateRecordCloning.Ignore, false);
        }

        private void Clone(ObjectIdCollection ids, ObjectId ownerId, IdMapping mapping, DuplicateRecordCloning drc, bool wblock)
        {
            if (ids == null) throw new ArgumentNullException(nameof(ids));
            mapping = mapping ?? new IdMapping();
            var target = ownerId.Database ?? throw new ArgumentException("eNullObjectId: owner");
            var owner = ownerId.GetObjectInternal() ?? throw new ArgumentException("eUnknownHandle: owner");
            var job = new CloneJob { Source = this, Target = target, Mapping = mapping };

            foreach (ObjectId srcId in ids)
            {
                if (srcId.Database != this) throw new InvalidOperationException("eWrongDatabase: " + srcId.Handle);
                var src = srcId.GetObjectInternal();
                if (src == null || src.IsErased || mapping.Pairs.ContainsKey(srcId)) continue;
                job.CloneAsPrimary(src, owner, drc, true);
            }

            if (wblock)
            {
                // Bring along what the clones refer to (layers, blocks, property set definitions), until none is left.
                bool more = true;
                while (more)
                {
                    more = false;
                    foreach (var src in job.Cloned.Keys.ToList())
                        foreach (var r in src.ReferencedIds())
                        {
                            if (r.IsNull || r.Database != this || mapping.Pairs.ContainsKey(r)) continue;
                            var refObj = r.GetObjectInternal();
                            if (refObj == null) continue;
                            DBObject refOwner = refObj is LayerTableRecord ? target.LayerTable
                                : refObj is BlockTableRecord ? target.BlockTable
                                : refObj is PropertySetDefinition ? (DBObject)target.PropertySetDefinitionDictionary(true)
                                : null;
                            if (refOwner == null || refOwner == refObj) continue;
                            job.CloneAsPrimary(refObj, refOwner, DuplicateRecordCloning.Ignore, false);
                            more = true;
                        }
                }
            }

            Func<ObjectId, ObjectId> map = x =>
                mapping.Pairs.TryGetValue(x, out var p) ? p.Value : (x.Database == target ? x : ObjectId.Null);
            foreach (var clone in job.Cloned.Values) clone.RemapIds(map);
        }

        private sealed class CloneJob
        {
            public Database Source, Target;
            public IdMapping Mapping;
            public readonly Dictionary<DBObject, DBObject> Cloned = new Dictionary<DBObject, DBObject>();

            public void CloneAsPrimary(DBObject src, DBObject owner, DuplicateRecordCloning drc, bool primary)
            {
                if (owner is BlockTableRecord btr)
                {
                    if (!(src is Entity)) throw new InvalidOperationException("eWrongObjectType: only entities go into a block");
                    var clone = Copy(src);
                    btr.Touch();
                    Target.AddObject(clone, btr.ObjectId, 0, false);
                    btr._entities.Add(clone.ObjectId);
                    Done(src, clone, primary);
                }
                else if (owner is DBDictionary dict)
                {
                    string key = (Source.Lookup(src._ownerId.Handle.Value) as DBDictionary)?.KeyOf(src.ObjectId)
                                 ?? (src as PropertySetDefinition)?.Name ?? src.Handle.ToString();
                    if (dict.Contains(key) && drc != DuplicateRecordCloning.Replace)
                    {
                        var existing = dict.GetAt(key);
                        if (existing == src.ObjectId) return;
                        Mapping.Pairs[src.ObjectId] = new IdPair(src.ObjectId, existing, false, primary, true);
                        return;
                    }
                    var clone = Copy(src);
                    dict.Touch();
                    int index = dict._entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                    {
                        var old = dict._entries[index].Value.GetObjectInternal();
                        dict._entries.RemoveAt(index);
                        old?.Erase();
                    }
                    Target.AddObject(clone, dict.ObjectId, 0, false);
                    dict._entries.Add(new KeyValuePair<string, ObjectId>(key, clone.ObjectId));
                    Done(src, clone, primary);
                }
                else if (owner is SymbolTable table)
                {
                    var name = (src as SymbolTableRecord)?.Name ?? throw new InvalidOperationException("eWrongObjectType");
                    var existing = table.Find(name);
                    if (!existing.IsNull)
                    {
                        if (existing != src.ObjectId)
                            Mapping.Pairs[src.ObjectId] = new IdPair(src.ObjectId, existing, false, primary, true);
                        return;
                    }
                    var clone = Copy(src);
                    table.Touch();
                    Target.AddObject(clone, table.ObjectId, 0, false);
                    table._records.Add(clone.ObjectId);
                    Done(src, clone, primary);
                }
                else throw new InvalidOperationException("eWrongObjectType: cannot clone into a " + owner.GetType().Name);
            }

            private void Done(DBObject src, DBObject clone, bool primary)
            {
                Cloned[src] = clone;
                Mapping.Pairs[src.ObjectId] = new IdPair(src.ObjectId, clone.ObjectId, true, primary, true);
                CloneOwned(src, clone);
            }

            private void CloneOwned(DBObject src, DBObject cloneOwner)
            {
                foreach (var childId in src.OwnedIds().ToList())
                {
                    var child = childId.GetObjectInternal();
                    if (child == null || child.IsErased || Mapping.Pairs.ContainsKey(childId)) continue;
                    var clone = Copy(child);
                    Target.AddObject(clone, cloneOwner.ObjectId, 0, false);
                    Cloned[child] = clone;
                    Mapping.Pairs[childId] = new IdPair(childId, clone.ObjectId, true, false, true);
                    CloneOwned(child, clone);
                }
            }

            private static DBObject Copy(DBObject src)
            {
                var clone = (DBObject)StandInCopy.Copy(src);
                clone._db = null;
                clone._handle = 0;
                clone._erased = false;
                return clone;
            }
        }
    }
}
