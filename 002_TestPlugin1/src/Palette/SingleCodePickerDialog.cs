/*
 * Shows a borderless tool window that lists code strings and lets the user narrow them with a
 * substring search and pick one; it attaches itself to the side of an owner form and follows it.
 * The constructor cleans the input into _allCodes, builds a four-row layout and wires every event.
 * Each search edit goes through ApplyFilter, which rebuilds the ListView with LoadItems and keeps
 * the current selection when it still matches. Rows are owner-drawn from _hotIndex, the selection
 * state and _currentFilter. ShowFollowing shows the dialog modeless, pumps messages until it is
 * hidden, and returns the code only for a confirmed OK result.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ExportSolidPlugin.Palette
{
    // =========================================================
    // SINGLE CODE PICKER DIALOG
    // 1 list → tool window docked beside its owner, owner stays enabled
    // =========================================================
    internal class SingleCodePickerDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Native SendMessage overload with a string lParam; its only use here is to set the search
        /// box's cue text.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        /// <summary>
        /// Edit-control message that sets the placeholder text shown while the box is empty.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        private System.Windows.Forms.TextBox _search;
        private System.Windows.Forms.Label _lblCount;
        private System.Windows.Forms.ListView _lv;
        private System.Windows.Forms.Button _ok;
        private System.Windows.Forms.Button _cancel;
        private System.Windows.Forms.Button _clear;
        internal System.Windows.Forms.Form _ownerForm;

        // ── DPI SCALING ───────────────────────────────────────────────
        private float _dpiScale = 0f;
        /// <summary>
        /// Measured on first read and cached; a value of 0 means not yet measured. The form's DPI
        /// is divided by 96, so 144 DPI gives 1.5. If creating graphics throws, the scale falls
        /// back to 1, and the first value is kept for the life of the form.
        /// </summary>
        private float DpiScale
        {
            get
            {
                if (_dpiScale <= 0f)
                {
                    try { using var g = this.CreateGraphics(); _dpiScale = g.DpiX / 96f; }
                    catch { _dpiScale = 1f; }
                }
                return _dpiScale;
            }
        }
        /// <summary>
        /// Converts a 96-DPI pixel size to the cached scale, for example 42 at scale 1.5 becomes
        /// 63.
        /// </summary>
        private int ScalePx(int px) => (int)Math.Round(px * DpiScale);
        // Static DPI helper based on the screen DPI
        private static int Sc(int px)
        {
            // Reads the DPI from the desktop (hWnd zero) rather than from this form, so it works
            // in the constructor before the form has a handle. If that fails, the size is returned
            // unscaled.
            try { using var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(px * g.DpiX / 96f); }
            catch { return px; }
        }
        // Dynamic square-gold theme
        private int _bottomH
        {
            get
            {
                // Recomputed on every read rather than cached. At 120 DPI, 115 × 1.25 = 143.75
                // rounds to 144. It is read once, to size the bottom layout row.
                try { using var g = this.CreateGraphics(); return (int)Math.Round(115f * g.DpiX / 96f); }
                catch { return 115; }
            }
        }
        private static readonly System.Drawing.Color BgDeep = System.Drawing.Color.FromArgb(5, 5, 7);        // DesignTokens.Background.Primary (Rich Black)
        /// <summary>
        /// Light background for even-indexed rows; the draw handler pairs it with dark text, while
        /// odd rows use BgRow2 with TxtMain.
        /// </summary>
        private static readonly System.Drawing.Color BgRow1 = System.Drawing.Color.FromArgb(240, 240, 245);  // White series row 1
        private static readonly System.Drawing.Color BgRow2 = System.Drawing.Color.FromArgb(20, 20, 26);     // Stealth Dark series row 2
        private static readonly System.Drawing.Color BgHover = System.Drawing.Color.FromArgb(255, 248, 220); // Warm Cream Gold hover
        private static readonly System.Drawing.Color BgSel   = System.Drawing.Color.FromArgb(240, 220, 140); // Solid Gold Uniform Selected
        private static readonly System.Drawing.Color Gold    = System.Drawing.Color.FromArgb(201, 168, 76);  // DesignTokens.Brand.Tertiary
        private static readonly System.Drawing.Color TxtMain = System.Drawing.Color.FromArgb(210, 210, 220); // Metallic Silver text
        /// <summary>
        /// A single static font shared by every list item in every instance of the dialog.
        /// </summary>
        private static readonly System.Drawing.Font ItemFont = new System.Drawing.Font("Segoe UI", 10f);

        // ── Public API ────────────────────────────────────────────────
        public bool IsConfirmed { get; private set; }
        /// <summary>
        /// Null after Clear, and also after OK when no row is selected; IsConfirmed is what
        /// separates those cases from Cancel.
        /// </summary>
        public string SelectedCode { get; private set; }

        /// <summary>
        /// The full cleaned list. Each filter pass starts from this array, never from the rows
        /// currently shown.
        /// </summary>
        private string[] _allCodes = Array.Empty<string>();
        /// <summary>
        /// Kept in sync with the trimmed search text so the row painter can highlight the match.
        /// </summary>
        private string _currentFilter = "";
        /// <summary>
        /// Index of the row under the mouse, or -1 for none. It refers to the currently loaded
        /// (filtered) items.
        /// </summary>
        private int _hotIndex = -1;

        // ── Constructor ───────────────────────────────────────────────
        public SingleCodePickerDialog(string title, string[] allCodes, string preSelected)
        {
            // A blank or whitespace title falls back to a default caption; the header repeats this
            // same test for the drawn title.
            Text = string.IsNullOrWhiteSpace(title) ? "Pick Code" : title;
            // Manual placement is needed so the Location set by SnapToOwner is not overridden at
            // show time.
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = BgDeep;
            // Uses the static Sc because this runs before the handle exists. When an owner form is
            // known, SnapToOwner replaces the height.
            ClientSize = new Size(Sc(400), Sc(520));

            // On load the dialog snaps to the owner and clips its corners. While open, it listens
            // to the owner's Move and Resize so it keeps following. This only happens when Owner
            // is set and _ownerForm was assigned. The handlers are removed on FormClosed so the
            // owner stops calling into a closed dialog.
            Load += (s, e) => {
                SnapToOwner();
                ApplySingleRegion();
                if (this.Owner != null)
                {
                    if (_ownerForm != null)
                    {
                        _ownerForm.Move += SingleOwner_Move;
                        _ownerForm.Resize += SingleOwner_Move;
                    }
                    FormClosed += (fs, fe) => {
                        try
                        {
                            if (_ownerForm != null)
                            {
                                _ownerForm.Move -= SingleOwner_Move;
                                _ownerForm.Resize -= SingleOwner_Move;
                            }
                        }
                        catch { }
                    };
                }
            };
            // The region is a fixed-size path, so it must be rebuilt whenever the size changes.
            SizeChanged += (s, e) => ApplySingleRegion();

            // Drops null or blank entries, trims the rest, removes case-insensitive duplicates
            // keeping the first, and sorts case-insensitively. For example { " B", "a", "b", "",
            // null } becomes { "a", "B" }.
            _allCodes = (allCodes ?? Array.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // ── Main layout ───────────────────────────────────────────
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
                Padding = new Padding(0), Margin = new Padding(0),
                BackColor = BgDeep
            };
            // The header, search and bottom rows have fixed heights; the percent row gives the
            // list whatever height remains.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, ScalePx(66)));  // header (Absolute: no drift)
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, ScalePx(44)));  // search (Absolute: no drift)
            root.RowStyles.Add(new RowStyle(SizeType.Percent,  100f));         // list
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, _bottomH));     // bottom
            Controls.Add(root);

            // ── HEADER ────────────────────────────────────────────────
            var header = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.FromArgb(16, 14, 8),
                Margin = new Padding(0)
            };
            // The header has two Paint handlers that run in the order they were added. This
            // background one runs first, so the title handler draws on top of it.
            header.Paint += (s, e) =>
            {
                var g = e.Graphics;
                var hr = header.ClientRectangle;
                // Obsidian Black gold header flat
                using (var hg = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new System.Drawing.Point(0, 0), new System.Drawing.Point(0, hr.Height),
                    System.Drawing.Color.FromArgb(38, 32, 10), System.Drawing.Color.FromArgb(22, 18, 6)))
                    g.FillRectangle(hg, hr);
                // Left gold bar Flat
                using (var barBrush = new System.Drawing.SolidBrush(Gold))
                    g.FillRectangle(barBrush, 0, 0, Sc(4), hr.Height);
                // Bottom gold divider
                using (var dl = new System.Drawing.Pen(
                    System.Drawing.Color.FromArgb(140, 201, 168, 76), 1.5f))
                    g.DrawLine(dl, 0, hr.Bottom - 2, hr.Width, hr.Bottom - 2);
            };

            // Icon badge — vẽ Square outline Gold + ◆ Gold
            var iconBadge = new Panel
            {
                Width = ScalePx(42),
                Height = ScalePx(42),
                BackColor = Color.Transparent
            };
            // Fills and then outlines the same rounded rectangle, inset 2 px, and centers a glyph
            // in it. A new path and font are created on every paint.
            iconBadge.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var br = new Rectangle(2, 2, iconBadge.Width - 4, iconBadge.Height - 4);
                using (var bgB = new SolidBrush(Color.FromArgb(45, 35, 10)))
                {
                    using var pb = RoundedPanel.GetRoundRectPath(br, 8);
                    g.FillPath(bgB, pb);
                }
                using (var border = new Pen(Color.FromArgb(120, 201, 168, 76), 1.5f))
                {
                    using var pb = RoundedPanel.GetRoundRectPath(br, 8);
                    g.DrawPath(border, pb);
                }
                using (var b = new SolidBrush(Gold))
                {
                    using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    using var badgeFont = new System.Drawing.Font("Segoe UI", 16f, FontStyle.Bold);
                    g.DrawString("◆", badgeFont, b, br, sf);
                }
            };

            // Title — vẽ trên header, x bắt đầu sau icon badge
            string titleText = string.IsNullOrWhiteSpace(title) ? "Pick Code" : title;
            // The title starts after the left margin, the badge and a gap: at 96 DPI that is 16 +
            // 42 + 12 = 70 px. It leaves 44 px on the right for the close label. Nothing is drawn
            // once less than 4 px of width remains.
            header.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int x = ScalePx(16) + iconBadge.Width + ScalePx(12);
                int maxW = header.Width - x - ScalePx(44);
                if (maxW < 4) return;
                using (var titleBrush = new SolidBrush(System.Drawing.Color.FromArgb(230, 220, 195)))
                using (var titleFont = new System.Drawing.Font("Segoe UI", 10.5f, FontStyle.Bold))
                {
                    using var sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                    // No wrapping, with an ellipsis, so a long title stays on one line inside
                    // maxW.
                    g.DrawString(titleText, titleFont, titleBrush, new RectangleF(x, ScalePx(10), maxW, ScalePx(24)), sf);
                }
                using (var subBrush = new SolidBrush(System.Drawing.Color.FromArgb(120, 201, 168, 76)))
                using (var subFont = new System.Drawing.Font("Segoe UI", 8f))
                    g.DrawString("Select one shape code", subFont, subBrush, new RectangleF(x, ScalePx(34), maxW, ScalePx(18)));
            };

            // X button
            var btnX = new Label
            {
                Text = "✕",
                AutoSize = false, Width = ScalePx(36), Height = ScalePx(36),
                Font = new System.Drawing.Font("Segoe UI", 10f),
                ForeColor = System.Drawing.Color.FromArgb(60, 60, 75),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = System.Drawing.Color.Transparent,
                Cursor = Cursors.Hand
            };
            // The close glyph behaves like Cancel: the dialog is unconfirmed and DialogResult is
            // Cancel.
            btnX.Click += (s, e) => {
                IsConfirmed = false;
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            btnX.MouseEnter += (s, e) => { btnX.ForeColor = Color.FromArgb(220, 80, 80); btnX.Invalidate(); };
            btnX.MouseLeave += (s, e) => { btnX.ForeColor = Color.FromArgb(60, 60, 75); btnX.Invalidate(); };

            // Centers the badge vertically at the left and places the close label 6 px from the
            // right edge. It runs on both Resize and HandleCreated because the header's final size
            // is only known after layout.
            void LayoutHeader()
            {
                iconBadge.Location = new Point(ScalePx(16), (header.Height - iconBadge.Height) / 2);
                btnX.Location = new Point(header.Width - btnX.Width - ScalePx(6), (header.Height - btnX.Height) / 2);
            }
            header.Resize += (s, e) => LayoutHeader();
            header.HandleCreated += (s, e) => LayoutHeader();

            header.Controls.Add(iconBadge);
            header.Controls.Add(btnX);
            root.Controls.Add(header, 0, 0);

            // ── SEARCH ROW ────────────────────────────────────────────
            var searchPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.FromArgb(16, 14, 8),
                Margin = new Padding(ScalePx(10), ScalePx(5), ScalePx(10), ScalePx(5))
            };
            searchPanel.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using var pb = RoundedPanel.GetRoundRectPath(
                    new Rectangle(0, 0, searchPanel.Width - 1, searchPanel.Height - 1), 6);
                using var pen = new Pen(Color.FromArgb(55, 201, 168, 76), 1.2f);
                e.Graphics.DrawPath(pen, pb);
            };

            // The text box has no border; searchPanel paints the rounded outline around it.
            _search = new System.Windows.Forms.TextBox
            {
                Font = new System.Drawing.Font("Segoe UI", 9.5f),
                BackColor = System.Drawing.Color.FromArgb(16, 14, 8),
                ForeColor = TxtMain,
                BorderStyle = BorderStyle.None
            };
            // Every keystroke rebuilds the list. _currentFilter is set before ApplyFilter so the
            // repaint highlights the new text. Any exception is ignored.
            _search.TextChanged += (s, e) =>
            {
                try
                {
                    _currentFilter = (_search.Text ?? "").Trim();
                    ApplyFilter(_currentFilter);
                }
                catch { }
            };
            // The cue banner needs a native handle, so it is sent on HandleCreated. A wParam of 1
            // keeps the banner visible while the box has focus.
            _search.HandleCreated += (s, e) =>
            {
                try { SendMessage(_search.Handle, EM_SETCUEBANNER, (IntPtr)1, "  Search code..."); }
                catch { }
            };

            var lblSrchIco = new System.Windows.Forms.Label
            {
                Width = ScalePx(26), Font = new System.Drawing.Font("Segoe UI", 13f),
                ForeColor = Color.FromArgb(90, 201, 168, 76), BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter, Text = "⌕"
            };
            // Shows "selected / shown", with the second number counting only the rows that pass
            // the filter.
            _lblCount = new System.Windows.Forms.Label
            {
                Width = ScalePx(68), TextAlign = ContentAlignment.MiddleRight,
                Font = new System.Drawing.Font("Consolas", 8f),
                ForeColor = Color.FromArgb(80, 201, 168, 76), BackColor = Color.Transparent
            };

            // Lays out the icon at the left, the count at the right and the text box between them.
            // The 98 px subtracted is the 28 px left offset plus 70 px kept for the count. A 380
            // px wide panel at 96 DPI gives a 282 px box.
            void LayoutSearch()
            {
                int h = searchPanel.Height;
                lblSrchIco.SetBounds(ScalePx(4), (h - ScalePx(22)) / 2, ScalePx(22), ScalePx(22));
                _lblCount.SetBounds(searchPanel.Width - ScalePx(68), (h - ScalePx(16)) / 2, ScalePx(64), ScalePx(16));
                _search.SetBounds(ScalePx(28), (h - _search.Height) / 2, searchPanel.Width - ScalePx(98), _search.Height);
            }

            searchPanel.Resize += (s, e) => LayoutSearch();
            searchPanel.HandleCreated += (s, e) => LayoutSearch();

            searchPanel.Controls.Add(lblSrchIco);
            searchPanel.Controls.Add(_search);
            searchPanel.Controls.Add(_lblCount);
            root.Controls.Add(searchPanel, 0, 1);

            // ── LIST ──────────────────────────────────────────────────
            var lvCont = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(50, 201, 168, 76),
                Padding = new Padding(1),
                Margin = new Padding(ScalePx(10), 0, ScalePx(10), ScalePx(4))
            };

            // Details view with one hidden-header column and OwnerDraw, so every row is painted by
            // the DrawSubItem handler.
            _lv = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = true,
                MultiSelect = false,
                CheckBoxes = false,
                GridLines = false,
                Font = new System.Drawing.Font("Segoe UI", 10f),
                BackColor = BgDeep,
                ForeColor = TxtMain,
                BorderStyle = BorderStyle.None,
                OwnerDraw = true,
                HeaderStyle = ColumnHeaderStyle.None
            };
            _lv.Columns.Add("Code", 200);
            // The image list is only there for its height: a 1-px-wide image 34 px tall sets the
            // row height.
            _lv.SmallImageList = new ImageList { ImageSize = new Size(1, ScalePx(34)) }; // Slightly reduced row height

            lvCont.Controls.Add(_lv);
            root.Controls.Add(lvCont, 0, 2);

            // The header and item events are empty so the default drawing is suppressed; all
            // painting happens per sub-item.
            _lv.DrawColumnHeader += (s, e) => { e.DrawDefault = false; };
            _lv.DrawItem += (s, e) => { };
            // With one column, this runs once per row and paints the row's background, markers,
            // text and divider.
            _lv.DrawSubItem += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var b = e.Bounds;
                bool sel = (e.ItemState & ListViewItemStates.Selected) != 0;
                // Stripe parity comes from the index in the filtered list, so the stripes re-flow
                // after every filter change.
                bool hot = e.Item.Index == _hotIndex;
                bool even = e.Item.Index % 2 == 0;

                // Native clean White/Premium Charcoal alternating rows with subtle gold left spine on selection
                var bg = even ? BgRow1 : BgRow2;
                // Selection wins over hover, and hover wins over the stripe color.
                if (sel) bg = BgSel;
                else if (hot) bg = BgHover;
                using (var bgb = new SolidBrush(bg)) g.FillRectangle(bgb, b);

                // A 4 px gold spine, inset 3 px top and bottom, on the selected row.
                if (sel)
                {
                    using (var bs = new SolidBrush(Gold))
                        g.FillRectangle(bs, b.X, b.Y + ScalePx(3), ScalePx(4), b.Height - ScalePx(6));
                }

                // Selected: bold dark text + gold dot
                if (sel)
                {
                    // A filled gold dot of radius 5 centered 18 px from the row's left edge, with
                    // a lighter 4 px core.
                    int dx = b.X + ScalePx(18), dy = b.Y + b.Height / 2;
                    int r = ScalePx(5);
                    using (var db = new SolidBrush(Gold))
                        g.FillEllipse(db, dx - r, dy - r, r * 2, r * 2);
                    using (var cb = new SolidBrush(Color.FromArgb(255, 240, 200, 120)))
                        g.FillEllipse(cb, dx - ScalePx(2), dy - ScalePx(2), ScalePx(4), ScalePx(4));
                }
                else if (hot)
                {
                    // subtle gold hover dot
                    int dx = b.X + ScalePx(18), dy = b.Y + b.Height / 2;
                    // Hovered rows that are not selected get an outlined ring in the same position
                    // as the selection dot.
                    using (var ringPen = new Pen(Color.FromArgb(60, 201, 168, 76), 1.2f))
                        g.DrawEllipse(ringPen, dx - ScalePx(5), dy - ScalePx(5), ScalePx(10), ScalePx(10));
                }

                // Hover border dọc xung quanh toàn dòng
                if (hot && !sel)
                {
                    using var hEdge = new Pen(Color.FromArgb(40, 201, 168, 76));
                    g.DrawRectangle(hEdge, b.X, b.Y, b.Width - 1, b.Height - 1);
                }

                // Text - string search highlight match indexes
                string txt = e.Item.Text ?? "";
                // The text starts 34 px in so it clears the 18 px-centered dot and its radius.
                int tx = b.X + ScalePx(34); // adjusted padding to fit cue dot perfectly
                int ty = b.Y + (b.Height - e.Item.Font.Height) / 2;
                // Text color: dark on selected, hovered and light even rows; TxtMain on the dark
                // odd rows.
                var txtCol = sel ? Color.FromArgb(120, 80, 0) : hot ? Color.FromArgb(80, 55, 0) : even ? Color.FromArgb(30, 25, 10) : TxtMain;
                
                // Only the first case-insensitive occurrence is highlighted. The pieces are cut
                // from the row's own text, so the match keeps its original casing. For example
                // "AB-12" with filter "b-1" splits into "A", "B-1" and "2".
                if (!string.IsNullOrEmpty(_currentFilter) && txt.IndexOf(_currentFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    int idx = txt.IndexOf(_currentFilter, StringComparison.OrdinalIgnoreCase);
                    string pre = txt.Substring(0, idx);
                    string match = txt.Substring(idx, _currentFilter.Length);
                    string post = txt.Substring(idx + _currentFilter.Length);

                    float cursorX = tx;
                    if (!string.IsNullOrEmpty(pre))
                    {
                        using (var preBrush = new SolidBrush(txtCol))
                            g.DrawString(pre, e.Item.Font, preBrush, cursorX, ty);
                        // Advances past the measured prefix less 2 px, pulling the next segment
                        // closer to it.
                        cursorX += g.MeasureString(pre, e.Item.Font).Width - 2f;
                    }

                    // The highlight box is 1 px larger than the measured match on each side and
                    // spans the font height plus 2.
                    float matchW = g.MeasureString(match, e.Item.Font).Width;
                    using (var hlBg = new SolidBrush(Color.FromArgb(120, 201, 168, 76)))
                        g.FillRectangle(hlBg, cursorX - 1f, ty - 1, matchW + 2f, e.Item.Font.Height + 2);
                        
                    using (var hlBrush = new SolidBrush(Color.FromArgb(180, 120, 20)))
                    using (var matchFont = new System.Drawing.Font(e.Item.Font, FontStyle.Bold))
                        g.DrawString(match, matchFont, hlBrush, cursorX, ty);
                        
                    cursorX += matchW - 2f;
                    if (!string.IsNullOrEmpty(post))
                    {
                        using (var postBrush = new SolidBrush(txtCol))
                            g.DrawString(post, e.Item.Font, postBrush, cursorX, ty);
                    }
                }
                else
                {
                    // When the filter is empty or does not appear in this row, the whole text is
                    // drawn in one color, bold only if the row is selected.
                    using (var tb = new SolidBrush(txtCol))
                    using (var selFont = sel ? new System.Drawing.Font(e.Item.Font, FontStyle.Bold) : null)
                        g.DrawString(txt, selFont ?? e.Item.Font, tb, tx, ty);
                }

                // Divider - professional bottom line
                using (var pen = new Pen(Color.FromArgb(even ? 180 : 22, 201, 168, 76), 0.5f))
                    g.DrawLine(pen, b.X, b.Bottom - 1, b.Right, b.Bottom - 1);
            };

            // Hover tracking only changes _hotIndex and repaints the affected rows; it never
            // changes the selection.
            _lv.MouseMove += Lv_MouseMove;
            // Leaving the list clears the hover and repaints only the row that was hovered, if it
            // still exists.
            _lv.MouseLeave += (s, e) => {
                try { int prevHot = _hotIndex; _hotIndex = -1; if (prevHot >= 0 && prevHot < _lv.Items.Count) _lv.RedrawItems(prevHot, prevHot, true); } catch { }
            };
            // The whole list is invalidated because both the newly selected row and the previously
            // selected one must repaint.
            _lv.SelectedIndexChanged += (s, e) => {
                try { UpdateCount(); _lv.Invalidate(); } catch { }
            };
            // Double-click and Enter confirm the current selection through DoOk; Escape closes
            // with Cancel.
            _lv.DoubleClick += (s, e) => { try { DoOk(); } catch { } };
            _lv.KeyDown += (s, e) =>
            {
                try
                {
                    if (e.KeyCode == Keys.Enter) { e.Handled = true; DoOk(); }
                    else if (e.KeyCode == Keys.Escape) { e.Handled = true; this.DialogResult = DialogResult.Cancel; this.Close(); }
                }
                catch { }
            };
            // Keeps the single column as wide as the list's client area, so row backgrounds fill
            // the full width.
            _lv.HandleCreated += (s, e) => { try { AutoSizeColumns(); } catch { } };
            _lv.Resize += (s, e) => { try { AutoSizeColumns(); } catch { } };

            // ── BOTTOM BAR ────────────────────────────────────────────
            // ── BUTTONS ───────────────────────────────────────────────
            System.Windows.Forms.Button MakeBtn(string txt,
                System.Drawing.Color fg, System.Drawing.Color border,
                System.Drawing.Color back)
            {
                // Creates a flat button whose hover color brightens the back color by +14, +10 and
                // +4, each capped at 255; (18,18,24) becomes (32,28,28). Only the button whose
                // text is "OK" gets a bold font.
                return new System.Windows.Forms.Button
                {
                    Text = txt, Width = ScalePx(90), Height = ScalePx(34), FlatStyle = FlatStyle.Flat,
                    BackColor = back, ForeColor = fg,
                    Font = new System.Drawing.Font("Segoe UI", 9f, txt == "OK" ? FontStyle.Bold : FontStyle.Regular),
                    Cursor = Cursors.Hand,
                    FlatAppearance = { BorderColor = border,
                        MouseOverBackColor = System.Drawing.Color.FromArgb(
                            Math.Min(back.R + 14, 255), Math.Min(back.G + 10, 255),
                            Math.Min(back.B + 4, 255)) }
                };
            }

            var bottom = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.FromArgb(12, 10, 6),
                Margin = new Padding(0),
                Padding = new Padding(ScalePx(12), 0, ScalePx(12), ScalePx(8))
            };
            // Draws a 4 px gold fade from the top edge downward, plus a solid line along the top,
            // separating the bar from the list.
            bottom.Paint += (s, e) =>
            {
                using var accent = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Point(0, 0),
                    new Point(0, ScalePx(4)),
                    System.Drawing.Color.FromArgb(100, 201, 168, 76),
                    System.Drawing.Color.Transparent);
                e.Graphics.FillRectangle(accent, 0, 0, bottom.Width, ScalePx(4));

                using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(120, 201, 168, 76));
                e.Graphics.DrawLine(pen, 0, 0, bottom.Width, 0);
            };

            _clear = MakeBtn("Clear",
                System.Drawing.Color.FromArgb(80, 80, 95),
                System.Drawing.Color.FromArgb(40, 40, 55),
                System.Drawing.Color.FromArgb(18, 18, 24));
            _cancel = MakeBtn("Cancel",
                System.Drawing.Color.FromArgb(100, 100, 118),
                System.Drawing.Color.FromArgb(40, 40, 55),
                System.Drawing.Color.FromArgb(18, 18, 24));
            _ok = MakeBtn("OK", Gold,
                System.Drawing.Color.FromArgb(120, 201, 168, 76),
                System.Drawing.Color.FromArgb(42, 32, 8));

            // Clear returns a confirmed OK with a null code, so the caller can tell "clear the
            // value" apart from Cancel.
            _clear.Click += (s, e) =>
            {
                SelectedCode = null;
                IsConfirmed = true;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            _cancel.Click += (s, e) =>
            {
                IsConfirmed = false;
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            _ok.Click += (s, e) => DoOk();

            // Centers the buttons in the bar height below a 3 px gap, with OK at the right, Cancel
            // 8 px to its left and Clear at the left. At 96 DPI with a 115 px bar: 3 + (112 − 34)
            // / 2 = 42.
            void LayoutBottom()
            {
                int topGap = ScalePx(3);
                int usableH = bottom.Height - topGap;
                int btnY = topGap + (usableH - _ok.Height) / 2;
                _ok.Location = new Point(bottom.Width - _ok.Width - ScalePx(12), btnY);
                _cancel.Location = new Point(_ok.Left - _cancel.Width - ScalePx(8), btnY);
                _clear.Location = new Point(ScalePx(12), btnY);
            }

            bottom.Resize += (s, e) => LayoutBottom();
            bottom.HandleCreated += (s, e) => LayoutBottom();

            bottom.Controls.Add(_ok);
            bottom.Controls.Add(_cancel);
            bottom.Controls.Add(_clear);
            root.Controls.Add(bottom, 0, 3);

            // The initial fill uses the unfiltered list and applies the caller's preselection.
            LoadItems(_allCodes, preSelected);

            // Once shown, the column is sized to the real width, the count is refreshed and the
            // search box gets focus, so typing filters at once.
            Shown += (s, e) =>
            {
                try
                {
                    AutoSizeColumns();
                    UpdateCount();
                    _search.Focus();
                }
                catch { }
            };
        }

        // ── Load items — select preSelected ──────────────────────────
        private void LoadItems(string[] codes, string preSelected)
        {
            // LoadItems is also reached from ApplyFilter, so it guards against the list not
            // existing yet.
            if (_lv == null) return;
            // The preselection is trimmed and matched case-insensitively; a blank value selects
            // nothing.
            var preSel = string.IsNullOrWhiteSpace(preSelected) ? null : preSelected.Trim();
            // Batching the clear and adds means the list repaints once instead of once per row.
            _lv.BeginUpdate();
            _lv.Items.Clear();
            ListViewItem reSelectItem = null;

            // If more than one row matched, the last one would win; _allCodes is already distinct,
            // so at most one matches.
            foreach (var code in codes ?? Array.Empty<string>())
            {
                var item = new ListViewItem(code) { Font = ItemFont };
                _lv.Items.Add(item);
                if (preSel != null && string.Equals(code, preSel, StringComparison.OrdinalIgnoreCase))
                    reSelectItem = item;
            }
            _lv.EndUpdate();

            // Selecting here raises SelectedIndexChanged, and EnsureVisible scrolls the row into
            // view.
            if (reSelectItem != null)
            {
                reSelectItem.Selected = true;
                reSelectItem.Focused = true;
                reSelectItem.EnsureVisible();
            }
            UpdateCount();
            AutoSizeColumns();
        }

        // ── Filter ────────────────────────────────────────────────────
        private void ApplyFilter(string filter)
        {
            // The selection is captured before the rebuild so it survives when the selected code
            // still passes the filter. Example: "AB-12" is selected and the filter becomes "ab" →
            // it stays selected. If the filter becomes "x", no row is selected.
            filter = (filter ?? "").Trim();
            var currentSelected = GetSelectedCode();

            // An empty filter reuses _allCodes directly; otherwise rows are kept by
            // case-insensitive substring test.
            string[] filtered = string.IsNullOrEmpty(filter)
                ? _allCodes
                : _allCodes.Where(c => c != null &&
                  c.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();

            LoadItems(filtered, currentSelected);
        }

        private void AutoSizeColumns()
        {
            if (_lv?.Columns == null || _lv.Columns.Count == 0) return;
            // Leaves 2 px of slack and never goes below 50 px.
            _lv.Columns[0].Width = Math.Max(50, _lv.ClientSize.Width - 2);
        }
        private void UpdateCount()
        {
            if (_lv == null) return;
            // Since MultiSelect is off, the selected count is always shown as 0 or 1.
            int selCount = (_lv.SelectedItems?.Count > 0) ? 1 : 0;
            if (_lblCount != null)
                _lblCount.Text = $"{selCount} / {_lv.Items.Count}";
        }
        /// <summary>
        /// Returns the trimmed text of the first selected row, or null when nothing is selected,
        /// the text is blank or the lookup throws.
        /// </summary>
        private string GetSelectedCode()
        {
            try
            {
                if (_lv?.SelectedItems == null || _lv.SelectedItems.Count == 0) return null;
                string txt = _lv.SelectedItems[0]?.Text;
                return string.IsNullOrWhiteSpace(txt) ? null : txt.Trim();
            }
            catch { return null; }
        }
        /// <summary>
        /// With no row selected, SelectedCode becomes null and the result still counts as
        /// confirmed.
        /// </summary>
        private void DoOk()
        {
            SelectedCode = GetSelectedCode();
            IsConfirmed = true;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        // ── Hover tracking ────────────────────────────────────────────
        private void Lv_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // GetItemAt returns null over empty space, which maps to -1 (no hover).
                int newHot = _lv.GetItemAt(e.X, e.Y)?.Index ?? -1;
                if (newHot != _hotIndex)
                {
                    int prevHot = _hotIndex;
                    _hotIndex = newHot;
                    // Only the old and new hover rows are repainted, and only when their indexes
                    // are still in range.
                    if (prevHot >= 0 && prevHot < _lv.Items.Count) _lv.RedrawItems(prevHot, prevHot, true);
                    if (_hotIndex >= 0 && _hotIndex < _lv.Items.Count) _lv.RedrawItems(_hotIndex, _hotIndex, true);
                }
            }
            catch { }
        }

        // ── Snap panel to match parent perfectly (height + edges) ──────
        private void SnapToOwner()
        {
            try
            {
                // Without an owner form, the dialog keeps its own size and position.
                if (_ownerForm == null) return;
                var ownerBounds = _ownerForm.Bounds;

                // Always match parent height exactly
                Height = ownerBounds.Height;

                // Prefer attaching to the right of parent
                var screen = Screen.FromPoint(new Point(ownerBounds.Right, ownerBounds.Top));
                // The screen is chosen from the owner's top-right corner. The dialog goes to the
                // right if it fits inside that screen's working area, otherwise to the left.
                // Example: owner right edge 1800, width 400, working area right 1920 → 2200 >
                // 1920, so x is the owner's Left minus 400.
                var wa = screen.WorkingArea;
                int x = ownerBounds.Right + Width <= wa.Right
                    ? ownerBounds.Right
                    : ownerBounds.Left - Width;

                // The top edge is aligned with the owner; together with the height set above, both
                // edges line up.
                Location = new Point(x, ownerBounds.Top);
            }
            catch { }
        }

        private void SingleOwner_Move(object sender, EventArgs e)
        {
            // Re-snapping only happens while the dialog is visible and has a handle; this handles
            // both Move and Resize.
            try { if (IsHandleCreated && Visible) SnapToOwner(); } catch { }
        }

        // ── Tool window style (no taskbar entry) ──
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Setting the bit in CreateParams applies it when the native window is created.
                cp.ExStyle |= 0x80;  // WS_EX_TOOLWINDOW
                return cp;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // Explicitly re-enables the owner window once the dialog is shown, so the owner
                // still accepts input while the picker is open.
                if (Owner != null && Owner.IsHandleCreated)
                    NativeMethods.EnableWindow(Owner.Handle, true);
            }
            catch { }
        }

        // ── Apply corner radius region ────────────────────────────────
        private void ApplySingleRegion()
        {
            try
            {
                // Builds a rounded rectangle from four quarter arcs of radius 12 (scaled), going
                // clockwise from the top-left corner.
                int r = Sc(12);
                int w = this.Width, h = this.Height;
                using var path = new System.Drawing.Drawing2D.GraphicsPath();
                path.AddArc(0, 0, r * 2, r * 2, 180, 90);
                path.AddArc(w - r * 2, 0, r * 2, r * 2, 270, 90);
                path.AddArc(w - r * 2, h - r * 2, r * 2, r * 2, 0, 90);
                path.AddArc(0, h - r * 2, r * 2, r * 2, 90, 90);
                path.CloseFigure();
                // The old region is disposed only after the new one is assigned, so the form
                // always has a valid region.
                var oldRegion = this.Region;
                this.Region = new System.Drawing.Region(path);
                oldRegion?.Dispose();
            }
            catch { }
        }

        // ── Any close other than OK leaves the dialog unconfirmed ──
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Any close whose DialogResult is not OK, including the native close or Escape, leaves
            // IsConfirmed false.
            base.OnFormClosing(e);
            if (this.DialogResult != DialogResult.OK)
                this.IsConfirmed = false;
        }

        // Keep Palette/main UI enabled while CodePicker is open.
        private static class NativeMethods
        {
            /// <summary>
            /// Native call used by OnShown to re-enable the owner window.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "EnableWindow")]
            internal static extern bool EnableWindow(IntPtr hWnd, bool enable);
        }

        // ── Modeless show, pumps messages until the dialog closes ──
        public static bool ShowFollowing(IWin32Window owner,
            string title, string[] allCodes, string preSelected, out string selectedCode,
            ref Form activeDialogRef)
        {
            // The out value defaults to null, so every path that returns false also reports null.
            selectedCode = null;
            using var dlg = new SingleCodePickerDialog(title, allCodes, preSelected);
            // Only a Form owner gets snapping and following; for any other IWin32Window owner,
            // _ownerForm stays null.
            if (owner is Form form)
                dlg._ownerForm = form;   // truyền owner Form trực tiếp, không qua IWin32Window

            // Set before Show so the caller's reference points at the open dialog for the whole
            // message loop.
            activeDialogRef = dlg;
            dlg.Show(owner);

            // Blocks this call while still processing UI messages: DoEvents pumps messages and
            // each pass sleeps 16 ms. The loop ends once Close hides the dialog, after which the
            // using disposes it.
            while (dlg.Visible)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(16);
            }

            // Both checks are needed: DialogResult alone does not prove that OK, Enter,
            // double-click or Clear set IsConfirmed.
            if (dlg.DialogResult == System.Windows.Forms.DialogResult.OK && dlg.IsConfirmed)
            {
                selectedCode = dlg.SelectedCode;
                return true;
            }
            return false;
        }
    }
}
