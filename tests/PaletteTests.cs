/*
 * Tests the export palette against drawings written as text files, created directly so the licence
 * flow is not involved. Open writes a drawing from the Corridor and Surface helpers and opens it
 * through the document manager. NewPalette puts an ExportSolidPalette, bound to a fresh
 * StateStore, into a plain form and refreshes it from the active drawing. Dialogs the palette
 * opens modally are handled by WhenShown. It must be armed before the call that opens them, since
 * that call blocks inside the dialog and only the timer can act there. Assertions read the
 * StateStore and the palette's controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using ExportSolidPlugin;
using ExportSolidPlugin.Models;
using ExportSolidPlugin.Palette;
using ExportSolidPlugin.Palette.Alerts;
using ExportSolidPlugin.Services;
using ExportSolidPlugin.Services.Main;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Timer = System.Windows.Forms.Timer;

namespace BIMSolid.Tests
{
    /// <summary>
    /// The palette (with its codes and the property data choice) over stand-in drawings,
    /// started behind the licence check: PaletteHostService / ExportSolidPalette are created directly.
    /// </summary>
    public sealed class PaletteTests : IDisposable
    {
        /// <summary>
        /// Unique folder for this test's drawing files; Dispose deletes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "BIMSolidPaletteTests", Guid.NewGuid().ToString("N"));
        private readonly List<Document> _docs = new List<Document>();
        private readonly List<Form> _forms = new List<Form>();
        /// <summary>
        /// The thread's context before the test, restored in Dispose.
        /// </summary>
        private readonly SynchronizationContext? _savedContext = SynchronizationContext.Current;

        public PaletteTests()
        {
            Directory.CreateDirectory(_dir);
            // Gives the palette's async work a context that resumes on this thread whenever
            // messages are pumped.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public void Dispose()
        {
            // Errors are ignored, so one failed close does not stop the rest of the cleanup.
            foreach (var f in _forms) try { f.Dispose(); } catch { }
            foreach (var d in _docs) try { d.CloseAndDiscard(); } catch { }
            SynchronizationContext.SetSynchronizationContext(_savedContext);
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void Host_ListsTheActiveDrawingsCorridorsAndSurfaces_AndFollowsAChangeOfDrawing()
        {
            // The first drawing has two corridors and one surface.
            Open("a.dwg", Corridor("Road A", "Pave", "Base") + Corridor("Road B", "Pave") + Surface("EG"));

            using var host = new PaletteHostService();
            host.EnsureCreated();
            host.RefreshNowSafe();
            // The palette is found inside the host's dialog owner window.
            var palette = Find<ExportSolidPalette>((Form)host.GetDialogOwner()!);

            Assert.Equal(new[] { "Road A", "Road B" }, CorridorBoxes(palette).Select(b => b.Text));
            Assert.Equal(new[] { "EG" }, SurfaceRows(palette));

            Open("b.dwg", Corridor("Road C", "Curb") + Surface("FG") + Surface("Pond"));
            Pump(1000);   // AutoRefreshService waits 350 ms after DocumentActivated

            Assert.Equal(new[] { "Road C" }, CorridorBoxes(palette).Select(b => b.Text));
            Assert.Equal(new[] { "FG", "Pond" }, SurfaceRows(palette));

            // Detach straight after Attach must cancel the pending refresh, so after 1000 ms of
            // pumping the counter is still 0.
            int refreshes = 0;
            var auto = new AutoRefreshService(() => refreshes++);
            auto.Attach();   // asks for a refresh 350 ms later
            auto.Detach();
            Pump(1000);
            Assert.Equal(0, refreshes);
        }

        [Fact]
        public void Codes_ChosenInTheGlobalAndSingleCodePickers_ReachTheStateStore_AndSurviveARefresh()
        {
            // Road A has Pave, Base and Curb, and Road B has Pave, Base and Daylight. The global
            // picker should offer only their shared codes, Base and Pave, in sorted order.
            Open("codes.dwg", Corridor("Road A", "Pave", "Base", "Curb") + Corridor("Road B", "Pave", "Base", "Daylight"));
            var (palette, state) = NewPalette();

            string[]? offered = null;
            WhenShown<CodesPickerDialog>(d =>
            {
                var items = Find<ListView>(d).Items.Cast<ListViewItem>().ToList();
                offered = items.Select(i => i.Text).ToArray();
                items.First(i => i.Text == "Pave").Tag = true;   // what a click on the row does
                Find<TextBox>(d).Text = "Ba";                    // a filter that hides the checked code
                Button(d, "OK").PerformClick();
            });
            palette.PickGlobalCodes();

            Assert.Equal(new[] { "Base", "Pave" }, offered);   // the codes common to all corridors
            // Pave stays chosen although the filter hid it, so filtering does not drop codes
            // already checked.
            Assert.Equal(new[] { "Pave" }, state.GlobalCodes);

            WhenShown<SingleCodePickerDialog>(d =>
            {
                var items = Find<ListView>(d).Items.Cast<ListViewItem>().ToList();
                offered = items.Select(i => i.Text).ToArray();
                items.First(i => i.Text == "Curb").Selected = true;
                Button(d, "OK").PerformClick();
            });
            // Slot 1 of Road A; slot 0 already holds the global choice, Pave.
            palette.PickCorridorCode(state.Corridors.First(c => c.DisplayName == "Road A"), 1);

            Assert.Equal(new[] { "Base", "Curb", "Pave" }, offered);   // that corridor's codes
            // Five slots per corridor, with unset slots held as empty strings.
            Assert.Equal(new[] { "Pave", "Curb", "", "", "" }, state.Corridors.First(c => c.DisplayName == "Road A").LocalCodes);

            palette.SafeRefreshFromActiveDrawing();

            // The choices survive a refresh, and empty slots show the placeholder text "codes".
            Assert.Equal(new[] { "Pave", "Curb", "codes", "codes", "codes" }, CodeCells(palette, "Road A"));
            Assert.Equal(new[] { "Pave", "codes", "codes", "codes", "codes" }, CodeCells(palette, "Road B"));
        }

        [Fact]
        public void TrialPlan_RefusesASixthSelectedItem_CountingCorridorsAndSurfacesTogether()
        {
            Open("trial.dwg", Corridor("C1", "Pave") + Corridor("C2", "Pave") + Corridor("C3", "Pave") + Corridor("C4", "Pave")
                              + Surface("S1") + Surface("S2"));
            var (palette, state) = NewPalette();

            // A local licence server that refuses (expired) and says the plan is "trial".
            string? savedUrl = Environment.GetEnvironmentVariable("BIMSOLID_LICENSE_URL");
            using (var server = new LicenseTestKit.JsonResponder("{\"status\":\"expired\",\"plan\":\"trial\",\"error_code\":\"expired\"}"))
            {
                Environment.SetEnvironmentVariable("BIMSOLID_LICENSE_URL", server.Url);
                try
                {
                    // Runs the check on the thread pool. Blocking this thread with GetResult,
                    // while awaits inside resumed on the Windows Forms context set in the
                    // constructor, would wait on a thread that is not pumping.
                    var info = Task.Run(() => LicenseManager.CheckLicenseAsync("trial@example.com")).GetAwaiter().GetResult();
                    Assert.Equal("trial", info.Plan);
                    Assert.NotEqual(LicenseStatus.Valid, info.Status);
                }
                finally { Environment.SetEnvironmentVariable("BIMSOLID_LICENSE_URL", savedUrl); }
            }

            try
            {
                // Two surfaces plus three corridors: five selected items in total.
                foreach (var s in state.Surfaces) palette.OnSurfaceCheck(s, true);
                var boxes = CorridorBoxes(palette);
                foreach (var b in boxes.Take(3)) b.Checked = true;
                Assert.Equal(5, state.Corridors.Count(c => c.Selected) + state.Surfaces.Count(s => s.Selected));

                int limitShown = 0;
                WhenShown<TrialLimitDialog>(d => { limitShown++; d.Close(); });
                // A fourth corridor would make six, so the trial limit dialog shows and the box is
                // unchecked again.
                boxes[3].Checked = true;

                Assert.Equal(1, limitShown);
                Assert.False(boxes[3].Checked);
                Assert.False(state.Corridors.First(c => c.DisplayName == "C4").Selected);

                // Freeing one slot leaves four selected, so checking C4 now succeeds without a
                // dialog.
                palette.OnSurfaceCheck(state.Surfaces[0], false);
                boxes[3].Checked = true;

                Assert.True(state.Corridors.First(c => c.DisplayName == "C4").Selected);
                Assert.Equal(1, limitShown);
            }
            finally
            {
                // Clears the licence cache the trial check left, keeping any session file, so
                // later tests start without it.
                LicenseManager.ClearCache(deleteSessionFile: false);
            }
        }

        [Fact]
        public void PropertyDataDialog_AddsTheBuiltInDefinitions_AndItsChoiceReachesSelectedPropertySetDefinitions()
        {
            var doc = Open("pd.dwg", Corridor("Road A", "Pave"));   // no property set definitions yet
            var (palette, state) = NewPalette();

            string[]? listed = null;
            WhenShown<PropertyDataDialog>(d =>
            {
                var nodes = Find<TreeView>(d).Nodes.Cast<TreeNode>().ToList();
                listed = nodes.Select(n => n.Text).ToArray();
                // Before OK, unchecks one whole definition and one property inside another.
                nodes.First(n => n.Text == "Corridor Model Information").Checked = false;
                nodes.First(n => n.Text == "Corridor Property Data - User Defined").Nodes.Cast<TreeNode>().First(n => n.Text == "Notes").Checked = false;
                Button(d, "OK").PerformClick();
            });
            palette.ConfigurePropertyData();

            Assert.Equal(new[] { "Corridor Identity", "Corridor Model Information", "Corridor Property Data - User Defined", "Corridor Shape Information" }, listed);
            Assert.True(state.IsPropertyDataConfirmed);
            Assert.Equal(new[] { "Corridor Identity", "Corridor Property Data - User Defined", "Corridor Shape Information" },
                state.SelectedPropertySetDefinitions.Select(x => x.Name));
            // Index 1 is the user-defined definition, the second of the three kept, in listed
            // order.
            var userDefined = state.SelectedPropertySetDefinitions[1];
            Assert.Equal(new[] { "Material=True", "Contractor=True", "Notes=False" }, userDefined.Properties.Select(p => p.Name + "=" + p.Visible));
            // The chosen definition's ObjectId must open in the drawing as a property set
            // definition with the same name, so the dialog added it to the database.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
                Assert.Equal(userDefined.Name, ((PropertySetDefinition)tr.GetObject(userDefined.ObjectId, OpenMode.ForRead)).Name);

            // Opened again, it shows the confirmed choice; Cancel keeps it.
            bool? modelInfoChecked = null, notesChecked = null;
            WhenShown<PropertyDataDialog>(d =>
            {
                var nodes = Find<TreeView>(d).Nodes.Cast<TreeNode>().ToList();
                modelInfoChecked = nodes.First(n => n.Text == "Corridor Model Information").Checked;
                notesChecked = nodes.First(n => n.Text == "Corridor Property Data - User Defined").Nodes.Cast<TreeNode>().First(n => n.Text == "Notes").Checked;
                // Every box is checked before Cancel, so the unchanged count afterwards shows that
                // Cancel discards the edits.
                nodes.ForEach(n => n.Checked = true);
                Button(d, "Cancel").PerformClick();
            });
            palette.ConfigurePropertyData();

            Assert.False(modelInfoChecked);
            Assert.False(notesChecked);
            Assert.Equal(3, state.SelectedPropertySetDefinitions.Count);
        }

        // ── helpers ─────────────────────────────────────────────

        private static string Corridor(string name, params string[] codes) =>
            $"CORRIDOR \"{name}\"\n  CODES {string.Join(" ", codes.Select(c => "\"" + c + "\""))}\n  BASELINE \"B\" enabled=1\n    REGION \"R\"\n  END\nEND\n";

        /// <summary>
        /// For example, Corridor("Road B", "Pave") yields a CORRIDOR block with CODES "Pave", one
        /// enabled baseline B holding region R, and closing END lines. A surface is a single
        /// triangle.
        /// </summary>
        private static string Surface(string name) =>
            $"TINSURFACE \"{name}\"\n  TRIANGLE 0 0 0 10 0 0 0 10 0\nEND\n";

        private Document Open(string file, string body)
        {
            var path = Path.Combine(_dir, file);
            // The header line is put before the blocks, then the file is opened.
            File.WriteAllText(path, "DRAWING 1\n" + body);
            var doc = AcApp.DocumentManager.Open(path, false);
            // Tracked so that Dispose can close and discard it.
            _docs.Add(doc);
            return doc;
        }

        private (ExportSolidPalette, StateStore) NewPalette()
        {
            var state = new StateStore();
            var palette = new ExportSolidPalette(state) { Dock = DockStyle.Fill };
            var form = new Form { Size = new System.Drawing.Size(480, 800), StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(500, 50) };
            form.Controls.Add(palette);
            _forms.Add(form);
            form.Show();
            palette.SetExportOwner(form);
            palette.SafeRefreshFromActiveDrawing();
            return (palette, state);
        }

        /// <summary>Acts on the first visible T that opens (the modal dialog about to be shown), from a UI timer.</summary>
        private static void WhenShown<T>(Action<T> act) where T : Form
        {
            // Gives up after 100 empty ticks, about 10 seconds at 100 ms.
            var timer = new Timer { Interval = 100 };
            int ticks = 0;
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null)
                {
                    if (++ticks > 100) { timer.Stop(); timer.Dispose(); }
                    return;
                }
                // Stopped before act, so the timer does not tick again while act runs, possibly
                // inside another modal loop.
                timer.Stop();
                timer.Dispose();
                // If act leaves the form open, finally closes it so that the blocked call returns.
                try { act(form); }
                finally { if (!form.IsDisposed && form.Visible) form.Close(); }
            };
            timer.Start();
        }

        private static void Pump(int ms)
        {
            // Pumps messages so that timers and posted work, such as delayed refreshes, run during
            // the wait.
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// Depth-first: returns root itself if it is a T, otherwise the first match among its
        /// children, or null.
        /// </summary>
        private static T Find<T>(Control root) where T : Control =>
            root is T t ? t : root.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(x => x != null)!;

        /// <summary>
        /// Yields root first, then every descendant in depth-first order.
        /// </summary>
        private static IEnumerable<Control> All(Control root) =>
            new[] { root }.Concat(root.Controls.Cast<Control>().SelectMany(All));

        private static Button Button(Form form, string text) => All(form).OfType<Button>().First(b => b.Text == text);

        /// <summary>
        /// Corridor checkboxes are told apart from other checkboxes by their CorridorItem tag.
        /// </summary>
        private static List<CheckBox> CorridorBoxes(ExportSolidPalette palette) =>
            All(palette).OfType<CheckBox>().Where(b => b.Tag is CorridorItem).ToList();

        /// <summary>
        /// A corridor's code cells are the labels that share a parent with its checkbox.
        /// </summary>
        private static string[] CodeCells(ExportSolidPalette palette, string corridor) =>
            CorridorBoxes(palette).First(b => b.Text == corridor).Parent.Controls.OfType<Label>().Select(l => l.Text).ToArray();

        /// <summary>
        /// Reads the surface list's rows rather than its controls.
        /// </summary>
        private static string[] SurfaceRows(ExportSolidPalette palette) =>
            Find<VirtualSurfaceList>(palette).Rows.Select(r => r.Surface.DisplayName).ToArray();
    }
}
