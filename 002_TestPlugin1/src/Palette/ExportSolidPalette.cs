/*
 * Provides a palette control for picking corridors and surfaces from the active drawing, setting
 * export options and starting exports. Selections and settings live in the shared `StateStore`,
 * which the data and export services also receive. `SafeRefreshFromActiveDrawing` clears cached
 * data when the active document changes and reloads it. `ShowState` then rebuilds the corridor
 * rows and hands the surface rows to the virtual list. Check boxes and code pickers write through
 * to the store and rebuild the rows; `_syncing` stops programmatic check changes from re-entering
 * the handlers. `WithinTrialLimit` caps selections on the trial plan, and `Export` reads the
 * option combos, runs corridor and surface exports, and walks the user through retrying surfaces
 * that failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExportSolidPlugin.Models;
using ExportSolidPlugin.Palette.Alerts;
using ExportSolidPlugin.Services;
using ExportSolidPlugin.Utils;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ExportSolidPlugin.Palette
{
    /// <summary>
    /// The BIM SOLID palette: the active drawing's corridors (with their code slots)
    /// and surfaces, the export options and the export buttons.
    /// </summary>
    internal sealed class ExportSolidPalette : UserControl
    {
        /// <summary>
        /// The cap counts selected corridors and surfaces together.
        /// </summary>
        internal const int TrialMaxItems = 5;

        private static readonly Color CardBg   = Color.FromArgb(16, 16, 21);
        private static readonly Color CellBg   = Color.FromArgb(24, 24, 31);
        private static readonly Color TextMain = Color.FromArgb(220, 220, 232);
        private static readonly Color TextDim  = Color.FromArgb(100, 100, 115);
        /// <summary>
        /// Static and shared by every code cell, so disposing a row does not dispose the font.
        /// </summary>
        private static readonly Font CellFont = new Font("Segoe UI", 8f);

        private static int Sc(int px)
        {
            // Scales a 96-DPI pixel value by the desktop DPI; at 144 DPI, `Sc(8)` = round(8 × 1.5)
            // = 12. If the DPI query throws, the value is returned unscaled; each call creates and
            // disposes a `Graphics`.
            try { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(px * g.DpiX / 96f); }
            catch { return px; }
        }

        private readonly StateStore _state;
        private readonly CivilDataService _data;
        private readonly ExportService _export;
        /// <summary>
        /// Set by `SetExportOwner`; when null, `DialogOwner` falls back to the form that hosts this
        /// control.
        /// </summary>
        private Form _owner;
        /// <summary>
        /// Passed by reference to the picker dialogs, which store the picker they open here;
        /// `CloseActivePicker` closes it before another picker opens.
        /// </summary>
        private Form _activePicker;
        /// <summary>
        /// Compared by reference with the active document to detect a switch to a different
        /// drawing.
        /// </summary>
        private Autodesk.AutoCAD.ApplicationServices.Document _lastDoc;
        /// <summary>
        /// True while code sets a check box itself; the `CheckedChanged` handlers return early so
        /// those changes are not treated as user clicks.
        /// </summary>
        private bool _syncing;

        private readonly Panel _corridorRows;
        private readonly CheckBox _chkAllCorridors;
        private readonly VirtualSurfaceList _surfaceList;
        private readonly ComboBox _cmbOutput;
        private readonly ComboBox _cmbMerge;
        private readonly ComboBox _cmbBlock;
        private readonly ComboBox _cmbLayer;
        private readonly CheckBox _chkPropertyData;

        /// <summary>
        /// A combo item pairing a label with an enum value; `ToString` supplies the text the combo
        /// box shows.
        /// </summary>
        private sealed class Choice<T>
        {
            public string Text;
            public T Value;
            public override string ToString() => Text;
        }

        public ExportSolidPalette(StateStore state)
        {
            _state = state;
            _data = new CivilDataService(state);
            // Both services share the palette's `StateStore`, and the export service also reads
            // through the data service.
            _export = new ExportService(state, _data);

            BackColor = Theme.BgBase;
            ForeColor = TextMain;
            Font = new Font("Segoe UI", 9f);
            DoubleBuffered = true;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5,
                Padding = new Padding(Sc(8)), Margin = new Padding(0),
                BackColor = Theme.BgBase
            };
            // The title row and the options and button rows have fixed heights; the corridor and
            // surface cards split the remaining height equally.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Sc(40)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Sc(186)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Sc(52)));
            Controls.Add(root);

            // ── Title ───────────────────────────────
            var title = new Label
            {
                Text = "BIM SOLID", Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Theme.Gold,
                TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent
            };
            title.Paint += (s, e) =>
            {
                using var pen = new Pen(Color.FromArgb(90, Theme.Gold.R, Theme.Gold.G, Theme.Gold.B));
                e.Graphics.DrawLine(pen, 0, title.Height - 1, title.Width, title.Height - 1);
            };
            root.Controls.Add(title, 0, 0);

            // ── Corridors ───────────────────────────
            var corridorCard = MakeCard();
            var corridorHead = new Panel { Dock = DockStyle.Top, Height = Sc(34), BackColor = CardBg };
            _chkAllCorridors = new CheckBox
            {
                Text = "CORRIDORS", AutoSize = false, Width = Sc(150), Dock = DockStyle.Left,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Theme.Gold, BackColor = CardBg
            };
            // Because of the `_syncing` guard, setting `Checked` from the row rebuild or from
            // `SetCorridorSelected` does not start a select-all.
            _chkAllCorridors.CheckedChanged += (s, e) => { if (!_syncing) OnAllCorridorsCheck(_chkAllCorridors.Checked); };
            var btnCodes = new GoldButton { Text = "Codes", Style = GoldButtonStyle.Outline, Dock = DockStyle.Right, Width = Sc(80) };
            btnCodes.Click += (s, e) => PickGlobalCodes();
            corridorHead.Controls.Add(_chkAllCorridors);
            corridorHead.Controls.Add(btnCodes);
            _corridorRows = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = CardBg };
            // The Fill panel is added before the Top header, so the header docks first and the
            // rows fill the space below it.
            corridorCard.Controls.Add(_corridorRows);
            corridorCard.Controls.Add(corridorHead);
            root.Controls.Add(corridorCard, 0, 1);

            // ── Surfaces ────────────────────────────
            var surfaceCard = MakeCard();
            var surfaceHead = new Label
            {
                Text = "SURFACES", Dock = DockStyle.Top, Height = Sc(26),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Theme.Gold,
                BackColor = CardBg, TextAlign = ContentAlignment.MiddleLeft
            };
            _surfaceList = new VirtualSurfaceList { Dock = DockStyle.Fill, RowHeight = Sc(40), HeaderHeight = Sc(34) };
            surfaceCard.Controls.Add(_surfaceList);
            surfaceCard.Controls.Add(surfaceHead);
            root.Controls.Add(surfaceCard, 0, 2);

            // ── Options ─────────────────────────────
            var optionCard = MakeCard();
            var options = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, BackColor = CardBg };
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Sc(125)));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 5; i++) options.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));

            // Output, Merge and Block start at their first choice whenever the palette is built,
            // and nothing here writes them to the store; `Export` reads them through the
            // `Selected*` properties.
            _cmbOutput = AddOption(options, 0, "Output", new[]
            {
                new Choice<ExportMode> { Text = "Current drawing", Value = ExportMode.CurrentDrawing },
                new Choice<ExportMode> { Text = "New drawing",     Value = ExportMode.NewDrawing },
                new Choice<ExportMode> { Text = "Separate files",  Value = ExportMode.SeparateFiles },
            }, 0);
            _cmbMerge = AddOption(options, 1, "Merge", new[]
            {
                new Choice<MergerMode> { Text = "No merge",                         Value = MergerMode.NoMerge },
                new Choice<MergerMode> { Text = "Per code, per corridor",           Value = MergerMode.PerCodePerCorridor },
                new Choice<MergerMode> { Text = "All codes per corridor",           Value = MergerMode.AllCodesPerCorridor },
                new Choice<MergerMode> { Text = "Per code across corridors",        Value = MergerMode.PerCodeAllCorridors },
                new Choice<MergerMode> { Text = "All codes, all corridors",         Value = MergerMode.AllCodesAllCorridors },
            }, 0);
            _cmbBlock = AddOption(options, 2, "Block", new[]
            {
                new Choice<BlockMode> { Text = "No block",                          Value = BlockMode.NoBlock },
                new Choice<BlockMode> { Text = "Per corridor",                      Value = BlockMode.PerCorridor },
                new Choice<BlockMode> { Text = "Per corridor, with codes",          Value = BlockMode.PerCorridorWithCodes },
                new Choice<BlockMode> { Text = "All corridors",                     Value = BlockMode.AllCorridors },
                new Choice<BlockMode> { Text = "All corridors, with codes",         Value = BlockMode.AllCorridorsWithCodes },
            }, 0);
            var layerChoices = new[]
            {
                new Choice<CorridorLayerMode> { Text = "By corridor",               Value = CorridorLayerMode.ByCorridor },
                new Choice<CorridorLayerMode> { Text = "By code",                   Value = CorridorLayerMode.ByCode },
                new Choice<CorridorLayerMode> { Text = "By corridor and code",      Value = CorridorLayerMode.ByCorridorAndCode },
                new Choice<CorridorLayerMode> { Text = "Single layer",              Value = CorridorLayerMode.SingleLayer },
            };
            // `FindIndex` returns -1 when the stored layer mode is not in the list, and `Math.Max`
            // turns that into 0, which is "By corridor".
            _cmbLayer = AddOption(options, 3, "Layers", layerChoices,
                Math.Max(0, Array.FindIndex(layerChoices, x => x.Value == _state.CorridorLayerMode)));
            // Attached after `AddOption` has set the initial index, so building the combo does not
            // write back to the store.
            _cmbLayer.SelectedIndexChanged += (s, e) => _state.CorridorLayerMode = ((Choice<CorridorLayerMode>)_cmbLayer.SelectedItem).Value;

            _chkPropertyData = new CheckBox
            {
                Text = "Property data", Dock = DockStyle.Fill, Checked = _state.IsPropertyDataEnabled,
                ForeColor = TextMain, BackColor = CardBg
            };
            // Writes the check box value straight to the store, as the layer combo does.
            _chkPropertyData.CheckedChanged += (s, e) => _state.IsPropertyDataEnabled = _chkPropertyData.Checked;
            var btnConfigure = new GoldButton { Text = "Configure...", Style = GoldButtonStyle.Outline, Dock = DockStyle.Left, Width = Sc(110) };
            btnConfigure.Click += (s, e) => ConfigurePropertyData();
            var configureHost = new Panel { Dock = DockStyle.Fill, BackColor = CardBg, Padding = new Padding(0, Sc(3), 0, Sc(3)) };
            configureHost.Controls.Add(btnConfigure);
            options.Controls.Add(_chkPropertyData, 0, 4);
            options.Controls.Add(configureHost, 1, 4);
            optionCard.Controls.Add(options);
            root.Controls.Add(optionCard, 0, 3);

            // ── Export buttons ──────────────────────
            var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Theme.BgBase };
            for (int i = 0; i < 3; i++) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            var btnCorridors = new GoldButton { Text = "Corridors", Style = GoldButtonStyle.Outline, Dock = DockStyle.Fill, Margin = new Padding(Sc(3), Sc(8), Sc(3), Sc(8)) };
            var btnSurfaces  = new GoldButton { Text = "Surfaces",  Style = GoldButtonStyle.Outline, Dock = DockStyle.Fill, Margin = new Padding(Sc(3), Sc(8), Sc(3), Sc(8)) };
            var btnBoth      = new GoldButton { Text = "Export All", Style = GoldButtonStyle.Filled, Dock = DockStyle.Fill, Margin = new Padding(Sc(3), Sc(8), Sc(3), Sc(8)) };
            btnCorridors.Click += (s, e) => Export(true, false);
            btnSurfaces.Click  += (s, e) => Export(false, true);
            // The flags choose corridors, surfaces or both; Export All may share one progress
            // window between them.
            btnBoth.Click      += (s, e) => Export(true, true);
            buttons.Controls.Add(btnCorridors, 0, 0);
            buttons.Controls.Add(btnSurfaces, 1, 0);
            buttons.Controls.Add(btnBoth, 2, 0);
            root.Controls.Add(buttons, 0, 4);

            _state.SelectionCleared += () =>
            {
                // Exceptions are logged rather than passed back into the store's event.
                try { ShowState(); } catch (Exception ex) { Commands.WriteLog("SelectionCleared", ex); }
            };

            // The first fill uses whatever the store already holds; drawing data is loaded by
            // `SafeRefreshFromActiveDrawing`.
            ShowState();
        }

        private static RoundedPanel MakeCard()
        {
            return new RoundedPanel
            {
                Dock = DockStyle.Fill, BackColor = CardBg, CornerRadius = Sc(8),
                BorderColor = Color.FromArgb(70, Theme.Gold.R, Theme.Gold.G, Theme.Gold.B),
                Padding = new Padding(Sc(8), Sc(4), Sc(8), Sc(6)), Margin = new Padding(0, Sc(4), 0, Sc(4))
            };
        }

        private static ComboBox AddOption<T>(TableLayoutPanel table, int row, string label, Choice<T>[] choices, int selected)
        {
            table.Controls.Add(new Label
            {
                Text = label, Dock = DockStyle.Fill, ForeColor = TextMain, BackColor = CardBg,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, row);
            // `DropDownList` blocks typed text, so once an index is set, `SelectedItem` is one of
            // the given `Choice<T>` items, which the `Selected*` casts rely on.
            var combo = new ComboBox
            {
                Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                BackColor = CellBg, ForeColor = Theme.Gold
            };
            combo.Items.AddRange(choices);
            // `selected` must be a valid index into `choices`; an index out of range throws here.
            combo.SelectedIndex = selected;
            table.Controls.Add(combo, 1, row);
            return combo;
        }

        private ExportMode SelectedExportMode => ((Choice<ExportMode>)_cmbOutput.SelectedItem).Value;
        private MergerMode SelectedMergerMode => ((Choice<MergerMode>)_cmbMerge.SelectedItem).Value;
        private BlockMode SelectedBlockMode   => ((Choice<BlockMode>)_cmbBlock.SelectedItem).Value;

        private IWin32Window DialogOwner => (IWin32Window)_owner ?? FindForm();

        public void SetExportOwner(Form owner)
        {
            _owner = owner;
            // The export service gets the same owner, so its windows and the palette's dialogs
            // share a parent.
            _export.SetOwner(owner);
        }

        // ── Refresh ─────────────────────────────────
        public void SafeRefreshFromActiveDrawing()
        {
            try
            {
                // Guards against a refresh that reaches a control that has already been disposed.
                if (IsDisposed) return;

                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                // Going from no document to a document, or the reverse, also counts as a change
                // and clears the stored data.
                if (!ReferenceEquals(doc, _lastDoc))
                {
                    // Another drawing: its handles mean other objects.
                    _state.ClearDrawingData();
                    _data.ClearCache();
                    _lastDoc = doc;
                }

                // With no active document, the cleared state is still shown, so the palette
                // empties.
                if (doc != null)
                {
                    _data.RefreshFromDrawing(doc);
                }

                ShowState();
            }
            catch (Exception ex)
            {
                Commands.WriteLog("SafeRefreshFromActiveDrawing", ex);
            }
        }

        private void ShowState()
        {
            // Corridor rows are real controls rebuilt each time, while surfaces go to the virtual
            // list together with callbacks for a single check, the all check, per-surface depth
            // text keyed by handle, and the global depth text.
            BuildCorridorRows();
            _surfaceList.SetRows(_state.Surfaces, OnSurfaceCheck, OnAllSurfacesCheck,
                (s, text) => _state.SetSurfaceLocalDepthText(s.ObjectIdHandle, text),
                text => _state.GlobalSurfaceDepthText = text);
            _surfaceList.GlobalDepth = _state.GlobalSurfaceDepthText;
            _surfaceList.RefreshSelection();
        }

        // ── Corridors ───────────────────────────────
        private void BuildCorridorRows()
        {
            // Old rows are disposed before `Clear`, which removes controls without disposing them;
            // `ToList` copies the collection because disposing a child removes it from `Controls`
            // during the loop.
            _corridorRows.SuspendLayout();
            foreach (var old in _corridorRows.Controls.Cast<Control>().ToList())
                old.Dispose();
            _corridorRows.Controls.Clear();

            int rowH = Sc(28), cellW = Sc(50), y = 0;
            // A minimum width of `Sc(300)` leaves room for the check box and five code cells; in a
            // narrower panel, `AutoScroll` lets the rows scroll sideways.
            int width = Math.Max(Sc(300), _corridorRows.ClientSize.Width);
            foreach (var corridor in _state.Corridors.OrderBy(x => x.DisplayName))
            {
                var item = corridor;
                var row = new Panel { Bounds = new Rectangle(0, y, width, rowH), BackColor = CardBg, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
                var chk = new CheckBox
                {
                    Text = item.DisplayName, Checked = item.Selected, AutoEllipsis = true,
                    Bounds = new Rectangle(0, 0, width - 5 * (cellW + Sc(2)), rowH),
                    Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
                    ForeColor = TextMain, BackColor = CardBg, Tag = item
                };
                chk.CheckedChanged += (s, e) =>
                {
                    if (_syncing) return;
                    // When the selection is refused, the box is reset to the item's real state
                    // under `_syncing`, so this reset does not call `SetCorridorSelected` again.
                    if (!SetCorridorSelected(item, chk.Checked))
                    {
                        _syncing = true;
                        chk.Checked = item.Selected;
                        _syncing = false;
                    }
                };
                row.Controls.Add(chk);

                // Each row has five code slots, aligned to the right edge; at 96 DPI with width
                // 300, slot 0 starts at 300 − 5 × 52 = 40 and slot 4 at 248.
                for (int slot = 0; slot < 5; slot++)
                {
                    // The slot number is copied so each cell's click handler opens the picker for
                    // its own slot.
                    int index = slot;
                    string code = item.GetCodeCellText(index);
                    // A blank slot shows a dimmed "codes" placeholder instead of a code.
                    bool empty = string.IsNullOrWhiteSpace(code);
                    var cell = new Label
                    {
                        Text = empty ? "codes" : code, AutoEllipsis = true, Cursor = Cursors.Hand,
                        Bounds = new Rectangle(width - (5 - index) * (cellW + Sc(2)), Sc(3), cellW, rowH - Sc(6)),
                        Anchor = AnchorStyles.Right | AnchorStyles.Top,
                        TextAlign = ContentAlignment.MiddleCenter, BackColor = CellBg,
                        ForeColor = empty ? TextDim : Theme.Gold, Font = CellFont
                    };
                    cell.Click += (s, e) => PickCorridorCode(item, index);
                    row.Controls.Add(cell);
                }

                _corridorRows.Controls.Add(row);
                y += rowH;
            }

            _corridorRows.ResumeLayout();

            // The header box is set under `_syncing` after the rebuild, so it reflects the store
            // without starting a select-all.
            _syncing = true;
            _chkAllCorridors.Checked = _state.AreAllCorridorsSelected();
            _syncing = false;
        }

        /// <summary>A corridor's check box; false when refused (trial limit).</summary>
        private bool SetCorridorSelected(CorridorItem item, bool selected)
        {
            // The limit is checked only when an unselected corridor is being turned on; unchecking
            // is never refused.
            if (selected && !item.Selected && !WithinTrialLimit(1))
                return false;

            item.Selected = selected;
            // The item and the store are both updated so that the rows and the store agree.
            _state.SetCorridorSelected(item.ObjectIdHandle, selected);

            _syncing = true;
            _chkAllCorridors.Checked = _state.AreAllCorridorsSelected();
            _syncing = false;
            return true;
        }

        /// <summary>
        /// An `async void` handler, so the `try` block logs any failure after the await instead of
        /// letting it escape.
        /// </summary>
        private async void OnAllCorridorsCheck(bool value)
        {
            try
            {
                if (value)
                {
                    // Both the license check and the trial limit must pass; the limit counts the
                    // corridors not yet selected. For example, on trial with 2 items selected and
                    // 4 corridors unselected, 2 + 4 = 6 > 5, so the request is refused.
                    bool allowed = await Commands.CanSelectAllWithLicenseCheckAsync(DialogOwner)
                                   && WithinTrialLimit(_state.Corridors.Count(x => !x.Selected));
                    if (!allowed)
                    {
                        // The user's click left the header box checked, so rebuilding resets it to
                        // what the store actually holds.
                        BuildCorridorRows();
                        return;
                    }
                }

                // Unchecking all skips both checks.
                _state.SetAllCorridorsChecked(value);
                BuildCorridorRows();
            }
            catch (Exception ex)
            {
                Commands.WriteLog("SelectAllCorridors", ex);
            }
        }

        internal void PickGlobalCodes()
        {
            try
            {
                CloseActivePicker();
                // The picker offers only the codes common to every corridor; a false return means
                // the user cancelled and nothing changes.
                var common = _data.GetCommonShapeCodesAcrossAllCorridors();
                if (!CodesPickerDialog.ShowFollowing(DialogOwner, "Codes for all corridors", common,
                        _state.GlobalCodes ?? Array.Empty<string>(), out var selected, out var cleared, ref _activePicker))
                    return;

                // A clear request wins over any selection, and a null selection is stored as an
                // empty array.
                _state.GlobalCodes = cleared ? Array.Empty<string>() : (selected ?? Array.Empty<string>());
                _state.ReplaceCorridors(_state.Corridors);
                BuildCorridorRows();
            }
            catch (Exception ex)
            {
                Commands.WriteLog("PickGlobalCodes", ex);
            }
        }

        internal void PickCorridorCode(CorridorItem item, int slot)
        {
            try
            {
                CloseActivePicker();
                var codes = _data.GetShapeCodesForCorridor(item.ObjectIdHandle);
                string current = item.GetCodeCellText(slot);
                // The title shows the slot as 1-based: slot 0 appears as "code 1".
                if (!SingleCodePickerDialog.ShowFollowing(DialogOwner, item.DisplayName + " - code " + (slot + 1), codes,
                        current, out var selected, ref _activePicker))
                    return;

                // Start from what the row shows, so the other slots stay as they are.
                var local = _state.GetCorridorLocalCodes5OrEmpty(item.ObjectIdHandle,
                    (string[])(item.CachedDisplayCodes ?? item.LocalCodes)?.Clone());
                // The array was cloned above, so writing this slot does not alter the item's own
                // arrays before the store receives the new set; a null pick empties the slot.
                local[slot] = selected ?? "";
                _state.SetCorridorLocalCodes(item.ObjectIdHandle, local);
                _state.ReplaceCorridors(_state.Corridors);
                BuildCorridorRows();
            }
            catch (Exception ex)
            {
                Commands.WriteLog("PickCorridorCode", ex);
            }
        }

        private void CloseActivePicker()
        {
            try
            {
                // Errors while closing are ignored, and the field is reset either way so a stale
                // form is not reused.
                if (_activePicker != null && !_activePicker.IsDisposed && _activePicker.Visible)
                    _activePicker.Close();
            }
            catch { }
            _activePicker = null;
        }

        // ── Surfaces ────────────────────────────────
        internal void OnSurfaceCheck(SurfaceItem item, bool selected)
        {
            // The same trial rule as for corridors; a refused check returns without changing the
            // item or the store.
            if (selected && !item.Selected && !WithinTrialLimit(1))
                return;

            item.Selected = selected;
            _state.SetSurfaceSelected(item.ObjectIdHandle, selected);
        }

        private async void OnAllSurfacesCheck(bool value)
        {
            try
            {
                if (value)
                {
                    bool allowed = await Commands.CanSelectAllWithLicenseCheckAsync(DialogOwner)
                                   && WithinTrialLimit(_state.Surfaces.Count(x => !x.Selected));
                    if (!allowed)
                    {
                        // On refusal, the list redraws its check marks from the items, undoing the
                        // user's click.
                        _surfaceList.RefreshSelection();
                        return;
                    }
                }

                _state.SetAllSurfacesChecked(value);
                // The store is updated first, then the list is told to apply the new value to its
                // rows.
                _surfaceList.StartCascade(value);
            }
            catch (Exception ex)
            {
                Commands.WriteLog("SelectAllSurfaces", ex);
            }
        }

        // ── Trial limit ─────────────────────────────
        /// <summary>On the trial plan at most <see cref="TrialMaxItems"/> corridors and surfaces in all may be selected.</summary>
        private bool WithinTrialLimit(int adding)
        {
            string plan = null;
            // A missing plan or a failed read leaves `plan` null, which counts as not trial, so no
            // limit applies.
            try { plan = LicenseManager.Current?.Plan; } catch { }
            // The comparison trims the text and ignores case, so " Trial " also counts as trial.
            if (!string.Equals((plan ?? "").Trim(), "trial", StringComparison.OrdinalIgnoreCase))
                return true;

            int selected = _state.Corridors.Count(x => x.Selected) + _state.Surfaces.Count(x => x.Selected);
            // For example, with 3 corridors and 2 surfaces selected, adding 1 gives 6 > 5, so the
            // dialog is shown and the request is refused.
            if (selected + adding <= TrialMaxItems)
                return true;

            // A failure to show the dialog is ignored, so the refusal is still returned.
            try { TrialLimitDialog.Show(DialogOwner, null); } catch { }
            return false;
        }

        // ── Property data ───────────────────────────
        internal void ConfigurePropertyData()
        {
            try
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                List<PropertySetDefinitionItem> defs;
                // The document is locked only while the built-in definitions are ensured and read;
                // the dialog opens after the lock is released.
                using (doc.LockDocument())
                {
                    CorridorPropertySetBootstrapService.EnsureBuiltInDefinitions(doc.Database);
                    defs = PropertyDataDialog.ReadDefinitions(doc.Database);
                }

                using var dlg = new PropertyDataDialog(defs,
                    _state.IsPropertyDataConfirmed ? _state.SelectedPropertySetDefinitions : null);
                if (dlg.ShowDialog(DialogOwner) != DialogResult.OK) return;

                _state.SelectedPropertySetDefinitions = dlg.SelectedDefinitions;
                // Set only on OK, so cancelling keeps the previous confirmation state.
                _state.IsPropertyDataConfirmed = true;
            }
            catch (Exception ex)
            {
                Commands.WriteLog("ConfigurePropertyData", ex);
            }
        }

        // ── Export ──────────────────────────────────
        internal void Export(bool corridors, bool surfaces)
        {
            try
            {
                // Nothing is exported unless `CanExport` allows it.
                if (!Commands.CanExport()) return;

                var mode = SelectedExportMode;
                string folder = null;
                // A folder is needed only for new-drawing or separate-file output; cancelling the
                // prompt aborts the export. For the current drawing, `folder` stays null.
                if (mode == ExportMode.NewDrawing || mode == ExportMode.SeparateFiles)
                {
                    folder = _export.PromptFolder();
                    if (string.IsNullOrWhiteSpace(folder)) return;
                }

                int selectedCorridors = _state.Corridors.Count(c => c.Selected), selectedSurfaces = _state.Surfaces.Count(s => s.Selected);
                // A shared progress window opens only when both kinds are requested and both have
                // selections; with 3 corridors and 2 surfaces, its total is 5. Otherwise null is
                // passed.
                var sharedWin = corridors && surfaces && selectedCorridors > 0 && selectedSurfaces > 0
                    ? _export.OpenSharedProgressWindow("Exporting...", selectedCorridors + selectedSurfaces) : null;

                if (corridors)
                    _export.ExportCorridors(folder, mode, CorridorSolidMode.PerCode, SelectedBlockMode, SelectedMergerMode, ExportOutputMode.Dwg, sharedWin);

                if (surfaces)
                {
                    var failed = _export.ExportSurfaces(folder, mode, sharedWin);
                    // When surfaces fail, the shared window is marked done by
                    // `ResolveFailedSurfaces` rather than here.
                    if (failed != null && failed.Count > 0)
                        ResolveFailedSurfaces(failed, folder);
                    else
                        sharedWin?.MarkDone(success: true);
                }
            }
            catch (Exception ex)
            {
                Commands.WriteLog("Export", ex);
            }
        }

        /// <summary>
        /// Walks through three dialogs in order: which failed surfaces to retry, solid or surface
        /// output, and the grid size. Cancelling any step returns, and the `finally` block still
        /// marks the progress window done as a success.
        /// </summary>
        private void ResolveFailedSurfaces(List<FailedSurfaceInfo> failed, string folder)
        {
            // The progress window from the corridor and surface export is reused; a new one, sized
            // to the chosen count, opens only if it is gone.
            var win = _export.CurrentProgressWindow;
            bool failedToExport = false;
            try
            {
                List<FailedSurfaceInfo> chosen;
                using (var dlg = new FailedSurfacesDialog(failed))
                {
                    if (dlg.ShowDialog(DialogOwner) != DialogResult.OK) return;
                    chosen = dlg.SelectedItems;
                }
                if (chosen == null || chosen.Count == 0) return;

                bool asSolid;
                using (var typeDlg = new ExportTypeDialog())
                {
                    if (typeDlg.ShowDialog(DialogOwner) != DialogResult.OK) return;
                    asSolid = typeDlg.ExportAsSolid;
                }

                double gridSize;
                using (var sizeDlg = new TileSizeDialog())
                {
                    if (sizeDlg.ShowDialog(DialogOwner) != DialogResult.OK) return;
                    gridSize = sizeDlg.GridSize;
                }

                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                if (win == null || win.IsDisposed)
                    win = _export.OpenSharedProgressWindow("Exporting Surfaces...", chosen.Count);

                using (doc.LockDocument())
                {
                    foreach (var info in chosen)
                    {
                        string outPath = info.SuggestedOutPath;
                        // Without a suggested path, the file goes into the export folder; the
                        // folder is prompted for once and kept in `folder` for the items that
                        // follow.
                        if (string.IsNullOrWhiteSpace(outPath))
                        {
                            if (string.IsNullOrWhiteSpace(folder))
                                folder = _export.PromptFolder();
                            // If the prompt is cancelled, the loop stops and the remaining chosen
                            // surfaces are skipped.
                            if (string.IsNullOrWhiteSpace(folder)) break;
                            // The display name is cleaned for use as a file name, with "Surface"
                            // passed as the fallback.
                            outPath = Path.Combine(folder, NameSanitizer.CleanFileName(info.DisplayName, "Surface") + ".dwg");
                        }

                        if (asSolid)
                            _export.ExportSurfaceAsSolid(doc.Database, info, outPath, gridSize, win);
                        else
                            _export.ExportSurfaceAsSurface(doc.Database, info, outPath, gridSize, win);
                    }
                }
            }
            catch
            {
                // The flag makes the `finally` block report a failure, and the rethrow lets the
                // exception reach `Export`, which logs it.
                failedToExport = true;
                throw;
            }
            finally
            {
                // Marking the window done is guarded, so a failure there cannot replace the
                // original exception.
                try { if (win != null && !win.IsDisposed) win.MarkDone(success: !failedToExport); } catch { }
            }
        }
    }
}
