/*
 * Draws a scrollable, owner-painted list of surfaces in which each row is a rounded card with a
 * checkbox, an optional icon, a name and a depth value. A fixed header row holds an "All" checkbox
 * and a global depth box. SetRows loads the rows and stores four callbacks, and mouse handlers
 * hit-test the same rectangles that the paint code draws. Selection is read back from each
 * SurfaceItem.Selected, so the callbacks decide what is checked. Depth edits use a TextBox placed
 * off-screen whose text the paint code draws into the card. Edits are committed on Enter, Escape,
 * focus loss or before another edit starts, and a global commit overwrites every row not edited
 * individually.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ExportSolidPlugin.Models;

namespace ExportSolidPlugin.Palette
{
    /// <summary>
    /// Lista virtual dibujada a mano con rows redondeadas, estilo ExportNesting.
    /// Cada row: checkbox + nombre + caja depth editable.
    /// El header tiene "✓ All" para todas las filas y una caja global de depth.
    /// </summary>
    internal sealed class VirtualSurfaceList : Control
    {
        /// <summary>
        /// Rows in display order, sorted by DisplayName in SetRows; the list index is also the key
        /// used by _userModifiedDepthRows and _activeDepthRow.
        /// </summary>
        private readonly List<RowData> _rows = new List<RowData>();
        /// <summary>
        /// Index of the row under the mouse, or -1 when the mouse is over the header or outside
        /// every row.
        /// </summary>
        private int _hoverRow = -1;
        /// <summary>
        /// Pixels of content scrolled off the top; screen y of a row is its Bounds.Y minus this
        /// value, and RecalcLayout clamps it to 0..(_totalH - ClientSize.Height).
        /// </summary>
        private int _scrollY;
        /// <summary>
        /// Content height including the header: with the defaults (40 header, 72 rows, no gap) ten
        /// rows give 40 + 720 = 760.
        /// </summary>
        private int _totalH;
        private bool _hoverChk = false;
        private bool _allChecked = false;
        private bool _hoverAllChk = false;
        private bool _hoverGlobalDepth = false;
        private ToolTip _tooltip = null;

        /// <summary>
        /// Text shown in the header depth box and drawn as the fallback in any row whose own depth
        /// text is empty.
        /// </summary>
        private string _globalDepth = "0";

        /// <summary>
        /// The single row depth editor while one is open; at most one row editor and one global
        /// editor exist, because each Show method commits both before opening.
        /// </summary>
        private TextBox _activeDepthBox = null;
        private TextBox _globalDepthBox = null;
        private int _activeDepthRow = -1;

        /// <summary>
        /// Set by the editor's TextChanged handler; CommitActiveDepth writes a value back only when
        /// this is true, so opening and closing a box without typing changes nothing.
        /// </summary>
        private bool _activeDepthUserTyped = false;
        /// <summary>
        /// Indices of rows whose depth was typed individually; CommitGlobalDepth skips them. A row
        /// leaves the set when its own depth is cleared, and SetRows empties the set because
        /// indices then refer to new rows.
        /// </summary>
        private readonly HashSet<int> _userModifiedDepthRows = new HashSet<int>();

        private Timer _animTimer = null;
        private int _animIdx = 0;
        private bool _animTarget = false;
        /// <summary>
        /// Interval between rows in StartCascade; each tick changes one row, so N rows finish after
        /// about N+1 ticks.
        /// </summary>
        private const int ANIM_DELAY_MS = 35;

        /// <summary>
        /// Callbacks stored by SetRows; each is invoked with null-conditional calls, so a null
        /// callback is skipped.
        /// </summary>
        private Action<SurfaceItem, bool> _onCheck;
        private Action<bool> _onAllCheck;
        private Action<SurfaceItem, string> _onDepthChanged;
        private Action<string> _onGlobalDepthChanged;

        public int RowHeight { get; set; } = 72;
        public int RowGap { get; set; } = 0;

        private const int CHK_SIZE_BASE = 20;
        /// <summary>
        /// Checkbox side in pixels, scaled from 20 by the screen's horizontal DPI: 96 DPI gives 20
        /// and 144 DPI gives 30. It is recomputed from a screen Graphics on every access, and if
        /// that throws, the unscaled 20 is used.
        /// </summary>
        private static int CHK_SIZE
        {
            get
            {
                try
                {
                    using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                    {
                        return (int)Math.Round(CHK_SIZE_BASE * g.DpiX / 96f);
                    }
                }
                catch
                {
                    return CHK_SIZE_BASE;
                }
            }
        }
        /// <summary>
        /// Width of the checkbox column; the checkbox is centred in it and a vertical separator is
        /// drawn at its right edge in both the header and the rows.
        /// </summary>
        public int CheckColW { get; set; } = 44;
        public int HeaderHeight { get; set; } = 40;
        private int HEADER_H => HeaderHeight;

        /// <summary>
        /// Width of every depth box, centred in an 88-pixel column at the right edge of the card;
        /// DEPTH_PAD is the left and right inset of the header and the cards.
        /// </summary>
        private const int DEPTH_W = 72;
        private const int DEPTH_PAD = 4;

        private Font _fontName   = null;
        private Font _fontDepth  = null;
        private Font _fontHeader = null;
        public Image IconSurface { get; set; }

        public VirtualSurfaceList()
        {
            // Enables full owner painting with double buffering, and makes every resize repaint
            // the whole control rather than only the newly exposed area.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw, true);
            BackColor = Theme.BgBase;
            _fontName   = new Font("Segoe UI", 11.5f, FontStyle.Bold);
            _fontDepth  = new Font("Segoe UI", 9f);
            _fontHeader = new Font("Segoe UI", 9f);

            _tooltip = new ToolTip
            {
                InitialDelay = 400,
                ReshowDelay  = 200,
                ShowAlways   = true
            };
        }

        /// <summary>
        /// Read-only view of the list, although the RowData objects themselves stay mutable.
        /// </summary>
        public IReadOnlyList<RowData> Rows => _rows;

        /// <summary>Depth global actual, para tabs que lo necesiten.</summary>
        public string GlobalDepth
        {
            get => _globalDepth;
            // A null value is stored as "0". Setting this only changes what is drawn in the header
            // and in rows without their own depth; unlike committing the header box, it writes to
            // no surface.
            set { _globalDepth = value ?? "0"; Invalidate(); }
        }

        /// <summary>
        /// Inicializa/reemplaza las filas. Cada SurfaceItem trae su LocalDepthText
        /// ya prellenado desde SurfaceNamingService.
        ///
        /// onCheck(surface, bool)  — checkbox individual
        /// onAllCheck(bool)        — "✓ All" en el header
        /// onDepthChanged(surface, string) — caja depth individual
        /// onGlobalDepthChanged(string)    — caja depth global
        /// </summary>
        public void SetRows(List<SurfaceItem> surfaces,
                             Action<SurfaceItem, bool> onCheck,
                             Action<bool> onAllCheck,
                             Action<SurfaceItem, string> onDepthChanged,
                             Action<string> onGlobalDepthChanged)
        {
            // The callbacks are replaced before the pending edits are committed, so an edit still
            // open from the previous rows is reported through the new callbacks while _rows still
            // holds the old rows.
            _onCheck              = onCheck;
            _onAllCheck           = onAllCheck;
            _onDepthChanged       = onDepthChanged;
            _onGlobalDepthChanged = onGlobalDepthChanged;

            StopAnim();
            CommitActiveDepth();
            CommitGlobalDepth();

            _rows.Clear();
            _scrollY = 0;
            _userModifiedDepthRows.Clear();

            int index = 0;
            // Rows are sorted by DisplayName, and IsEven alternates on the sorted position, so the
            // light and dark cards stay in strict alternation.
            foreach (var s in surfaces.OrderBy(x => x.DisplayName))
            {
                _rows.Add(new RowData
                {
                    Surface    = s,
                    IsEven     = (index % 2 == 0),
                    IsSelected = s.Selected
                });
                index++;
            }
            RecalcLayout();
            Invalidate();
        }

        /// <summary>Selecciona o deselecciona todas las filas SIN animación.</summary>
        public void SetAllChecked(bool v)
        {
            // Any running cascade is stopped first so its timer cannot overwrite the new state.
            // This sets Surface.Selected directly and does not invoke the per-row check callback.
            StopAnim();
            _allChecked = v;
            foreach (var row in _rows)
            {
                row.IsSelected = v;
                row.Surface.Selected = v;
            }
            Invalidate();
        }

        /// <summary>
        /// Anima la selección/deselección fila por fila desde la primera hasta la última.
        /// </summary>
        public void StartCascade(bool target, Action onDone = null)
        {
            StopAnim();
            // The header checkbox flips at once while the rows follow one per tick. If another
            // cascade or SetAllChecked cancels this one, the rows already changed stay changed and
            // onDone is never called.
            _allChecked = target;
            _animTarget = target;
            _animIdx = 0;

            // With no rows, onDone runs synchronously and no timer is created.
            if (_rows.Count == 0) { onDone?.Invoke(); return; }

            _animTimer = new Timer { Interval = ANIM_DELAY_MS };
            _animTimer.Tick += (s, e) =>
            {
                // The tick after the last row is changed stops the timer and calls onDone, so with
                // 3 rows onDone runs on the fourth tick, about 140 ms after the start.
                if (_animIdx >= _rows.Count)
                {
                    StopAnim();
                    onDone?.Invoke();
                    return;
                }

                var row = _rows[_animIdx];
                row.IsSelected         = _animTarget;
                row.Surface.Selected   = _animTarget;
                _animIdx++;

                Invalidate();
            };
            _animTimer.Start();
        }

        private void StopAnim()
        {
            if (_animTimer == null) return;
            _animTimer.Stop();
            _animTimer.Dispose();
            _animTimer = null;
        }

        /// <summary>
        /// Re-reads Selected from every SurfaceItem after outside code has changed them, then sets
        /// "All" checked only when the list is non-empty and every row is selected.
        /// </summary>
        public void RefreshSelection()
        {
            foreach (var row in _rows)
                row.IsSelected = row.Surface.Selected;
            _allChecked = _rows.Count > 0 && _rows.All(r => r.IsSelected);
            Invalidate();
        }

        /// <summary>
        /// Assigns each row its Bounds in content coordinates, starting below the header: row i has
        /// y = HEADER_H + i * (RowHeight + RowGap). It then clamps _scrollY, so shrinking the
        /// control or the list cannot leave the view scrolled past the end.
        /// </summary>
        private void RecalcLayout()
        {
            // Width is held to at least 10 so rows keep a positive width before the control has
            // been sized.
            int w = Math.Max(10, Width);
            int y = HEADER_H;
            for (int i = 0; i < _rows.Count; i++)
            {
                _rows[i].Bounds = new Rectangle(0, y, w, RowHeight);
                y += RowHeight + RowGap;
            }
            _totalH = y;

            int max = Math.Max(0, _totalH - ClientSize.Height);
            _scrollY = Math.Max(0, Math.Min(max, _scrollY));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            RecalcLayout();
            RepositionActiveDepthBox();
            RepositionGlobalDepthBox();
            Invalidate();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The layout pass is posted through BeginInvoke, so it runs from the message queue
            // after handle creation returns instead of during it.
            BeginInvoke(new Action(() =>
            {
                RecalcLayout();
                Invalidate();
            }));
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                RecalcLayout();
                Invalidate();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Each wheel event scrolls a fixed 60 pixels whatever the size of Delta; a positive
            // delta (wheel away from the user) moves toward the top.
            int delta = e.Delta > 0 ? -60 : 60;
            int maxScroll = Math.Max(0, _totalH - ClientSize.Height);
            int newY = Math.Max(0, Math.Min(maxScroll, _scrollY + delta));
            // When the clamp leaves the position unchanged, as at either end of the list, nothing
            // is recomputed or repainted.
            if (newY == _scrollY) return;
            _scrollY = newY;
            RecalcLayout();
            RepositionActiveDepthBox();
            Invalidate();
        }

        /// <summary>
        /// Must match the checkbox position in DrawHeader: with HEADER_H 40, CheckColW 44 and a
        /// 20-pixel box it is at x = 4 + 12 = 16 and y = 3 + (34 - 20) / 2 = 10.
        /// </summary>
        private Rectangle AllChkBounds()
        {
            int pad  = 3;
            int rh   = HEADER_H - pad * 2;
            int x    = DEPTH_PAD + (CheckColW - CHK_SIZE) / 2;
            int y    = pad + (rh - CHK_SIZE) / 2;
            return new Rectangle(x, y, CHK_SIZE, CHK_SIZE);
        }

        /// <summary>
        /// Mirrors the header depth box in DrawHeader. For a 300-pixel-wide control, w = 292, and x
        /// = 4 + 292 - 88 + 8 = 216, giving a 72 by 26 box at y = 7.
        /// </summary>
        private Rectangle GlobalDepthBounds()
        {
            int pad = 3;
            int w   = Width - DEPTH_PAD * 2;
            int rh  = HEADER_H - pad * 2;
            int colW = 88;

            return new Rectangle(DEPTH_PAD + w - colW + (colW - DEPTH_W) / 2, pad + 4, DEPTH_W, rh - 8);
        }

        /// <summary>
        /// Mirrors the depth box drawn by DrawRow, converting the row's content y to screen y with
        /// _scrollY. With a 72-pixel row the box starts 7 pixels below the row top and is 58 pixels
        /// high.
        /// </summary>
        private Rectangle DepthBoxBounds(int ri)
        {
            int top = _rows[ri].Bounds.Y - _scrollY;
            int h   = _rows[ri].Bounds.Height;
            int x   = DEPTH_PAD;
            int y   = top + 3;
            int rh  = h - 6;
            int w   = Width - DEPTH_PAD * 2;
            int colW = 88;

            return new Rectangle(x + w - colW + (colW - DEPTH_W) / 2, y + 4, DEPTH_W, rh - 8);
        }

        /// <summary>
        /// Linear scan in screen coordinates; returns -1 for a y inside a RowGap, below the last
        /// row, or before any rows exist.
        /// </summary>
        private int HitRow(int y)
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                int top = _rows[i].Bounds.Y - _scrollY;
                int rh  = _rows[i].Bounds.Height;
                if (y >= top && y < top + rh) return i;
            }
            return -1;
        }

        /// <summary>
        /// The hit area runs 4 pixels past the right edge of the drawn checkbox. Its vertical range
        /// is centred on the full row height, as in DrawRow, so at 96 DPI a row whose top is at
        /// screen y 40 accepts x 16..40 and y 66..86.
        /// </summary>
        private bool HitChk(int ri, int px, int py)
        {
            int top = _rows[ri].Bounds.Y - _scrollY;
            int rh  = _rows[ri].Bounds.Height;
            int x   = DEPTH_PAD + (CheckColW - CHK_SIZE) / 2;
            int y   = top + (rh - CHK_SIZE) / 2;
            return px >= x && px <= x + CHK_SIZE + 4 && py >= y && py <= y + CHK_SIZE;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            bool isHeaderRow = (e.Y < HEADER_H);
            bool hAll        = isHeaderRow && AllChkBounds().Contains(e.X, e.Y);
            bool hGlobal     = isHeaderRow && GlobalDepthBounds().Contains(e.X, e.Y);
            int  hRow        = isHeaderRow ? -1 : HitRow(e.Y);
            bool hChk        = hRow >= 0 && HitChk(hRow, e.X, e.Y);

            // State and tooltip are updated only when some hover flag changes, so ordinary mouse
            // movement inside one region does not repaint.
            if (hAll != _hoverAllChk || hRow != _hoverRow || hChk != _hoverChk || hGlobal != _hoverGlobalDepth)
            {
                _hoverAllChk     = hAll;
                _hoverGlobalDepth = hGlobal;
                _hoverRow        = hRow;
                _hoverChk        = hChk;
                Cursor = (hAll || hChk || hGlobal) ? Cursors.Hand : Cursors.Default;

                if (hGlobal)
                    _tooltip?.SetToolTip(this, "Set depth for all surfaces");
                else
                    _tooltip?.SetToolTip(this, "");

                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hoverAllChk = false;
            _hoverGlobalDepth = false;
            _hoverRow    = -1;
            _hoverChk    = false;
            _tooltip?.SetToolTip(this, "");
            Cursor = Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;

            if (e.Y < HEADER_H)
            {
                if (AllChkBounds().Contains(e.X, e.Y))
                {
                    // Only the callback is told the new value; this method does not set
                    // _allChecked. The header changes when the callback calls SetAllChecked,
                    // StartCascade or RefreshSelection.
                    bool next = !_allChecked;
                    _onAllCheck?.Invoke(next);
                    Invalidate();
                }
                else if (GlobalDepthBounds().Contains(e.X, e.Y))
                {
                    ShowGlobalDepthBox();
                }
                return;
            }

            int ri = HitRow(e.Y);
            if (ri < 0) return;

            var row = _rows[ri];

            if (HitChk(ri, e.X, e.Y))
            {
                bool next = !row.IsSelected;
                // After the callback, the row copies Surface.Selected instead of assuming 'next',
                // so the row stays unchanged if the callback leaves Selected alone.
                _onCheck?.Invoke(row.Surface, next);
                row.IsSelected = row.Surface.Selected;
                UpdateAllChkState();
                Invalidate();
                return;
            }

            var db = DepthBoxBounds(ri);
            if (db.Contains(e.X, e.Y))
            {
                ShowDepthBox(ri);
            }
        }

        private void UpdateAllChkState()
        {
            _allChecked = _rows.Count > 0 && _rows.All(r => r.IsSelected);
        }

        /// <summary>
        /// Turns partly typed input into a value the callbacks receive: blank, "-", "." and "-."
        /// become "0", ".5" becomes "0.5", and "5." becomes "5". "-.5" comes back unchanged because
        /// it neither starts nor ends with a dot.
        /// </summary>
        private static string NormalizeDepthValue(string raw)
        {
            string v = (raw ?? "").Trim();
            if (v == "" || v == "-" || v == "." || v == "-.") return "0";
            if (v.StartsWith(".")) v = "0" + v;       // ".5"  → "0.5"
            if (v.EndsWith(".")) v = v.TrimEnd('.');  // "5." → "5"
            if (v == "-") v = "0";
            return v;
        }

        private static TextBox MakeDepthTextBox(Rectangle db, string text, Font font)
        {
            // The box is created off-screen at 1 by 1 pixels and is never moved. It only takes
            // keystrokes, while DrawRow and DrawHeader draw its current Text inside the painted
            // box.
            var txt = new TextBox
            {
                Text        = text,
                Font        = font,
                BackColor   = Color.FromArgb(22, 22, 30),
                ForeColor   = Theme.Gold,
                BorderStyle = BorderStyle.None,
                Multiline   = false,
                Bounds      = new Rectangle(-200, -200, 1, 1)
            };

            // Filters typed characters: control keys and digits pass; '-' is accepted only at the
            // caret's first position when no '-' is present yet; ',' is turned into '.', and a dot
            // is refused if one remains outside the current selection; every other character is
            // dropped.
            txt.KeyPress += (s, e) =>
            {
                var tb = (TextBox)s;
                if (char.IsControl(e.KeyChar)) return;

                if (char.IsDigit(e.KeyChar)) return;
                if (e.KeyChar == '-')
                {
                    if (tb.SelectionStart == 0 && !tb.Text.Contains('-')) return;
                    e.Handled = true; return;
                }
                if (e.KeyChar == '.' || e.KeyChar == ',')
                {
                    e.KeyChar = '.';
                    // Text that a typed dot would replace is removed before the check, so
                    // selecting "1.5" and typing "." is accepted.
                    string effective = txt.SelectedText.Length > 0
                        ? tb.Text.Remove(tb.SelectionStart, tb.SelectionLength)
                        : tb.Text;
                    if (effective.Contains('.')) { e.Handled = true; return; }
                    return;
                }
                e.Handled = true;
            };

            txt.SelectAll();
            return txt;
        }

        private void ShowDepthBox(int ri)
        {
            // Both commits run first, so any open editor is saved and removed before the new one
            // takes focus.
            CommitActiveDepth();
            CommitGlobalDepth();

            _activeDepthRow      = ri;
            _activeDepthUserTyped = false;

            var db = DepthBoxBounds(ri);
            // The text is set before the TextChanged handler is attached below, so the initial
            // value does not count as typing.
            var txt = MakeDepthTextBox(db, _rows[ri].Surface.LocalDepthText ?? "", _fontDepth);

            // LostFocus, Enter and Escape all commit; Escape also keeps the typed text instead of
            // restoring the old value.
            txt.LostFocus += (s, e) => CommitActiveDepth();
            txt.KeyDown   += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
                    CommitActiveDepth();
            };
            // Each keystroke repaints so the row's painted box shows the off-screen TextBox text
            // as it is typed.
            txt.TextChanged += (s, e) => { _activeDepthUserTyped = true; Invalidate(); };

            Controls.Add(txt);
            txt.Focus();

            _activeDepthBox = txt;
            Invalidate();
        }

        private void ShowGlobalDepthBox()
        {
            CommitActiveDepth();
            CommitGlobalDepth();

            var db = GlobalDepthBounds();
            var txt = MakeDepthTextBox(db, _globalDepth, _fontDepth);

            // Clicking elsewhere, Enter or Escape all commit the global value and push it to the
            // rows.
            txt.LostFocus += (s, e) => CommitGlobalDepth();
            txt.KeyDown   += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
                    CommitGlobalDepth();
            };
            txt.TextChanged += (s, e) => { Invalidate(); };

            Controls.Add(txt);
            txt.Focus();

            _globalDepthBox = txt;
            Invalidate();
        }

        /// <summary>
        /// Normalizes the header text into _globalDepth and writes it as LocalDepthText to every
        /// row not in _userModifiedDepthRows. It calls the per-row callback for each of those rows,
        /// then the global callback once.
        /// </summary>
        private void CommitGlobalDepth()
        {
            if (_globalDepthBox == null) return;

            var txt = _globalDepthBox;
            // The field is cleared before the box is removed, so if removing the focused box
            // raises LostFocus, the re-entered call returns at the null check.
            _globalDepthBox = null;

            string val = NormalizeDepthValue(txt.Text);
            _globalDepth = val;

            for (int i = 0; i < _rows.Count; i++)
            {
                if (!_userModifiedDepthRows.Contains(i))
                {
                    _rows[i].Surface.LocalDepthText = val;
                    _onDepthChanged?.Invoke(_rows[i].Surface, val);
                }
            }

            _onGlobalDepthChanged?.Invoke(val);

            Controls.Remove(txt);
            txt.Dispose();
            Invalidate();
        }

        /// <summary>
        /// Writes the open row editor back to its surface only if the user typed. "0", "0.0" and
        /// blank clear LocalDepthText to null, so the row shows the global depth again and later
        /// global commits overwrite it. Any other value is normalized, stored and marks the row as
        /// individually set.
        /// </summary>
        private void CommitActiveDepth()
        {
            if (_activeDepthBox == null) return;

            var txt    = _activeDepthBox;
            int ri     = _activeDepthRow;
            // Fields are cleared before the TextBox is removed, so a LostFocus raised by the
            // removal finds no active box and returns.
            _activeDepthBox = null;
            _activeDepthRow = -1;

            // The index check discards the edit if the row list has shrunk since the box was
            // opened.
            if (ri >= 0 && ri < _rows.Count)
            {
                string val = txt.Text?.Trim() ?? "";
                bool isEmpty = string.IsNullOrWhiteSpace(val) || val == "0" || val == "0.0";

                if (_activeDepthUserTyped)
                {
                    if (isEmpty)
                    {
                        _rows[ri].Surface.LocalDepthText = null;
                        _userModifiedDepthRows.Remove(ri);
                        _onDepthChanged?.Invoke(_rows[ri].Surface, null);
                    }
                    else
                    {
                        string normalized = NormalizeDepthValue(val);
                        _rows[ri].Surface.LocalDepthText = normalized;
                        _userModifiedDepthRows.Add(ri);
                        _onDepthChanged?.Invoke(_rows[ri].Surface, normalized);
                    }
                }
            }

            _activeDepthUserTyped = false;
            Controls.Remove(txt);
            txt.Dispose();
            Invalidate();
        }

        private void RepositionActiveDepthBox() { }
        private void RepositionGlobalDepthBox() { }

        /* ------------------------------------------------- OnPaint */

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (var bgb = new SolidBrush(Theme.BgBase))
                g.FillRectangle(bgb, e.ClipRectangle);

            var rlistClip = new Rectangle(0, HEADER_H, Width, Height - HEADER_H);
            // Rows are clipped to the area below the header, so a row scrolled partly under it is
            // cut off, and the header is drawn last on top after the clip is reset.
            using var rgn = new Region(rlistClip);
            g.Clip = rgn;

            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                int sy  = row.Bounds.Y - _scrollY;
                int rh  = row.Bounds.Height;
                // Rows entirely above the header or below the bottom edge are skipped.
                if (sy + rh < HEADER_H || sy > Height) continue;
                DrawRow(g, row, i, sy);
            }

            g.ResetClip();
            DrawHeader(g);
        }

        private void DrawHeader(Graphics g)
        {
            using (var bgb = new SolidBrush(Theme.BgBase))
                g.FillRectangle(bgb, 0, 0, Width, HEADER_H);

            int rx = DEPTH_PAD;
            int ry = 3;
            int rw = Width - DEPTH_PAD * 2;
            int rh = HEADER_H - 6;
            using (var hp = RoundedPanel.GetRoundRectPath(new Rectangle(rx, ry, rw, rh), 10))
            using (var br = new LinearGradientBrush(new Point(rx, ry), new Point(rx, ry + rh),
                       Color.FromArgb(38, 32, 18), Color.FromArgb(22, 20, 14)))
                g.FillPath(br, hp);

            using (var hbt = RoundedPanel.GetRoundRectPath(new Rectangle(rx + 1, ry + 1, rw - 2, rh - 2), 10))
            using (var bp = new Pen(Color.FromArgb(140, 201, 168, 76), 1.5f))
                g.DrawPath(bp, hbt);

            int chkColW = CheckColW;
            int nameX = rx + chkColW + 6;
            int depthW = 88;
            int colX = rx + rw - depthW;
            int nameW = colX - nameX - 4;

            int cbX = rx + (chkColW - CHK_SIZE) / 2;
            int cbY = ry + (rh - CHK_SIZE) / 2;
            DrawCheckboxAt(g, new Rectangle(cbX, cbY, CHK_SIZE, CHK_SIZE), _allChecked, _hoverAllChk);

            using (var sep = new Pen(Color.FromArgb(180, 255, 255, 255), 1f))
                g.DrawLine(sep, rx + chkColW, ry + 6, rx + chkColW, ry + rh - 6);

            using var sfL = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
            using var sfC = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

            using (var hdBrush = new SolidBrush(Color.FromArgb(180, 201, 168, 76)))
            {
                g.DrawString("All", _fontHeader, hdBrush,
                    new RectangleF(nameX, ry, nameW, rh), sfL);
            }

            int gdX = colX + (depthW - DEPTH_W) / 2;
            var gd = new Rectangle(gdX, ry + 4, DEPTH_W, rh - 8);
            bool isGlobalEditing = _globalDepthBox != null;
            bool gHover = _hoverGlobalDepth && !isGlobalEditing;

            using (var gp = RoundedPanel.GetRoundRectPath(gd, 8))
            using (var gb = new SolidBrush(gHover || isGlobalEditing
                       ? Color.FromArgb(35, 30, 18) : Color.FromArgb(22, 22, 30)))
                g.FillPath(gb, gp);
            using (var gp = RoundedPanel.GetRoundRectPath(new Rectangle(gd.X + 1, gd.Y + 1, gd.Width - 2, gd.Height - 2), 8))
            using (var gpen = new Pen(gHover || isGlobalEditing ? Color.FromArgb(220, 201, 168, 76) : Color.FromArgb(80, 201, 168, 76),
                       gHover || isGlobalEditing ? 1.8f : 1f))
                g.DrawPath(gpen, gp);

            string gVal = isGlobalEditing && _globalDepthBox != null ? _globalDepthBox.Text : _globalDepth;
            // The placeholder "depth" replaces a blank or "0" value only while the box is neither
            // hovered nor being edited.
            if ((string.IsNullOrWhiteSpace(gVal) || gVal == "0") && !gHover && !isGlobalEditing)
            {
                using (var tb = new SolidBrush(Color.FromArgb(140, 201, 168, 76)))
                    g.DrawString("depth", _fontDepth, tb, new RectangleF(gd.X, gd.Y, gd.Width, gd.Height), sfC);
            }
            else
            {
                using (var tb = new SolidBrush(Theme.Gold))
                    g.DrawString(gVal, _fontDepth, tb, new RectangleF(gd.X, gd.Y, gd.Width, gd.Height), sfC);
            }

            int labelX = gd.Right + 4;
            int labelW = Math.Max(0, rx + rw - labelX - 2);
            // The "Depth" label is drawn right of the box in whatever width remains before the
            // inner edge of the header.
            if (labelW > 0)
            {
                using (var lb = new SolidBrush(Color.FromArgb(140, 201, 168, 76)))
                    g.DrawString("Depth", _fontHeader, lb, new RectangleF(labelX, ry, labelW, rh),
                        sfL);
            }
        }

        private void DrawRow(Graphics g, RowData row, int ri, int sy)
        {
            bool isSelected = row.IsSelected;
            bool isHover    = (ri == _hoverRow);
            int rx = DEPTH_PAD;
            int ry = sy + 3;
            int w  = Width - DEPTH_PAD * 2;
            int rh = row.Bounds.Height;
            int cardH = rh - 6;

            // Even rows get a light card and odd rows a dark one; the separator, the name colour
            // and the default border are flipped to match.
            using (var path = RoundedPanel.GetRoundRectPath(new Rectangle(rx, ry, w, cardH), 10))
            using (var cardBrush = new SolidBrush(row.IsEven ? Color.FromArgb(240, 240, 245) : Color.FromArgb(20, 20, 26)))
                g.FillPath(cardBrush, path);

            using (var path = RoundedPanel.GetRoundRectPath(new Rectangle(rx + 1, ry + 1, w - 2, cardH - 2), 10))
            {
                // Border priority: a gold 2-pixel border for a selected row, then a thinner gold
                // border on hover, then a plain border.
                if (isSelected)
                {
                    using (var pen = new Pen(Theme.Gold, 2f))
                        g.DrawPath(pen, path);
                }
                else if (isHover)
                {
                    using (var pen = new Pen(Color.FromArgb(200, 201, 168, 76), 1.5f))
                        g.DrawPath(pen, path);
                }
                else
                {
                    using (var pen = new Pen(row.IsEven ? Color.FromArgb(160, 0, 0, 0) : Color.FromArgb(160, 255, 255, 255), 1.2f))
                        g.DrawPath(pen, path);
                }
            }

            int chkColW = CheckColW;
            int nameX  = rx + chkColW + 6;
            int depthW = 88;
            int colX   = rx + w - depthW;
            int nameW  = colX - nameX - 4;

            int cbX = rx + (chkColW - CHK_SIZE) / 2;
            int cbY = sy + (rh - CHK_SIZE) / 2;
            DrawCheckboxAt(g, new Rectangle(cbX, cbY, CHK_SIZE, CHK_SIZE), row.IsSelected, isHover && _hoverChk);

            using (var sep = new Pen(row.IsEven ? Color.FromArgb(180, 0, 0, 0) : Color.FromArgb(180, 255, 255, 255), 1f))
                g.DrawLine(sep, rx + chkColW, ry + 6, rx + chkColW, ry + cardH - 6);

            var nameColor = row.IsEven ? Color.FromArgb(30, 30, 38) : Color.FromArgb(235, 235, 242);
            
            int iconSize = 18;
            int iconGap = 6;
            float curNameX = nameX;

            // When an icon is set, it is drawn 18 pixels square at the start of the name column
            // and the name text is moved 24 pixels to the right.
            if (IconSurface != null)
            {
                float iy = sy + (rh - iconSize) / 2f;
                g.DrawImage(IconSurface, new RectangleF(curNameX, iy, iconSize, iconSize));
                curNameX += iconSize + iconGap;
            }

            float textW = nameW - (IconSurface != null ? (iconSize + iconGap) : 0);
            using (var nb = new SolidBrush(nameColor))
            {
                using var sfL = new StringFormat
                {
                    LineAlignment = StringAlignment.Center,
                    Trimming      = StringTrimming.EllipsisCharacter,
                    FormatFlags   = StringFormatFlags.NoWrap
                };
                g.DrawString(row.Surface.DisplayName, _fontName, nb,
                    new RectangleF(curNameX, sy, textW, rh), sfL);
            }

            int depthX = colX + (depthW - DEPTH_W) / 2;
            var db = new Rectangle(depthX, ry + 4, DEPTH_W, cardH - 8);
            bool isEditing = (_activeDepthRow == ri);

            using (var path = RoundedPanel.GetRoundRectPath(db, 8))
            using (var bg = new SolidBrush(Color.FromArgb(22, 22, 30)))
                g.FillPath(bg, path);
            using (var path = RoundedPanel.GetRoundRectPath(new Rectangle(db.X + 1, db.Y + 1, db.Width - 2, db.Height - 2), 8))
            using (var pen = new Pen(isEditing
                       ? Color.FromArgb(220, 201, 168, 76)
                       : Color.FromArgb(80, 201, 168, 76),
                isEditing ? 1.8f : 1.2f))
                g.DrawPath(pen, path);

            using var sfC = new StringFormat
            {
                Alignment     = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            // While this row is being edited, the box shows the editor's live text; otherwise it
            // shows the stored depth, and an empty value falls back to _globalDepth.
            string displayDepth = (isEditing && _activeDepthBox != null)
                ? _activeDepthBox.Text
                : (row.Surface.LocalDepthText ?? "");

            // The colour depends only on the stored LocalDepthText: full gold when the row has its
            // own value, dimmed gold when it shows the inherited global value.
            using (var tb = new SolidBrush(!string.IsNullOrEmpty(row.Surface.LocalDepthText)
                ? Theme.Gold
                : Color.FromArgb(100, 201, 168, 76)))
                g.DrawString(
                    string.IsNullOrEmpty(displayDepth) ? _globalDepth : displayDepth,
                    _fontDepth, tb, new RectangleF(db.X, db.Y, db.Width, db.Height), sfC);
        }

        private void DrawCheckboxAt(Graphics g, Rectangle r, bool isChecked, bool hover)
        {
            using (var fill = new SolidBrush(hover ? Color.FromArgb(40, 40, 50) : Color.FromArgb(25, 25, 32)))
                g.FillRectangle(fill, r);
            using (var pen = new Pen(Color.FromArgb(hover ? 180 : 100, 201, 168, 76), 1.5f))
                g.DrawRectangle(pen, r);

            if (isChecked)
            {
                // The check mark is two lines through points at fixed fractions of the box; for a
                // 20-pixel box they are at offsets (3,10), (8,15) and (16,5).
                int x1 = r.X + (int)(r.Width  * 0.18f), y1 = r.Y + (int)(r.Height * 0.52f);
                int x2 = r.X + (int)(r.Width  * 0.42f), y2 = r.Y + (int)(r.Height * 0.75f);
                int x3 = r.X + (int)(r.Width  * 0.82f), y3 = r.Y + (int)(r.Height * 0.25f);
                using (var cp = new Pen(Theme.Gold, 2.5f))
                {
                    g.DrawLine(cp, x1, y1, x2, y2);
                    g.DrawLine(cp, x2, y2, x3, y3);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopAnim();
                _fontName?.Dispose();
                _fontDepth?.Dispose();
                _fontHeader?.Dispose();
                _activeDepthBox?.Dispose();
                _tooltip?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Per-row display state; Bounds is in content coordinates, including the header offset and
        /// without the scroll offset.
        /// </summary>
        public sealed class RowData
        {
            public SurfaceItem Surface;
            public bool IsEven;
            public bool IsSelected;
            public Rectangle Bounds;
        }
    }
}
