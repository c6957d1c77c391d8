// Stand-in for Autodesk AutoCAD (AcDbMgd.dll): Autodesk.AutoCAD.LayerManager — the layer filter tree of a
// database (Database.LayerFilters) with its layer groups.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.LayerManager
{
    public class LayerFilterTree : IStandInCopyable
    {
        internal LayerFilter _root = new LayerFilter { Name = "All", _allowDelete = false };

        public LayerFilterTree() { }
        /// <summary>
        /// This stub ignores the current argument and keeps only the root, unlike AutoCAD, which
        /// exposes it as the tree's CurrentFilter.
        /// </summary>
        public LayerFilterTree(LayerFilter root, LayerFilter current) { _root = root ?? _root; }

        public LayerFilter Root => _root;
    }

    public class LayerFilter : IStandInCopyable
    {
        internal bool _allowDelete = true;
        internal LayerFilterCollection _nested = new LayerFilterCollection();

        public LayerFilter() { }

        public string Name { get; set; }
        public virtual bool AllowDelete => _allowDelete;
        public LayerFilterCollection NestedFilters => _nested;
    }

    /// <summary>A layer group: a filter listing layers by id.</summary>
    public class LayerGroup : LayerFilter
    {
        internal ObjectIdCollection _layerIds = new ObjectIdCollection();
        public LayerGroup() { }
        public ObjectIdCollection LayerIds => _layerIds;
    }

    public class LayerFilterCollection : IEnumerable, IStandInCopyable
    {
        internal List<LayerFilter> _items = new List<LayerFilter>();

        public int Count => _items.Count;
        public LayerFilter this[int index] => _items[index];
        public void Add(LayerFilter value) => _items.Add(value);
        public void Remove(LayerFilter value) => _items.Remove(value);
        public IEnumerator GetEnumerator() => _items.ToArray().GetEnumerator();
    }
}
