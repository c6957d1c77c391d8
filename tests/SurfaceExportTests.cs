/*
 * Checks surface export end to end: each test builds a drawing of TIN surfaces, loads it into a
 * StateStore through CivilDataService, then drives ExportService the way the palette does and
 * inspects the drawings it writes and the progress window's tree. The per-solid triangle limit is
 * lowered so one surface, "Large", always exceeds it and comes back as failed. That failure then
 * feeds the tile-based recovery paths and the FailedSurfacesDialog. A final test exercises the
 * triangle index used to decide which tiles a surface covers. Each instance uses its own temporary
 * folder and restores the static limit on disposal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.LayerManager;
using Autodesk.Civil.DatabaseServices;
using ExportSolidPlugin.Models;
using ExportSolidPlugin.Palette;
using ExportSolidPlugin.Services;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace BIMSolid.Tests
{
    /// <summary>Surface export: ExportService over a stand-in drawing, as the palette calls it.</summary>
    public sealed class SurfaceExportTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps output folders apart, so files from one test never satisfy
        /// another test's File.Exists checks.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "bimsolid_surface_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The limit is static and shared by every test, so its value is captured here before the
        /// constructor overwrites it.
        /// </summary>
        private readonly int _limit = TinSurface.SolidTriangleLimit;
        private Document _doc;
        private ExportService _export;
        private StateStore _state;

        public SurfaceExportTests()
        {
            Directory.CreateDirectory(_dir);
            // 60 sits between the 2 triangles of each small surface and the 224 of "Large", so
            // only "Large" fails.
            TinSurface.SolidTriangleLimit = 60;
        }

        public void Dispose()
        {
            // Restored first, so the static limit is reset even if a later cleanup step throws.
            TinSurface.SolidTriangleLimit = _limit;
            // Each cleanup step is wrapped separately so one failure, such as a locked file, does
            // not skip the rest.
            try { _export?.CurrentProgressWindow?.ForceClose(); } catch { }
            try { _doc?.CloseAndDiscard(); } catch { }
            try { Directory.Delete(_dir, true); } catch { }
        }

        // "Small": 10 x 10, 2 triangles. "Large": 200 x 200, 224 triangles (past the limit of 60), of which 200 in
        // the 100 x 100 tile at the origin (that tile fails and is split) and 8 in each of the three other tiles.
        private void OpenSite(params (string name, string localDepth)[] smalls)
        {
            // Builds default drawing content, which the model-space lookup below relies on.
            var db = new Database(true, true);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var large = new TinSurface { Name = "Large" };
                Grid(large, 0, 0, 100, 10);
                Grid(large, 100, 0, 100, 2);
                Grid(large, 0, 100, 100, 2);
                Grid(large, 100, 100, 100, 2);
                // Small surfaces sit at (500, 500), clear of the 200 x 200 "Large" area, and are
                // appended before "Large".
                var surfaces = smalls.Select(s => { var t = new TinSurface { Name = s.name }; Grid(t, 500, 500, 10, 1); return t; }).Concat(new[] { large });
                foreach (var t in surfaces) { ms.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true); }
                tr.Commit();
            }
            // The drawing must be open as a document before RefreshFromDrawing can read its
            // surfaces.
            _doc = AcApp.DocumentManager.AddDocument(db, Path.Combine(_dir, "Site.dwg"));
            _state = new StateStore();
            var data = new CivilDataService(_state);
            data.RefreshFromDrawing(_doc);
            // Every surface, "Large" included, starts selected; tests deselect the ones they want
            // skipped.
            _state.SetAllSurfacesChecked(true);
            // A null local depth leaves the text unset, so that surface falls back to
            // GlobalSurfaceDepthText.
            foreach (var s in smalls) _state.Surfaces.Single(x => x.DisplayName == s.name).LocalDepthText = s.localDepth;
            _export = new ExportService(_state, data);
        }

        private static void Grid(TinSurface t, double x0, double y0, double size, int n)
        {
            // Cell width: size 100 with n = 10 gives 10-unit cells, so each 50 x 50 sub-tile holds
            // 25 cells, or 50 triangles.
            double c = size / n;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    // Z rises by 1 per column, so the surface slopes in X; the expected volumes
                    // below use plan area times depth, so the slope does not change them.
                    var a = new Point3d(x0 + i * c, y0 + j * c, 100 + i);
                    var b = new Point3d(x0 + (i + 1) * c, y0 + j * c, 100 + i + 1);
                    var d = new Point3d(x0 + (i + 1) * c, y0 + (j + 1) * c, 100 + i + 1);
                    var e = new Point3d(x0 + i * c, y0 + (j + 1) * c, 100 + i);
                    t.AddTriangle(a, b, d);
                    t.AddTriangle(a, d, e);
                }
        }

        private static Database Read(string path)
        {
            // Fails with the path in the message if the export did not write the file.
            Assert.True(File.Exists(path), path);
            // No default content: the database takes only what ReadDwgFile loads.
            var db = new Database(false, true);
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
            return db;
        }

        private static List<Entity> ModelSpace(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
            }
        }

        /// <summary>
        /// Depth-first flattening of a control and all its descendants, parent first.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));

        private List<string> Tree()
        {
            var lines = new List<string>();
            // Pre-order walk, so a node's detail lines follow it directly; tests rely on this
            // through IndexOf(...) + 1.
            void Walk(TreeNodeCollection nodes) { foreach (TreeNode n in nodes) { lines.Add(n.Text.Trim()); Walk(n.Nodes); } }
            // Returns the first TreeView found depth-first, or null.
            Control Find(Control c) => c is TreeView ? c : c.Controls.Cast<Control>().Select(Find).FirstOrDefault(x => x != null);
            Walk(((TreeView)Find(_export.CurrentProgressWindow)).Nodes);
            return lines;
        }

        [Theory]
        [InlineData(ExportMode.CurrentDrawing, null, null)]
        [InlineData(ExportMode.NewDrawing, "Surface_Site.dwg", null)]
        [InlineData(ExportMode.SeparateFiles, "Surface_Site/Small.dwg", "Surface_Site/Large.dwg")]
        public void EachOutputMode_WritesTheSolidAtItsDepth_AndReturnsTheSurfacePastTheLimitAsFailed(ExportMode mode, string smallFile, string largeSuggested)
        {
            OpenSite(("Small", null));
            _state.GlobalSurfaceDepthText = "-2.5";

            var failed = _export.ExportSurfaces(_dir, mode);

            // In CurrentDrawing mode nothing is written, so the solid is looked for in the open
            // document.
            var db = smallFile == null ? _doc.Database : Read(Path.Combine(_dir, smallFile));
            var solid = Assert.Single(ModelSpace(db).OfType<Solid3d>());
            Assert.Equal("Small", solid.Layer);
            // Plan area 10 x 10 = 100 times depth magnitude 2.5 gives 250.
            Assert.Equal(100 * 2.5, solid.Volume, 6);
            var f = Assert.Single(failed);
            Assert.Equal(("Large", -2.5, "Too Many Triangles"), (f.DisplayName, f.DepthSigned, f.Reason));
            // CurrentDrawing suggests no path; the file modes suggest where "Large" would go, but
            // the file must not exist yet.
            Assert.Equal(largeSuggested == null ? null : Path.Combine(_dir, largeSuggested), f.SuggestedOutPath);
            if (largeSuggested != null) Assert.False(File.Exists(f.SuggestedOutPath));
            // Every surface, including the failed "Large", is deselected after the run.
            Assert.DoesNotContain(_state.Surfaces, s => s.Selected);
            Assert.Contains("✗   Large", Tree());
        }

        [Fact]
        public void Depth_IsTheLocalOne_ElseTheGlobalOne_AndAnUnreadableOneIsReportedOnItsSurface()
        {
            // " " is blank and falls back to the global depth; "2,5" uses a comma and cannot be
            // read.
            OpenSite(("Local", "-0.5"), ("Global", " "), ("Unreadable", "2,5"));
            _state.GlobalSurfaceDepthText = "3";
            // Keeps "Large" out of the run, so an empty failed list shows that no surface reached
            // the triangle limit.
            _state.Surfaces.Single(s => s.DisplayName == "Large").Selected = false;

            var failed = _export.ExportSurfaces(_dir, ExportMode.CurrentDrawing);

            Assert.Empty(failed);
            var volumes = ModelSpace(_doc.Database).OfType<Solid3d>().ToDictionary(s => s.Layer, s => s.Volume);
            // Local: 100 x 0.5 = 50; Global: 100 x 3 = 300. ToDictionary would throw on a repeated
            // layer, so each surface yields one solid.
            Assert.Equal(new Dictionary<string, double> { ["Local"] = 50, ["Global"] = 300 }, volumes);
            var tree = Tree();
            // An unreadable depth is shown on the tree line just after its surface, stays
            // selected, and is not in the failed list.
            Assert.Equal("⚠  Unreadable depth \"2,5\"", tree[tree.IndexOf("✗   Unreadable") + 1]);
            Assert.True(_state.Surfaces.Single(s => s.DisplayName == "Unreadable").Selected);
        }

        [Fact]
        public void FailedSurface_ResolvedByTiles_AsSolids_AndAsSurfaces_OnTileLayersGrouped_WithTheDenseTileSplit()
        {
            OpenSite();
            _state.GlobalSurfaceDepthText = "-2";
            var info = Assert.Single(_export.ExportSurfaces(_dir, ExportMode.CurrentDrawing));
            using (var dlg = new FailedSurfacesDialog(new List<FailedSurfaceInfo> { info }))
            {
                dlg.Show();
                var list = All(dlg).OfType<ListView>().First();
                // Pumps messages for about 300 ms so the list is painted before the screen is
                // captured.
                for (int i = 0; i < 30; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
                using var shot = new Bitmap(list.Width, list.Height);
                using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(list.PointToScreen(Point.Empty), Point.Empty, list.Size);
                // Column 1 of the first row holds the failure reason.
                var reason = list.Items[0].SubItems[1].Bounds;
                Assert.Contains(Enumerable.Range(reason.Left, reason.Width).SelectMany(x => Enumerable.Range(reason.Top, reason.Height).Select(y => shot.GetPixel(x, y))),
                    c => c.R > 150 && c.G < 110);   // the reason is drawn red
            }
            // Drives the progress window directly to check its tile counter text.
            _export.CurrentProgressWindow.SetSurfaceTotalTiles("Large", 4);
            _export.CurrentProgressWindow.MarkTileDone("Large", "TILE_001", true);
            Assert.Contains("⏳   Large  →  splitting tiles...  [1 / 4 tiles]", Tree());
            string solidsPath = Path.Combine(_dir, "Large_solids.dwg"), surfacesPath = Path.Combine(_dir, "Large_surfaces.dwg");

            // 100-unit tiles split the 200 x 200 area into four; TILE_001 has 200 triangles, above
            // 60, so it is split into four 50 x 50 sub-tiles of 50 triangles each.
            _export.ExportSurfaceAsSolid(_doc.Database, info, solidsPath, 100);
            Assert.Contains("⚡  TILE_001", Tree());
            _export.ExportSurfaceAsSurface(_doc.Database, info, surfacesPath, 100);

            var solidsDb = Read(solidsPath);
            var solids = ModelSpace(solidsDb).OfType<Solid3d>().ToList();
            // 200 x 200 plan area at depth 2 gives 80000.
            Assert.Equal(200 * 200 * 2, solids.Sum(s => s.Volume), 6);
            Assert.Equal(new[] { "TILE_001_1", "TILE_001_2", "TILE_001_3", "TILE_001_4", "TILE_002", "TILE_003", "TILE_004" },
                solids.Select(s => s.Layer).OrderBy(n => n));
            Assert.Equal(solids.Select(s => s.Layer).OrderBy(n => n), TilesGroup(solidsDb));

            var surfacesDb = Read(surfacesPath);
            var surfaces = ModelSpace(surfacesDb).OfType<TinSurface>().ToList();
            // Surface export keeps TILE_001 whole: four surfaces whose triangle areas add up to
            // the full 40000.
            Assert.Equal(200 * 200, surfaces.SelectMany(s => s.GetTriangles()).Sum(t => Area(t)), 6);
            Assert.Equal(new[] { "TILE_001", "TILE_002", "TILE_003", "TILE_004" }, surfaces.Select(s => s.Layer).OrderBy(n => n));
            Assert.Equal(surfaces.Select(s => s.Layer).OrderBy(n => n), TilesGroup(surfacesDb));
        }

        private static IEnumerable<string> TilesGroup(Database db)
        {
            // Single fails if the layer group is missing or present twice.
            var group = db.LayerFilters.Root.NestedFilters.Cast<LayerFilter>().OfType<LayerGroup>().Single(g => g.Name == "BIM SOLID - TILES");
            using (var tr = db.TransactionManager.StartTransaction())
                return group.LayerIds.Cast<ObjectId>().Select(id => ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name).OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Half the absolute cross product in plan, ignoring Z; (0,0), (10,0), (0,10) gives |10 x
        /// 10 - 0 x 0| / 2 = 50.
        /// </summary>
        private static double Area(Point3d[] t) => Math.Abs((t[1].X - t[0].X) * (t[2].Y - t[0].Y) - (t[2].X - t[0].X) * (t[1].Y - t[0].Y)) / 2;

        [Fact]
        public void TriangleIndex_FindsTheTilesATriangleCovers_NotThoseOnlyInItsBoxOrOnItsEdge()
        {
            var tin = new TinSurface();
            tin.AddTriangle(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(0, 10, 0));
            // Right triangle with 10-unit legs; its hypotenuse is x + y = 10.
            var index = SurfaceExportService.BuildTriangleIndex(tin, 4);

            Assert.True(SurfaceExportService.TileIntersectsSurface(index, 1, 1, 3, 3));
            // The corner (4, 4) has 4 + 4 = 8 < 10, so it lies inside the triangle.
            Assert.True(SurfaceExportService.TileIntersectsSurface(index, 4, 4, 8, 8));
            Assert.True(SurfaceExportService.TileIntersectsSurface(index, -50, -50, 50, 50));
            // Inside the triangle's bounding box, but the nearest corner (6, 6) has 6 + 6 = 12 >
            // 10, so the box misses the triangle.
            Assert.False(SurfaceExportService.TileIntersectsSurface(index, 6, 6, 10, 10));
            // Touches the triangle only at the vertex (10, 0), which does not count.
            Assert.False(SurfaceExportService.TileIntersectsSurface(index, 10, 0, 14, 4));
            Assert.False(SurfaceExportService.TileIntersectsSurface(index, 20, 20, 24, 24));
        }
    }
}
