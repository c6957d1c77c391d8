// Stand-in for Autodesk Civil 3D (AeccDbMgd.dll): Autodesk.Civil.ApplicationServices (CivilApplication, CivilDocument)
// and Autodesk.Civil.DatabaseServices (Corridor with baselines/regions/shape codes and ExportSolids, TIN surfaces).
//
// Stand-in-only members, to build drawings in code:
//   new Corridor(string name), Corridor.ShapeCodes (List<string>), Corridor.Baselines (List<Baseline>)
//   new Baseline(string name) { IsEnabled }, Baseline.BaselineRegions (List<BaselineRegion>), new BaselineRegion(string name)
//   new TinSurface(), TinSurface.AddTriangle(a, b, c), GetTriangles(), GeometricExtents, AddTransformOperation(),
//   CreateSolidAtDepth(depthSigned), TinSurface.SolidTriangleLimit (static, 100)
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Aec.PropertyData.DatabaseServices;

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        /// <summary>The Civil document of the active drawing (null when no drawing is open).</summary>
        public static CivilDocument ActiveDocument
        {
            get
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return doc == null ? null : new CivilDocument(doc.Database);
            }
        }
    }

    public sealed class CivilDocument
    {
        private readonly Database _db;
        internal CivilDocument(Database db) { _db = db; }

        /// <summary>The ids of the corridors in model space.</summary>
        public ObjectIdCollection CorridorCollection => Collect<Autodesk.Civil.DatabaseServices.Corridor>();

        /// <summary>The ids of the surfaces in model space.</summary>
        public ObjectIdCollection GetSurfaceIds() => Collect<Autodesk.Civil.DatabaseServices.Surface>();

        private ObjectIdCollection Collect<T>() where T : Entity
        {
            var ids = new ObjectIdCollection();
            foreach (var e in _db.ModelSpace.Entities) if (e is T) ids.Add(e.ObjectId);
            return ids;
        }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public class ExportCorridorSolidsParams
    {
        public bool ExportShapes { get; set; } = true;
        public bool ExportLinks { get; set; }
        /// <summary>The shape codes to export (null or empty = all of the corridor's codes).</summary>
        public IEnumerable<string> IncludedCodes { get; set; }
    }

    public class BaselineRegion : IStandInCopyable
    {
        public BaselineRegion() { }
        public BaselineRegion(string name) { Name = name; }
        public string Name { get; set; }
    }

    public class Baseline : IStandInCopyable
    {
        public Baseline() { }
        public Baseline(string name) { Name = name; }
        public string Name { get; set; }
        /// <summary>Stand-in-only: a disabled baseline exports nothing.</summary>
        public bool IsEnabled { get; set; } = true;
        public List<BaselineRegion> BaselineRegions { get; } = new List<BaselineRegion>();
    }

    public class Corridor : Entity
    {
        internal string _name;

        public Corridor() { }
        public Corridor(string name) { _name = name; }

        public string Name { get => _name; set { Touch(); _name = value; } }
        /// <summary>Stand-in-only: the corridor's shape codes.</summary>
        public List<string> ShapeCodes { get; } = new List<string>();
        public List<Baseline> Baselines { get; } = new List<Baseline>();

        public string[] GetShapeCodes() =>
            ShapeCodes.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>Makes, in db's model space, one Solid3d (named "corridor:code") per asked code the corridor has —
        /// shapes only, when ExportShapes; nothing when no enabled baseline has a region. Each solid gets copies of the
        /// corridor's property sets with their values (definitions are brought into db when missing there).</summary>
        public ObjectIdCollection ExportSolids(ExportCorridorSolidsParams exportParams, Database db)
        {
            var result = new ObjectIdCollection();
            if (_db == null) throw new InvalidOperationException("eNoDatabase: the corridor is not in a drawing");
            if (db == null) throw new ArgumentNullException(nameof(db));
            if (exportParams == null || !exportParams.ExportShapes) return result;
            int regions = Baselines.Where(b => b.IsEnabled).Sum(b => b.BaselineRegions.Count);
            if (regions == 0) return result;

            var asked = exportParams.IncludedCodes?.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            var codes = GetShapeCodes().Where(c => asked == null || asked.Count == 0 ||
                                                   asked.Any(a => string.Equals(a.Trim(), c, StringComparison.OrdinalIgnoreCase)));
            var ms = db.ModelSpace;
            foreach (var code in codes)
            {
                var solid = new Solid3d { _name = _name + ":" + code, _volume = 100.0 * regions };
                ms.AppendEntity(solid);
                foreach (var psId in _propertySets)
                {
                    var ps = psId.GetObjectInternal() as PropertySet;
                    if (ps == null || ps.IsErased) continue;
                    var def = ps.PropertySetDefinition.GetObjectInternal() as PropertySetDefinition;
                    if (def == null || def.IsErased) continue;
                    var defId = PropertyDataServices.DefinitionIn(db, def);
                    var copy = PropertyDataServices.Attach(solid, defId);
                    foreach (var kv in ps._values) copy._values[kv.Key] = kv.Value;
                }
                result.Add(solid.ObjectId);
            }
            return result;
        }
    }

    public abstract class Surface : Entity
    {
        internal string _name;
        public string Name { get => _name; set { Touch(); _name = value; } }
    }

    public abstract class SurfaceOperation : IStandInCopyable { }

    public class SurfaceOperationTransformBy : SurfaceOperation { internal SurfaceOperationTransformBy() { } }

    public class SurfaceOperationCollection : IStandInCopyable
    {
        internal List<SurfaceOperation> _items = new List<SurfaceOperation>();
        internal SurfaceOperationCollection() { }
        public int Count => _items.Count;
        public SurfaceOperation this[int index] => _items[index];
    }

    public class TinSurface : Surface
    {
        internal List<Point3d[]> _triangles = new List<Point3d[]>();
        internal SurfaceOperationCollection _operations = new SurfaceOperationCollection();

        /// <summary>An empty surface, not yet in a database (add it with AppendEntity + AddNewlyCreatedDBObject).</summary>
        public TinSurface() { }

        /// <summary>Stand-in-only: CreateSolidAtDepth fails on surfaces with more triangles than this.</summary>
        public static int SolidTriangleLimit { get; set; } = 100;

        public SurfaceOperationCollection Operations => _operations;

        /// <summary>Stand-in-only: records a transform operation (TileGridBuilder refuses surfaces with more than one).</summary>
        public void AddTransformOperation() { Touch(); _operations._items.Add(new SurfaceOperationTransformBy()); }

        /// <summary>Stand-in-only: copies of the triangles, each a 3-point array.</summary>
        public IList<Point3d[]> GetTriangles() => _triangles.Select(t => (Point3d[])t.Clone()).ToList();

        public void AddTriangle(Point3d a, Point3d b, Point3d c) { Touch(); _triangles.Add(new[] { a, b, c }); }

        /// <summary>Throws InvalidOperationException when the surface has no triangles.</summary>
        public Extents3d GeometricExtents
        {
            get
            {
                if (_triangles.Count == 0) throw new InvalidOperationException("eInvalidExtents: the surface has no triangles");
                var pts = _triangles.SelectMany(t => t).ToList();
                return new Extents3d(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                                     new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
            }
        }

        /// <summary>A new Solid3d (not in any database, Name = the surface's name) whose volume is the triangles'
        /// planar area × |depth|. Throws InvalidOperationException("Too many triangles") past SolidTriangleLimit,
        /// and when depth is 0 or the surface is empty.</summary>
        public Solid3d CreateSolidAtDepth(double depthSigned)
        {
            if (_triangles.Count > SolidTriangleLimit) throw new InvalidOperationException("Too many triangles");
            if (depthSigned == 0 || double.IsNaN(depthSigned) || double.IsInfinity(depthSigned))
                throw new InvalidOperationException("Invalid depth");
            if (_triangles.Count == 0) throw new InvalidOperationException("The surface has no triangles");
            double area = _triangles.Sum(t => Math.Abs((t[1].X - t[0].X) * (t[2].Y - t[0].Y) - (t[2].X - t[0].X) * (t[1].Y - t[0].Y)) / 2.0);
            return new Solid3d { _name = _name, _volume = area * Math.Abs(depthSigned) };
        }
    }
}
