// Stand-in for Autodesk AutoCAD (AcDbMgd.dll): Autodesk.AutoCAD.DatabaseServices basics — handles, object ids,
// id collections, clone mappings, the DBObject/Entity base classes and the transactions that undo on Abort.
// Every object lives in memory in one Database under a unique handle; references between objects are ObjectIds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, XrefMangleName = 3, MangleName = 4 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }
    public enum DwgVersion { Current = 0, AC1032 = 33 }
    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        /// <summary>Upper-case hexadecimal, as AutoCAD prints handles (Convert.ToInt64(s, 16) reads it back).</summary>
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
    }

    /// <summary>Identifies one object of one Database (equal ids = same database and same handle).</summary>
    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database _db;
        private readonly long _handle;

        internal ObjectId(Database db, long handle) { _db = db; _handle = handle; }

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => _db == null || _handle == 0;
        public Handle Handle => new Handle(_handle);
        public Database Database => _db;
        public bool IsErased { get { var o = GetObjectInternal(); return o == null || o.IsErased; } }

        internal DBObject GetObjectInternal() => IsNull ? null : _db.Lookup(_handle);

        public bool Equals(ObjectId other) => ReferenceEquals(_db, other._db) && _handle == other._handle;
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => _handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + _handle + ")";
    }

    public class ObjectIdCollection : IEnumerable, IStandInCopyable
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] values) { if (values != null) _ids.AddRange(values); }
        public int Count => _ids.Count;
        public ObjectId this[int index] { get => _ids[index]; set => _ids[index] = value; }
        public int Add(ObjectId value) { _ids.Add(value); return _ids.Count - 1; }
        public bool Contains(ObjectId value) => _ids.Contains(value);
        public int IndexOf(ObjectId value) => _ids.IndexOf(value);
        public void Remove(ObjectId value) => _ids.Remove(value);
        public void RemoveAt(int index) => _ids.RemoveAt(index);
        public void Clear() => _ids.Clear();
        public IEnumerator GetEnumerator() => _ids.GetEnumerator();
    }

    public struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned, bool isPrimary, bool isOwnerXlated)
        { Key = key; Value = value; IsCloned = isCloned; IsPrimary = isPrimary; IsOwnerXlated = isOwnerXlated; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
        public bool IsPrimary { get; }
        public bool IsOwnerXlated { get; }
    }

    /// <summary>Source id -> clone id pairs filled by WblockCloneObjects / DeepCloneObjects.</summary>
    public class IdMapping : IEnumerable, IDisposable
    {
        internal readonly Dictionary<ObjectId, IdPair> Pairs = new Dictionary<ObjectId, IdPair>();
        public IdMapping() { }
        public IdPair this[ObjectId key] => Pairs[key];
        public bool Contains(ObjectId key) => Pairs.ContainsKey(key);
        public IEnumerator GetEnumerator() => Pairs.Values.ToList().GetEnumerator();
        /// <summary>
        /// Nothing is released here; AutoCAD's IdMapping wraps a native mapping that Dispose frees.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Base of every database-resident object.</summary>
    public abstract class DBObject : IDisposable, IStandInCopyable
    {
        internal Database _db;
        internal long _handle;
        internal ObjectId _ownerId;
        internal bool _erased;
        /// <summary>Property set instances (AEC) attached to this object; they are owned by it.</summary>
        internal List<ObjectId> _propertySets = new List<ObjectId>();

        public ObjectId ObjectId => _db == null ? ObjectId.Null : new ObjectId(_db, _handle);
        public ObjectId OwnerId => _ownerId;
        public Database Database => _db;
        public bool IsErased => _erased;
        public Handle Handle => new Handle(_handle);

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            if (_erased == erasing) return;
            Touch();
            _erased = erasing;
            if (erasing)
            {
                // Owned property sets go with their owner.
                foreach (var ps in _propertySets.ToList())
                {
                    var o = ps.GetObjectInternal();
                    if (o != null && !o.IsErased) o.Erase(true);
                }
            }
        }

        /// <summary>
        /// Open modes are not tracked: UpgradeOpen only records an undo snapshot and DowngradeOpen
        /// does nothing. An object got ForRead can still be changed here, where AutoCAD throws
        /// eNotOpenForWrite.
        /// </summary>
        public void UpgradeOpen() => Touch();
        public void DowngradeOpen() { }
        /// <summary>
        /// This body is empty. In AutoCAD, disposing a DBObject closes it when it was opened
        /// outside a transaction, or deletes it when it was never added to a database.
        /// </summary>
        public void Dispose() { }

        /// <summary>Records, once per transaction, the state to go back to when the transaction aborts.</summary>
        internal void Touch() => _db?.TransactionManager.RecordSnapshot(this);

        /// <summary>Objects owned by this one (cloned with it, erased with it).</summary>
        internal virtual IEnumerable<ObjectId> OwnedIds() => _propertySets;
        /// <summary>Hard references to other objects (kept by Purge, brought along by WblockCloneObjects).</summary>
        internal virtual IEnumerable<ObjectId> ReferencedIds() { yield break; }
        /// <summary>Rewrites the ids this object holds after a clone.</summary>
        internal virtual void RemapIds(Func<ObjectId, ObjectId> map)
        {
            for (int i = 0; i < _propertySets.Count; i++) _propertySets[i] = map(_propertySets[i]);
            _propertySets.RemoveAll(x => x.IsNull);
        }
        /// <summary>Called when the object is put into a database (appended, added, set in a dictionary).</summary>
        internal virtual void OnAddedToDatabase() { }
    }

    public abstract class Entity : DBObject
    {
        internal ObjectId _layerId;
        internal string _pendingLayer;
        internal Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        /// <summary>Layer name. On a database-resident entity the layer must exist; on a new entity the name is
        /// resolved when it is appended (an unknown name then falls back to layer "0").</summary>
        public string Layer
        {
            get
            {
                var rec = _layerId.GetObjectInternal() as LayerTableRecord;
                if (rec != null) return rec.Name;
                return _pendingLayer ?? "0";
            }
            set
            {
                if (_db == null) { _pendingLayer = value; return; }
                var id = _db.FindLayer(value);
                // Errors in this stub are .NET InvalidOperationException or ArgumentException,
                // with the AutoCAD error name in the message. AutoCAD throws
                // Autodesk.AutoCAD.Runtime.Exception with an ErrorStatus, so code that catches
                // that type does not see these.
                if (id.IsNull) throw new InvalidOperationException("eKeyNotFound: layer '" + value + "' does not exist");
                Touch();
                _layerId = id;
                _pendingLayer = null;
            }
        }

        public ObjectId LayerId
        {
            get => _layerId;
            set { Touch(); _layerId = value; _pendingLayer = null; }
        }

        public Color Color
        {
            get => _color;
            set { Touch(); _color = value ?? Color.FromColorIndex(ColorMethod.ByLayer, 256); }
        }

        public int ColorIndex
        {
            get => _color.ColorIndex;
            set { Touch(); _color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        }

        internal override IEnumerable<ObjectId> ReferencedIds()
        {
            if (!_layerId.IsNull) yield return _layerId;
        }

        internal override void RemapIds(Func<ObjectId, ObjectId> map)
        {
            base.RemapIds(map);
            var mapped = map(_layerId);
            if (mapped.IsNull && _db != null) mapped = _db.FindLayer("0");
            _layerId = mapped;
        }

        internal override void OnAddedToDatabase()
        {
            if (_pendingLayer != null) { _layerId = _db.FindLayer(_pendingLayer); _pendingLayer = null; }
            if (_layerId.IsNull || _layerId.Database != _db) _layerId = _db.Clayer;
            if (_layerId.IsNull) _layerId = _db.FindLayer("0");
        }
    }

    /// <summary>A transaction: objects are read/written through it; Abort (or Dispose without Commit) puts back every
    /// object it changed and removes every object added meanwhile. Nested transactions commit into their parent.</summary>
    public class Transaction : IDisposable
    {
        internal readonly TransactionManager Manager;
        internal readonly Dictionary<DBObject, DBObject> Snapshots = new Dictionary<DBObject, DBObject>();
        internal readonly List<DBObject> Added = new List<DBObject>();
        internal bool Ended;

        internal Transaction(TransactionManager manager) { Manager = manager; }

        public TransactionManager TransactionManager => Manager;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

        /// <summary>
        /// forceOpenOnLockedLayer is ignored and locked layers are never checked, so opening
        /// ForWrite never fails with eOnLockedLayer as it does in AutoCAD. ForNotify is handled
        /// like ForRead.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (Ended) throw new InvalidOperationException("eNotTopTransaction: the transaction has ended");
            if (id.IsNull) throw new ArgumentException("eNullObjectId");
            var obj = id.GetObjectInternal();
            if (obj == null) throw new InvalidOperationException("eUnknownHandle: " + id.Handle);
            if (obj.IsErased && !openErased) throw new InvalidOperationException("eWasErased: " + id.Handle);
            if (mode == OpenMode.ForWrite) obj.Touch();
            return obj;
        }

        /// <summary>
        /// This only checks the object and ignores the add flag. Undo of new objects rests on
        /// RecordAdded, not on this call. In AutoCAD this call is what puts a new object under the
        /// transaction, and add=false takes it out.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (obj._db == null) throw new InvalidOperationException("eNoDatabase: add the object to the database first");
        }

        public void Commit()
        {
            if (Ended) return;
            Ended = true;
            Manager.End(this, true);
        }

        public void Abort()
        {
            if (Ended) return;
            Ended = true;
            Manager.End(this, false);
        }

        public void Dispose()
        {
            if (!Ended) Abort();
        }
    }

    /// <summary>In the stand-in an open-close transaction behaves like a transaction.</summary>
    public sealed class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    public class TransactionManager
    {
        private readonly Database _db;
        private readonly List<Transaction> _stack = new List<Transaction>();

        internal TransactionManager(Database db) { _db = db; }

        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];
        public int NumberOfActiveTransactions => _stack.Count;

        public Transaction StartTransaction()
        {
            var t = new Transaction(this);
            _stack.Add(t);
            return t;
        }

        public OpenCloseTransaction StartOpenCloseTransaction()
        {
            var t = new OpenCloseTransaction(this);
            _stack.Add(t);
            return t;
        }

        internal void RecordSnapshot(DBObject obj)
        {
            var top = TopTransaction;
            if (top == null || top.Snapshots.ContainsKey(obj) || top.Added.Contains(obj)) return;
            top.Snapshots[obj] = (DBObject)StandInCopy.Copy(obj);
        }

        internal void RecordAdded(DBObject obj) => TopTransaction?.Added.Add(obj);

        /// <summary>
        /// Any transaction on the stack can end here, not only the top one; transactions nested in
        /// it stay active. A committed one hands its undo records to the transaction just below it,
        /// where AutoCAD throws eNotTopTransaction for a transaction that is not the top.
        /// </summary>
        internal void End(Transaction t, bool commit)
        {
            int index = _stack.IndexOf(t);
            if (index < 0) return;
            _stack.RemoveAt(index);
            Transaction parent = index > 0 ? _stack[index - 1] : null;

            if (commit)
            {
                if (parent == null) return;
                foreach (var kv in t.Snapshots)
                    if (!parent.Snapshots.ContainsKey(kv.Key) && !parent.Added.Contains(kv.Key))
                        parent.Snapshots[kv.Key] = kv.Value;
                parent.Added.AddRange(t.Added);
                return;
            }

            foreach (var kv in t.Snapshots) StandInCopy.Restore(kv.Key, kv.Value);
            foreach (var obj in t.Added) _db.Remove(obj);
        }
    }

    public static class HostApplicationServices
    {
        private static Database _working;

        /// <summary>The database new work goes to; follows the active document (settable).</summary>
        public static Database WorkingDatabase
        {
            get => _working ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            set => _working = value;
        }
    }

    /// <summary>Marks the stand-in's classes whose state is copied field by field (snapshots, clones).</summary>
    internal interface IStandInCopyable { }

    /// <summary>Deep copy and restore of stand-in objects by their fields (used for undo snapshots and cloning).</summary>
    internal static class StandInCopy
    {
        private static readonly Dictionary<Type, System.Reflection.FieldInfo[]> _fields = new Dictionary<Type, System.Reflection.FieldInfo[]>();
        private static readonly System.Reflection.MethodInfo _memberwise =
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        private static System.Reflection.FieldInfo[] Fields(Type t)
        {
            lock (_fields)
            {
                if (_fields.TryGetValue(t, out var f)) return f;
                var list = new List<System.Reflection.FieldInfo>();
                for (var x = t; x != null && x != typeof(object); x = x.BaseType)
                    list.AddRange(x.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                              System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly));
                return _fields[t] = list.ToArray();
            }
        }

        public static object Copy(object o) => Copy(o, true);

        private static object Copy(object o, bool root)
        {
            if (o == null || o is string || o is Database || o is Delegate || o is Type) return o;
            if (!root && o is DBObject) return o; // another object: a reference, not a part
            var t = o.GetType();
            if (t.IsValueType) return o;
            if (o is Array a)
            {
                var c = (Array)a.Clone();
                for (int i = 0; i < c.Length; i++) c.SetValue(Copy(a.GetValue(i), false), i);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)o) l.Add(Copy(x, false));
                return l;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var comparer = t.GetProperty("Comparer").GetValue(o);
                var d = (IDictionary)Activator.CreateInstance(t, comparer);
                foreach (DictionaryEntry e in (IDictionary)o) d[e.Key] = Copy(e.Value, false);
                return d;
            }
            if (o is IStandInCopyable)
            {
                var c = _memberwise.Invoke(o, null);
                foreach (var f in Fields(t)) f.SetValue(c, Copy(f.GetValue(o), false));
                return c;
            }
            return o; // immutable (Color, ...)
        }

        public static void Restore(object target, object snapshot)
        {
            foreach (var f in Fields(target.GetType())) f.SetValue(target, f.GetValue(snapshot));
        }
    }
}
