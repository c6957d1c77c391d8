/*
 * Each test builds a Run, which copies the sample drawing into its own temp folder, opens it,
 * lists its corridors and surfaces into a StateStore and wraps an ExportService; the test adjusts
 * that state and calls ExportCorridors in one output mode. The static helpers then flatten the
 * outcome into ordered string lists of solids, blocks, layers, layer groups and property sets.
 * These are read either from the open drawing or from a written DWG loaded by Read. Run.Tree
 * flattens the progress window's tree, which shows what was exported or skipped and why. A Run
 * must be disposed, because Dispose clears the static Solid3d.UnionFails hook, closes the progress
 * window and drawing and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.LayerManager;
using Autodesk.Aec.PropertyData.DatabaseServices;
using ExportSolidPlugin.Models;
using ExportSolidPlugin.Palette;
using ExportSolidPlugin.Palette.Alerts;
using ExportSolidPlugin.Services;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BIMSolid.Tests
{
    // Corridor export to solids and property data on the solids, through ExportService.ExportCorridors
    // on the sample drawing (Main Road: Pave/Base/SubBase/Curb, 2 regions; Side Street: Pave/Base/SubBase, 1 region;
    // Future Ramp: no region). Codes chosen: Pave and Base (global) unless a test says otherwise.
    public sealed class CorridorExportTests
    {
        /// <summary>
        /// Names of the four solids in the order the export lays them down with codes Pave and
        /// Base; only the layer test uses it, zipping each name with an expected layer.
        /// </summary>
        private static readonly string[] AllFour = { "Main Road:Pave", "Main Road:Base", "Side Street:Pave", "Side Street:Base" };

        // ── output modes ─────────────────────────────────────────────

        [Fact]
        public void CurrentDrawing_AddsSolidsLayersAndGroup_TreeListsCorridorsCodesAndSkipped_UnselectsCorridors()
        {
            using var run = new Run();
            run.Export(ExportMode.CurrentDrawing);

            var db = run.Doc.Database;
            // Each entry reads name=volume@layer: Main Road's solids measure 200 each and Side
            // Street's 100, the figures the merge test sums, and with the state's starting layer
            // mode each solid sits on a layer named after its corridor.
            Assert.Equal(new[] { "Main Road:Pave=200@Main Road", "Main Road:Base=200@Main Road", "Side Street:Pave=100@Side Street", "Side Street:Base=100@Side Street" },
                Solids(db, BlockTableRecord.ModelSpace));
            // The source drawing's own layers 0, C-ROAD and C-TOPO come first, followed by one new
            // layer per exported corridor; the layer group lists just the new ones.
            Assert.Equal(new[] { "0", "C-ROAD", "C-TOPO", "Main Road", "Side Street" }, Layers(db));
            Assert.Equal(new[] { "BIM SOLID: Main Road, Side Street" }, Groups(db));
            // Property data is left as the StateStore starts, so no solid gets a property set.
            Assert.Empty(PropertySets(db));
            // Future Ramp is still listed, marked ⊘ with its reason as a child line, while each
            // exported corridor lists its chosen codes under it.
            Assert.Equal(new[]
            {
                "✓ Main Road", "  ✓ Pave", "  ✓ Base",
                "✓ Side Street", "  ✓ Pave", "  ✓ Base",
                "⊘ Future Ramp", "  ⚠ No baseline regions",
            }, run.Tree());
            // A finished export clears every corridor's selection.
            Assert.All(run.State.Corridors, c => Assert.False(c.Selected));
        }

        [Fact]
        public void NewDrawing_WritesCorridorDrawingFile_LeavesCurrentDrawingAlone()
        {
            using var run = new Run();
            run.Export(ExportMode.NewDrawing);

            // In this mode the open drawing gains no solids; the output file is named after the
            // opened drawing, so Sample.dwg gives Corridor_Sample.dwg in Run.Dir.
            Assert.Empty(Solids(run.Doc.Database, BlockTableRecord.ModelSpace));
            using var db = Read(Path.Combine(run.Dir, "Corridor_Sample.dwg"));
            Assert.Equal(new[] { "Main Road:Pave=200@Main Road", "Main Road:Base=200@Main Road", "Side Street:Pave=100@Side Street", "Side Street:Base=100@Side Street" },
                Solids(db, BlockTableRecord.ModelSpace));
            // The new drawing holds layer 0 and the corridor layers only, none of the source's
            // C-ROAD or C-TOPO.
            Assert.Equal(new[] { "0", "Main Road", "Side Street" }, Layers(db));
            Assert.Equal(new[] { "BIM SOLID: Main Road, Side Street" }, Groups(db));
            Assert.Empty(PropertySets(db));
        }

        [Fact]
        public void SeparateFiles_WritesOneFilePerCorridorUnderCorridorFolder()
        {
            using var run = new Run();
            run.Export(ExportMode.SeparateFiles);

            // Separate files go into a folder named Corridor_ plus the drawing's name, one DWG per
            // exported corridor named by its display name, each with a group for that corridor
            // alone.
            var folder = Path.Combine(run.Dir, "Corridor_Sample");
            using (var db = Read(Path.Combine(folder, "Main Road.dwg")))
            {
                Assert.Equal(new[] { "Main Road:Pave=200@Main Road", "Main Road:Base=200@Main Road" }, Solids(db, BlockTableRecord.ModelSpace));
                Assert.Equal(new[] { "BIM SOLID: Main Road" }, Groups(db));
            }
            using (var db = Read(Path.Combine(folder, "Side Street.dwg")))
            {
                Assert.Equal(new[] { "Side Street:Pave=100@Side Street", "Side Street:Base=100@Side Street" }, Solids(db, BlockTableRecord.ModelSpace));
                Assert.Equal(new[] { "BIM SOLID: Side Street" }, Groups(db));
            }
            // As with NewDrawing, the open drawing's model space gets no solids, and the selection
            // is still cleared afterwards.
            Assert.Empty(Solids(run.Doc.Database, BlockTableRecord.ModelSpace));
            Assert.All(run.State.Corridors, c => Assert.False(c.Selected));
        }

        // ── merge, block and layer rules ─────────────────────────────

        [Theory]
        [InlineData(MergerMode.NoMerge, "Main Road:Pave=200|Main Road:Base=200|Side Street:Pave=100|Side Street:Base=100")]
        [InlineData(MergerMode.PerCodePerCorridor, "Main Road:Pave=200|Main Road:Base=200|Side Street:Pave=100|Side Street:Base=100")]
        [InlineData(MergerMode.AllCodesPerCorridor, "Main Road:Pave=400|Side Street:Pave=200")]
        [InlineData(MergerMode.PerCodeAllCorridors, "Main Road:Pave=300|Main Road:Base=300")]
        [InlineData(MergerMode.AllCodesAllCorridors, "Main Road:Pave=600")]
        public void MergeMode_UnitesTheSolidsItGroups(MergerMode mode, string expected)
        {
            // Worked sums from 200 per Main Road solid and 100 per Side Street solid:
            // AllCodesPerCorridor unites Pave and Base within each corridor, 200+200=400 and
            // 100+100=200; PerCodeAllCorridors unites each code across corridors, 200+100=300;
            // AllCodesAllCorridors unites all four into 600. The united solid carries the first
            // solid's name, and the two other modes keep the four solids apart.
            using var run = new Run();
            run.Export(ExportMode.NewDrawing, merger: mode);

            using var db = Read(Path.Combine(run.Dir, "Corridor_Sample.dwg"));
            // Splitting at '@' drops the layer, so only name and volume are compared.
            Assert.Equal(expected.Split('|'), Solids(db, BlockTableRecord.ModelSpace).Select(s => s.Split('@')[0]));
        }

        /// <summary>
        /// Each expected string lists blocks separated by '|', each as 'block: contents', where
        /// 'ref X' is a reference to block X; PerCorridorWithCodes nests one block per corridor and
        /// code, named corridor(code), in the corridor's block, while AllCorridorsWithCodes makes
        /// one block per code holding that code from every corridor.
        /// </summary>
        [Theory]
        [InlineData(BlockMode.NoBlock, "*Model_Space: Main Road:Pave, Main Road:Base, Side Street:Pave, Side Street:Base")]
        [InlineData(BlockMode.PerCorridor,
            "*Model_Space: ref Main Road, ref Side Street|Main Road: Main Road:Pave, Main Road:Base|Side Street: Side Street:Pave, Side Street:Base")]
        [InlineData(BlockMode.PerCorridorWithCodes,
            "*Model_Space: ref Main Road, ref Side Street|Main Road(Pave): Main Road:Pave|Main Road(Base): Main Road:Base|Main Road: ref Main Road(Pave), ref Main Road(Base)"
            + "|Side Street(Pave): Side Street:Pave|Side Street(Base): Side Street:Base|Side Street: ref Side Street(Pave), ref Side Street(Base)")]
        [InlineData(BlockMode.AllCorridors,
            "*Model_Space: ref Corridors|Corridors: Main Road:Pave, Main Road:Base, Side Street:Pave, Side Street:Base")]
        [InlineData(BlockMode.AllCorridorsWithCodes,
            "*Model_Space: ref Pave, ref Base|Pave: Main Road:Pave, Side Street:Pave|Base: Main Road:Base, Side Street:Base")]
        public void BlockMode_PutsTheSolidsIntoTheBlocksItNames(BlockMode mode, string expected)
        {
            using var run = new Run();
            run.Export(ExportMode.NewDrawing, block: mode);

            using var db = Read(Path.Combine(run.Dir, "Corridor_Sample.dwg"));
            // Blocks leaves out empty blocks and Corridor and TinSurface entities, so only what
            // the export placed is compared.
            Assert.Equal(expected.Split('|'), Blocks(db));
        }

        /// <summary>
        /// The second argument gives the four solids' layers in AllFour order, the third the new
        /// layers in the order they appear in the layer table and in the group.
        /// </summary>
        [Theory]
        [InlineData(CorridorLayerMode.ByCorridor, "Main Road|Main Road|Side Street|Side Street", "Main Road, Side Street")]
        [InlineData(CorridorLayerMode.ByCode, "Pave|Base|Pave|Base", "Pave, Base")]
        [InlineData(CorridorLayerMode.ByCorridorAndCode, "Main Road_Pave|Main Road_Base|Side Street_Pave|Side Street_Base",
            "Main Road_Pave, Main Road_Base, Side Street_Pave, Side Street_Base")]
        [InlineData(CorridorLayerMode.SingleLayer, "CORRIDOR_SOLIDS|CORRIDOR_SOLIDS|CORRIDOR_SOLIDS|CORRIDOR_SOLIDS", "CORRIDOR_SOLIDS")]
        public void LayerMode_PutsTheSolidsOnItsLayers_InTheBimSolidGroup_KeepsTheDrawingsLayers(CorridorLayerMode mode, string layers, string group)
        {
            using var run = new Run();
            run.State.CorridorLayerMode = mode;
            run.Export(ExportMode.CurrentDrawing);

            var db = run.Doc.Database;
            // Zip pairs each solid with its layer, for ByCode giving Main Road:Pave@Pave, Main
            // Road:Base@Base and so on.
            var expected = AllFour.Zip(layers.Split('|'), (s, l) => s + "@" + l).ToArray();
            // The regex strips the volume, so Main Road:Pave=200@Pave becomes Main Road:Pave@Pave
            // and only the layer placement is checked.
            Assert.Equal(expected, Solids(db, BlockTableRecord.ModelSpace).Select(s => Regex.Replace(s, "=[0-9.]+@", "@")));
            // The drawing's three existing layers come first and the new layers follow; ByCode
            // adds just two layers shared by both corridors.
            Assert.Equal(new[] { "0", "C-ROAD", "C-TOPO" }.Concat(group.Split(new[] { ", " }, StringSplitOptions.None)), Layers(db));
            // The single layer group is named with the BIM SOLID prefix and lists the same new
            // layers.
            Assert.Equal(new[] { "BIM SOLID: " + group }, Groups(db));
        }

        // ── skipped corridors ────────────────────────────────────────

        [Fact]
        public void Corridor_WithoutRegionsOrChosenCodes_IsSkippedWithItsReason_AndExportsNothing()
        {
            using var run = new Run();
            var side = run.State.Corridors.Single(c => c.DisplayName == "Side Street");
            run.State.SetCorridorLocalCodes(side.ObjectIdHandle, new[] { "Curb" }); // only Main Road has Curb
            // Side Street is listed again and stays selected, so it reaches the export and is
            // reported there with its reason rather than being left out unseen.
            run.State.ReplaceCorridors(run.State.Corridors);
            run.State.SetAllCorridorsChecked(true);
            run.Export(ExportMode.CurrentDrawing);

            // Splitting at '=' keeps only the names: just Main Road's two codes were made into
            // solids.
            Assert.Equal(new[] { "Main Road:Pave", "Main Road:Base" }, Solids(run.Doc.Database, BlockTableRecord.ModelSpace).Select(s => s.Split('=')[0]));
            Assert.Equal(new[]
            {
                "✓ Main Road", "  ✓ Pave", "  ✓ Base",
                "⊘ Side Street", "  ⚠ Selected shape codes are not available in this corridor",
                "⊘ Future Ramp", "  ⚠ No baseline regions",
            }, run.Tree());
        }

        // ── a failed union ───────────────────────────────────────────

        [Theory]
        [InlineData("btnYes", "Main Road:Pave=400|Side Street:Pave=100|Side Street:Base=100", "⚠ Union failed")]
        [InlineData("btnNo", "Main Road:Pave=200|Main Road:Base=200|Side Street:Pave=100|Side Street:Base=100",
            "⚠ Merge cancelled by user. Export will continue without merge.")]
        public void FailedUnion_AsksOnce_YesListsEachFailure_NoExportsUnmerged(string button, string expected, string note)
        {
            using var run = new Run();
            // The static hook makes every union whose first solid is a Side Street solid fail
            // while Main Road's union succeeds; Run.Dispose resets it to null so later tests unite
            // normally.
            Solid3d.UnionFails = (a, b) => a.Name.StartsWith("Side Street"); // Main Road unites first, Side Street fails
            var shown = new List<string>();
            // A WinForms timer polls every 50 ms for a visible MergeWarningDialog, records whether
            // it is centred on its screen and clicks the button under test; until such a dialog
            // exists each tick returns at once.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var dlg = Application.OpenForms.OfType<MergeWarningDialog>().FirstOrDefault(f => f.Visible);
                if (dlg == null) return;
                var screen = Screen.FromControl(dlg).Bounds;
                var centre = new Point(dlg.Left + dlg.Width / 2, dlg.Top + dlg.Height / 2);
                // Centred means within 2 pixels of the screen's centre on both axes: a dialog at
                // left 760 and width 400 on a screen 1920 wide has centre X 960, matching 0 +
                // 1920/2.
                shown.Add(Math.Abs(centre.X - (screen.Left + screen.Width / 2)) <= 2 && Math.Abs(centre.Y - (screen.Top + screen.Height / 2)) <= 2 ? "centred" : "off-centre " + dlg.Bounds);
                var btn = dlg.Controls.Find(button, true).Single();
                // InvokeOnClick is protected on Control, so it is called through reflection to
                // raise the button's click as a user's click would.
                typeof(Control).GetMethod("InvokeOnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dlg, new object[] { btn, EventArgs.Empty });
            };
            timer.Start();
            try { run.Export(ExportMode.CurrentDrawing, merger: MergerMode.AllCodesPerCorridor); }
            finally { timer.Dispose(); }

            // A single entry means the dialog was shown and answered once for the whole export,
            // and that it was centred.
            Assert.Equal(new[] { "centred" }, shown);
            // With Yes, Main Road's Pave and Base are united into 400 and Side Street's failed
            // union leaves its two 100 solids; with No, all four solids stay unmerged.
            Assert.Equal(expected.Split('|'), Solids(run.Doc.Database, BlockTableRecord.ModelSpace).Select(s => s.Split('@')[0]));
            var tree = run.Tree();
            // The four lines from Side Street's node on are the node, its two codes and the note
            // that the chosen button decides.
            Assert.Equal(new[] { "✓ Side Street", "  ✓ Pave", "  ✓ Base", "  " + note }, tree.Skip(tree.IndexOf("✓ Side Street")).Take(4));
            // No warning appears above Side Street, so Main Road's successful union left no note.
            Assert.DoesNotContain(tree.Take(tree.IndexOf("✓ Side Street")), l => l.Contains("⚠"));
        }

        [Fact]
        public void ExportAll_CorridorsAndSurfaces_ShareOneProgressWindow()
        {
            using var run = new Run();
            // Only the EG Small surface is selected and given a depth of -1, so the surface export
            // adds one node.
            foreach (var s in run.State.Surfaces) s.Selected = s.DisplayName == "EG Small";
            run.State.GlobalSurfaceDepthText = "-1";
            // Both exports are handed the same window, opened beforehand, so their nodes collect
            // in one tree.
            var win = run.Service.OpenSharedProgressWindow("Exporting...", 3);
            run.Service.ExportCorridors(null, ExportMode.CurrentDrawing, CorridorSolidMode.PerCode, BlockMode.NoBlock, MergerMode.NoMerge, ExportOutputMode.Dwg, win);
            run.Service.ExportSurfaces(null, ExportMode.CurrentDrawing, win);

            // After both exports the service still refers to the window opened here, not a new
            // one.
            Assert.Same(win, run.Service.CurrentProgressWindow);
            // Top-level lines only: the three corridors in order, then the surface.
            Assert.Equal(new[] { "✓ Main Road", "✓ Side Street", "⊘ Future Ramp", "✓ EG Small" }, run.Tree().Where(l => !l.StartsWith(" ")));
        }

        // ── property data ────────────────────────────────────────────

        [Theory]
        [InlineData(true, "Main Road:Pave {Corridor Identity: Corridor Name=Main Road} {Corridor Property Data - User Defined: Material=Asphalt}"
            + "|Main Road:Base {Corridor Identity: Corridor Name=Main Road} {Corridor Property Data - User Defined: Material=Asphalt}"
            + "|Side Street:Pave {Corridor Identity: Corridor Name=Side Street} {Corridor Property Data - User Defined: Material=Concrete}"
            + "|Side Street:Base {Corridor Identity: Corridor Name=Side Street} {Corridor Property Data - User Defined: Material=Concrete}")]
        [InlineData(false, "")]
        public void PropertyData_Confirmed_KeepsOnlyChosenSetsAndVisibleProperties_WithTheCorridorsValues(bool confirmed, string expected)
        {
            using var run = new Run();
            // Only the two named definitions are kept, and in them only Corridor Name and Material
            // are marked visible; the expected sets show each solid holds just those, with its own
            // corridor's values.
            var defs = PropertyDataDialog.ReadDefinitions(run.Doc.Database)
                .Where(d => d.Name == "Corridor Identity" || d.Name == "Corridor Property Data - User Defined").ToList();
            foreach (var p in defs.SelectMany(d => d.Properties))
                p.Visible = p.Name == "Corridor Name" || p.Name == "Material";
            run.State.SelectedPropertySetDefinitions = defs;
            run.State.IsPropertyDataEnabled = true;
            // When the data is not confirmed the expected string is empty, which the split with
            // RemoveEmptyEntries turns into an empty list, so no solid may carry a set.
            run.State.IsPropertyDataConfirmed = confirmed;
            run.Export(ExportMode.NewDrawing);

            using var db = Read(Path.Combine(run.Dir, "Corridor_Sample.dwg"));
            Assert.Equal(expected.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries), PropertySets(db));
        }

        [Fact]
        public void PropertyData_ADefinitionLeftWithoutProperties_IsRemovedFromEverySolid()
        {
            using var run = new Run();
            var db = run.Doc.Database;
            // First only Corridor Identity with Corridor Name visible is exported, giving one set
            // on each of the four solids.
            var identity = PropertyDataDialog.ReadDefinitions(db).Where(d => d.Name == "Corridor Identity").ToList();
            foreach (var p in identity[0].Properties) p.Visible = p.Name == "Corridor Name";
            run.State.SelectedPropertySetDefinitions = identity;
            run.State.IsPropertyDataEnabled = run.State.IsPropertyDataConfirmed = true;
            run.Export(ExportMode.CurrentDrawing);
            Assert.Equal(4, PropertySets(db).Count);

            // the drawing's definition now holds Corridor Name only: a choice of another property leaves it empty
            foreach (var p in identity[0].Properties) p.Visible = p.Name == "Region Name";
            // The solids' ids are gathered from model space in a transaction of their own, then
            // handed to the service directly.
            ObjectIdCollection solids;
            using (var tr = db.TransactionManager.StartTransaction())
                solids = new ObjectIdCollection(Entities(tr, (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    .OfType<Solid3d>().Select(s => s.ObjectId).ToArray());
            // Processing again with only Region Name visible matches no property the drawing's
            // definition holds, so the definition is left empty and its set is taken off every
            // solid.
            new CorridorPropertyDataService().ProcessExportedPropertySets(db, solids, identity);
            Assert.Empty(PropertySets(db));
        }

        // ── helpers ──────────────────────────────────────────────────

        /// <summary>The sample drawing copied to a temp folder, opened as the active drawing and listed into a
        /// StateStore as the palette does, every corridor selected, codes Pave and Base.</summary>
        private sealed class Run : IDisposable
        {
            /// <summary>
            /// A fresh folder per run, named with a GUID in N format (no hyphens), so runs do not
            /// collide and Dispose can delete it whole.
            /// </summary>
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "bimsolid_corridor_" + Guid.NewGuid().ToString("N"));
            public readonly Document Doc;
            public readonly StateStore State = new StateStore();
            public readonly ExportService Service;

            public Run()
            {
                Directory.CreateDirectory(Dir);
                var path = Path.Combine(Dir, "Sample.dwg");
                // The sample is copied so that CurrentDrawing exports change only the copy.
                File.Copy(FindSample(), path);
                // The second argument false opens the copy for writing, which CurrentDrawing
                // exports need.
                Doc = AcApp.DocumentManager.Open(path, false);
                var data = new CivilDataService(State);
                // CivilDataService fills State with the drawing's corridors and surfaces, as the
                // palette does; codes and selection are set after that.
                data.RefreshFromDrawing(Doc);
                State.GlobalCodes = new[] { "Pave", "Base" };
                State.SetAllCorridorsChecked(true);
                // Tests change State after this point and the export picks those changes up, as
                // the layer and property-data tests rely on.
                Service = new ExportService(State, data, null);
            }

            /// <summary>
            /// CurrentDrawing exports get a null folder and the other modes write under Dir; the
            /// solid mode is always PerCode.
            /// </summary>
            public void Export(ExportMode mode, BlockMode block = BlockMode.NoBlock, MergerMode merger = MergerMode.NoMerge)
                => Service.ExportCorridors(mode == ExportMode.CurrentDrawing ? null : Dir, mode, CorridorSolidMode.PerCode, block, merger);

            /// <summary>The progress window's tree, one line per node ("✓ Main Road", "  ✓ Pave"), separators left out.</summary>
            public List<string> Tree()
            {
                var lines = new List<string>();
                void Walk(TreeNodeCollection nodes, int depth)
                {
                    foreach (TreeNode n in nodes)
                    {
                        // Separator nodes, whose text starts with box-drawing dashes, are skipped
                        // together with their children.
                        if (n.Text.Trim().StartsWith("───")) continue;
                        // Text is trimmed, inner whitespace runs collapse to one space, and two
                        // spaces of indent are added per depth, so a code under a corridor reads '
                        // ✓ Pave'.
                        lines.Add(new string(' ', depth * 2) + Regex.Replace(n.Text.Trim(), @"\s+", " "));
                        Walk(n.Nodes, depth + 1);
                    }
                }
                // The tree is the first TreeView found by a depth-first search of the current
                // progress window's controls.
                Walk(FindTree(Service.CurrentProgressWindow).Nodes, 0);
                return lines;
            }

            public void Dispose()
            {
                // The union hook is cleared first; each later step has its own catch, so a failure
                // in one still lets the others run.
                Solid3d.UnionFails = null;
                try { Service.CurrentProgressWindow?.ForceClose(); } catch { }
                try { Doc.CloseAndDiscard(); } catch { }
                try { Directory.Delete(Dir, true); } catch { }
            }

            private static TreeView FindTree(Control c)
            {
                if (c is TreeView t) return t;
                foreach (Control k in c.Controls) { var r = FindTree(k); if (r != null) return r; }
                return null;
            }

            private static string FindSample()
            {
                // Walks up from the test binaries' folder until one holds
                // stubs/Civil3D/Sample/Sample.dwg.
                var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (d != null && !File.Exists(Path.Combine(d.FullName, "stubs", "Civil3D", "Sample", "Sample.dwg"))) d = d.Parent;
                return Path.Combine(d.FullName, "stubs", "Civil3D", "Sample", "Sample.dwg");
            }
        }

        private static Database Read(string path)
        {
            // A database with no default drawing and no document, filled from the file; callers
            // dispose it through using.
            var db = new Database(false, true);
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
            return db;
        }

        /// <summary>"name=volume@layer" of the solids in the named block.</summary>
        private static List<string> Solids(Database db, string blockName)
        {
            // Lists solids in the block record's own order, which the tests compare as exact
            // sequences.
            using var tr = db.TransactionManager.StartTransaction();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return Entities(tr, (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForRead))
                .OfType<Solid3d>().Select(s => s.Name + "=" + s.Volume + "@" + s.Layer).ToList();
        }

        /// <summary>"block: content, ..." for model space and every block holding something.</summary>
        private static List<string> Blocks(Database db)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var result = new List<string>();
            foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                // References show as 'ref' plus the block name, solids by name and other entities
                // by type name; Corridor and TinSurface entries are dropped.
                var content = Entities(tr, btr).Select(e => e is BlockReference r ? "ref " + r.Name : e is Solid3d s ? s.Name : e.GetType().Name)
                    .Where(x => x != "Corridor" && x != "TinSurface").ToList();
                // Blocks holding nothing after that filter add no entry.
                if (content.Count > 0) result.Add(btr.Name + ": " + string.Join(", ", content));
            }
            return result;
        }

        private static List<string> Layers(Database db)
        {
            using var tr = db.TransactionManager.StartTransaction();
            // Layer names in layer table order.
            return ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name).ToList();
        }

        private static List<string> Groups(Database db)
        {
            using var tr = db.TransactionManager.StartTransaction();
            // Each top-level layer filter becomes 'name: layers', listing layer names for a
            // LayerGroup and nothing for any other filter.
            return db.LayerFilters.Root.NestedFilters.Cast<LayerFilter>().Select(f => f.Name + ": " + string.Join(", ",
                (f as LayerGroup)?.LayerIds.Cast<ObjectId>().Select(id => ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name) ?? new string[0])).ToList();
        }

        /// <summary>"solid {set: property=value ...} ..." for every solid of model space and the blocks that has property sets.</summary>
        private static List<string> PropertySets(Database db)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var result = new List<string>();
            foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                foreach (var s in Entities(tr, (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).OfType<Solid3d>())
                {
                    // Each set prints every property its definition holds, each value looked up by
                    // name through the set.
                    var sets = PropertyDataServices.GetPropertySets(s).Cast<ObjectId>().Select(psId =>
                    {
                        var ps = (PropertySet)tr.GetObject(psId, OpenMode.ForRead);
                        var def = (PropertySetDefinition)tr.GetObject(ps.PropertySetDefinition, OpenMode.ForRead);
                        return "{" + def.Name + ":" + string.Concat(def.Definitions.Cast<PropertyDefinition>()
                            .Select(p => " " + p.Name + "=" + ps.GetAt(ps.PropertyNameToId(p.Name)))) + "}";
                    }).ToList();
                    // Solids without sets are left out, so an empty list means no solid in any
                    // block carries one.
                    if (sets.Count > 0) result.Add(s.Name + " " + string.Join(" ", sets));
                }
            return result;
        }

        /// <summary>
        /// ToList reads all objects at once while the caller's transaction is open.
        /// </summary>
        private static IEnumerable<DBObject> Entities(Transaction tr, BlockTableRecord btr) =>
            btr.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).ToList();
    }
}
