/*
 * Shows a borderless, DPI-scaled tool window that lists shape codes as owner-drawn checkable rows
 * and returns the codes the user ticked. The constructor cleans and sorts the incoming codes,
 * builds a five-row layout (header, All/None, search, list, buttons) and fills the list through
 * LoadItems. Each row's checked state lives in its ListViewItem.Tag as a bool. ApplyFilter
 * rebuilds the rows from _allCodes and keeps ticked codes that the filter hides in _hiddenChecked,
 * so GetCheckedCodes can still return them. ShowFollowing opens the dialog non-modally beside its
 * owner form and pumps messages until it closes, then reports the selection, whether Clear was
 * pressed, and whether the user confirmed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ExportSolidPlugin.Palette
{
    // =========================================================
    // CODES PICKER — BricsCAD Layers panel style
    // DPI: all base px values scaled by screen DPI via Sc()
    // =========================================================
    internal class CodesPickerDialog : Form
    {
        // =========================
        // PALETTE — same as main
        // =========================
        private static readonly Color BgBase  = Color.FromArgb( 14,  14,  18);
        private static readonly Color BgCard  = Color.FromArgb( 22,  22,  28);
        private static readonly Color BgDeep  = Color.FromArgb(  5,   5,   7);
        /// <summary>
        /// Rows alternate between the light BgRow1 (even index) and the dark BgRow2 (odd index), so
        /// DrawSubItem picks a text and checkbox colour that matches each one.
        /// </summary>
        private static readonly Color BgRow1  = Color.FromArgb(240, 240, 245);
        private static readonly Color BgRow2  = Color.FromArgb( 20,  20,  26);
        private static readonly Color BgHover = Color.FromArgb(255, 248, 220);
        private static readonly Color BgSel   = Color.FromArgb(240, 220, 140); // light gold
        private static readonly Color Gold    = Color.FromArgb(201, 168,  76);
        private static readonly Color TxtMain = Color.FromArgb(210, 210, 220);
        /// <summary>
        /// One shared static font is given to every ListViewItem in LoadItems, so it is never
        /// disposed per row.
        /// </summary>
        private static readonly Font ItemFont = new Font("Segoe UI", 10f);
        /// <summary>
        /// Edit-control message that sets the grey placeholder text shown in the empty search box.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        // WS_EX_TOOLWINDOW
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // WS_EX_TOOLWINDOW gives the window a small tool-window frame and keeps it out of
                // the taskbar and Alt+Tab list.
                cp.ExStyle |= 0x80; // TOOLWINDOW
                return cp;
            }
        }

        // ===== Controls =====
        private TextBox      _search;
        private Label        _lblCount;
        private ListView     _lv;
        private Button       _ok, _cancel, _clear;
        /// <summary>
        /// Caches the DPI ratio once it has been measured; 0 means DpiScale has not measured it
        /// yet.
        /// </summary>
        private float        _dpiScale = 0f;
        /// <summary>
        /// Set by ShowFollowing before the dialog is shown, so the Load handler and SnapToOwner can
        /// place the dialog beside this form and follow it.
        /// </summary>
        internal Form        _ownerForm = null;  // کنترل پنجره مادر

        // شروع همزمان owner
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // Re-enables the owner window once the dialog is up, so the owner keeps taking
                // input while the dialog is open.
                if (Owner != null && Owner.IsHandleCreated)
                    NativeMethods.EnableWindow(Owner.Handle, true);
            }
            catch { }

        }


        // Anything other than OK counts as not confirmed
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Any close that does not carry DialogResult.OK (Escape, the ✕ label, Cancel, or a
            // system close) leaves IsConfirmed false, even if a handler set it first.
            if (DialogResult != DialogResult.OK)
                IsConfirmed = false;
        }

        // ===== DPI Scaling =====
        private float DpiScale
        {
            get
            {
                // Measures only once. A failed Graphics call falls back to 1.0, meaning no
                // scaling.
                if (_dpiScale <= 0f)
                {
                    try
                    {
                        using var g = this.CreateGraphics();
                        _dpiScale = g.DpiX / 96f;
                    }
                    catch { _dpiScale = 1f; }
                }
                return _dpiScale;
            }
        }

        /// <summary>
        /// Rounds a 96-DPI pixel value to the current DPI; at 144 DPI the ratio is 1.5, so
        /// ScalePx(66) gives 99.
        /// </summary>
        private int ScalePx(int px) => (int)Math.Round(px * DpiScale);

        // === فقط برای سازنده ===
        private static int Sc(int px)
        {
            try
            {
                // Uses the screen device context, so it works before the form has a handle. If
                // that call fails, the value is returned unscaled.
                using var g = Graphics.FromHwnd(IntPtr.Zero);
                return (int)Math.Round(px * g.DpiX / 96f);
            }
            catch { return px; }
        }

        // ===== Panel sizes نسبی به DPI (مثل سایر پنل‌ها) =====
        private int _bottomH
        {
            get
            {
                try
                {
                    using var g = this.CreateGraphics();
                    // Height of the button row, recomputed on every read; at 120 DPI, 115 × 1.25 =
                    // 143.75 rounds to 144.
                    return (int)Math.Round(115f * g.DpiX / 96f);
                }
                catch { return 115; }
            }
        }

        /// <summary>
        /// True only after the Clear button was pressed; ShowFollowing passes it out as wasCleared.
        /// </summary>
        public bool WasCleared { get; private set; }
        /// <summary>
        /// Set true by DoOk and by Clear. OnFormClosing resets it to false whenever the result is
        /// not OK.
        /// </summary>
        public bool IsConfirmed { get; private set; }

        /// <summary>
        /// Full cleaned, sorted and distinct code list; every filter pass starts again from this
        /// array.
        /// </summary>
        private string[] _allCodes = Array.Empty<string>();
        /// <summary>
        /// Trimmed search text. Besides driving ApplyFilter, DrawSubItem reads it to highlight the
        /// match in each row.
        /// </summary>
        private string _currentFilter = "";
        /// <summary>
        /// Ticked codes that the current filter hides. GetCheckedCodes adds them to the visible
        /// ticked rows, so filtering never drops a tick.
        /// </summary>
        private HashSet<string> _hiddenChecked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Index of the row under the mouse, or -1 when the mouse is over no row.
        /// </summary>
        private int _hotIndex = -1; // آیتم خاکستری (hover)
        /// <summary>
        /// Filled by DoOk, or emptied by Clear; it stays empty when the dialog is cancelled.
        /// </summary>
        public string[] SelectedCodes { get; private set; } = Array.Empty<string>();

        // ===== Constructor =====
        public CodesPickerDialog(string title, string[] allCodes, string[] preSelected)
        {
            // A blank title falls back to the window text here, while the header paint falls back
            // to a shorter caption of its own.
            Text = string.IsNullOrWhiteSpace(title) ? "Set Codes (Global)" : title;
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = BgDeep;
            // Manual position and no border: the size is DPI-scaled, and SnapToOwner later resets
            // the height and location from the owner.
            ClientSize = new Size(Sc(400), Sc(560));

            // Runs after ShowFollowing has set _ownerForm and called Show(owner). It snaps the
            // dialog beside the owner, cuts the rounded region, and makes the dialog follow the
            // owner's moves and resizes.
            Load += (s, e) =>
            {
                SnapToOwner();
                ApplyRegion();
                if (Owner != null)
                {
                    if (_ownerForm != null)
                    {
                        _ownerForm.Move   += Owner_MoveOrResize;
                        _ownerForm.Resize += Owner_MoveOrResize;
                    }
                    // Removes the owner Move/Resize handlers when the dialog closes, so the owner
                    // no longer calls into the closed dialog.
                    FormClosed += (fs, fe) =>
                    {
                        try
                        {
                            if (_ownerForm != null)
                            {
                                _ownerForm.Move   -= Owner_MoveOrResize;
                                _ownerForm.Resize -= Owner_MoveOrResize;
                            }
                        }
                        catch { }
                    };
                }
            };
            // The rounded window region depends on Width and Height, so it is rebuilt on every
            // size change.
            SizeChanged += (s, e) => ApplyRegion();

            // ensure nice sorting + unique (OrdinalIgnoreCase)
            _allCodes = (allCodes ?? Array.Empty<string>())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => x.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToArray();

            // Preselected codes are blank-filtered and trimmed the same way, then matched
            // case-insensitively. For the code list just built: input {" b", "A", "a", "", null}
            // drops the empty and null entries, trims " b" to "b", keeps the first of "A"/"a", and
            // sorts to {"A", "b"}.
            var pre = new HashSet<string>(
                (preSelected ?? Array.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // Single-column grid whose five rows hold the header, the All/None buttons, the search
            // box, the list and the button bar, in that order.
            var rootLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(0),
                Margin = new Padding(0),
                BackColor = BgDeep
            };
            // Dynamically set bottom row height from DPI-scaled _bottomH
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ScalePx(66)));  // header
            // The three fixed rows use the cached ScalePx ratio. Only the list row is a
            // percentage, so it alone grows or shrinks with the window.
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ScalePx(38)));  // All/None
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ScalePx(44)));  // search
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent,  100f));          // list
            // Fixed height for the button row. RepositionBtns centres the buttons vertically
            // inside it.
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, _bottomH));      // bottom (responsive)
            Controls.Add(rootLayout);

            // ── Header — همون گرادیانت + گیفت بیضی شبیه main panel ──
            var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 14, 8), Margin = new Padding(0) };
            // First of two Paint handlers on the header: it draws the dark gold gradient, the left
            // accent bar and the fading bottom line. The second handler, added later, draws the
            // text on top.
            header.Paint += (s, e) => {
                var g = e.Graphics;
                var r = header.ClientRectangle;
                // گرادیانت طلایی/تیره
                using (var lgb = new LinearGradientBrush(new Point(0,0), new Point(0,r.Height),
                    Color.FromArgb(38,32,10), Color.FromArgb(22,18,6)))
                    g.FillRectangle(lgb, r);
                // نوار چپ طلایی
                using (var b = new SolidBrush(Gold))
                    g.FillRectangle(b, 0, 0, Sc(4), r.Height);
                // خط پایین طلایی
                using (var gb = new LinearGradientBrush(new Point(0, r.Bottom-Sc(4)), new Point(0, r.Bottom),
                    Color.FromArgb(100,201,168,76), Color.Transparent))
                    g.FillRectangle(gb, 0, r.Bottom-Sc(4), r.Width, Sc(4));
                // A 1.5 px line two pixels above the bottom edge sharpens the lower border of the
                // header.
                using (var p = new Pen(Color.FromArgb(140,201,168,76),1.5f))
                    g.DrawLine(p, 0, r.Bottom-2, r.Width, r.Bottom-2);
            };

            // ── Icon badge: Segoe UI Symbol ≡ (همون main panel) ──
            var iconBadge = new Panel { Width = Sc(42), Height = Sc(42), BackColor = Color.Transparent };
            // Draws the badge: a rounded, gold-bordered square inset 2 px on each side, with a
            // centred "≡" glyph.
            iconBadge.Paint += (s, e) => {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // رسم badge گرد با border طلایی
                var r = new Rectangle(2, 2, iconBadge.Width-4, iconBadge.Height-4);
                // The path comes from RoundedPanel.GetRoundRectPath with a corner radius of 8.
                using (var path = RoundedPanel.GetRoundRectPath(r, 8))
                {
                    using (var fg = new SolidBrush(Color.FromArgb(45,35,10))) g.FillPath(fg, path);
                    using (var pb = new Pen(Color.FromArgb(120,201,168,76),1.5f)) g.DrawPath(pb, path);
                }
                // آیکن hamburger شبیه main panel
                using (var gb = new SolidBrush(Gold))
                {
                    using var sf = new StringFormat { Alignment=StringAlignment.Center, LineAlignment=StringAlignment.Center };
                    using var badgeFont = new Font("Segoe UI",18f,FontStyle.Bold);
                    // The glyph is centred in the inset rectangle, so it stays centred in the
                    // badge whatever the badge size.
                    g.DrawString("≡", badgeFont, gb,
                        r, sf);
                }
            };

            // Runs after the gradient handler, so the title and subtitle are painted over the
            // background.
            header.Paint += (s, e) => {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Text starts right of the badge; at 96 DPI that is 16 + 42 + 12 = 70 px, and
                // Sc(44) is kept clear on the right for the close label.
                int textX = Sc(16)+iconBadge.Width + Sc(12);
                int textW = header.Width - textX - Sc(44);
                // Skips the text when the header is too narrow for even a few pixels of it.
                if (textW < 4) return;
                using (var titleBrush = new SolidBrush(Color.FromArgb(230,220,195)))
                using (var titleFont = new Font("Segoe UI", 11f, FontStyle.Bold))
                {
                    using var sf = new StringFormat { Trimming=StringTrimming.EllipsisCharacter, FormatFlags=StringFormatFlags.NoWrap };
                    // The title is cut with an ellipsis on a single line instead of wrapping.
                    g.DrawString(string.IsNullOrWhiteSpace(title) ? "Set Codes" : title, titleFont, titleBrush,
                        new RectangleF(textX, Sc(10), textW, Sc(24)), sf);
                }
                using (var subBrush = new SolidBrush(Color.FromArgb(120,201,168,76)))
                using (var subFont  = new Font("Segoe UI", 8f))
                {
                    g.DrawString("Select shape codes to export", subFont, subBrush,
                        new RectangleF(textX, Sc(34), textW, Sc(18)));
                }
            };

            // A label used as a close button; it turns red while the mouse is over it.
            var btnX = new Label
            {
                Text = "✕",
                Width = Sc(36), Height = Sc(36),
                Font = new Font("Segoe UI", 10f),
                ForeColor = Color.FromArgb(60,60,75),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            // Closes as a cancel, so ShowFollowing returns false.
            btnX.Click += (s,e) => { IsConfirmed=false; DialogResult=DialogResult.Cancel; Close(); };
            btnX.MouseEnter += (s,e) => { btnX.ForeColor = Color.FromArgb(220,80,80); btnX.Invalidate(); };
            btnX.MouseLeave += (s,e) => { btnX.ForeColor = Color.FromArgb(60,60,75); btnX.Invalidate(); };

            // Keeps the badge vertically centred at the left, and the close label vertically
            // centred 6 px from the right edge, whenever the header changes size.
            header.Resize += (s,e) => {
                iconBadge.Location = new Point(Sc(16), (header.Height-iconBadge.Height)/2);
                btnX.Location = new Point(header.Width-btnX.Width-Sc(6),
                                          (header.Height-btnX.Height)/2);
            };
            // Does the same placement when the handle is created, so the positions are right
            // before the first resize.
            header.HandleCreated += (s,e) => {
                iconBadge.Location = new Point(Sc(16), (header.Height-iconBadge.Height)/2);
                btnX.Location = new Point(header.Width-btnX.Width-Sc(6),
                                          (header.Height-btnX.Height)/2);
            };
            header.Controls.Add(iconBadge);
            header.Controls.Add(btnX);
            rootLayout.Controls.Add(header, 0, 0);

            // ── All / None row ──
            var allNoneRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                BackColor = Color.FromArgb(22,18,8), Margin = new Padding(0)
            };
            // Draws faint top and bottom rules plus a short vertical divider between the two
            // button cells, inset 6 px at each end.
            allNoneRow.Paint += (s,e) =>
            {
                using (var p = new Pen(Color.FromArgb(60,201,168,76),1)) e.Graphics.DrawLine(p,0,0,allNoneRow.Width,0);
                using (var p = new Pen(Color.FromArgb(60,201,168,76),1)) e.Graphics.DrawLine(p,0,allNoneRow.Height-1,allNoneRow.Width,allNoneRow.Height-1);
                using (var p = new Pen(Color.FromArgb(40,201,168,76),1)) e.Graphics.DrawLine(p,allNoneRow.Width/2,6,allNoneRow.Width/2,allNoneRow.Height-6);
            };
            allNoneRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            allNoneRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            rootLayout.Controls.Add(allNoneRow, 0, 1);

            // Builds a flat button and paints it fully itself. The hover and pressed flags are
            // captured per button, so each button tracks its own state.
            Button MakeAllNoneBtn(string txt, string emoji)
            {
                var b = new Button
                {
                    Text = emoji + "  " + txt,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(Sc(5), Sc(4), Sc(5), Sc(4)),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(22,18,6),
                    ForeColor = Color.FromArgb(195,165,75),
                    Font = new Font("Segoe UI",8.5f,FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                // MouseOverBackColor equals BackColor, so the flat style's own hover fill never
                // shows behind the custom paint.
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(22,18,6);
                // Pressed is also cleared on MouseLeave, so dragging off a pressed button does not
                // leave it drawn pressed.
                bool hover = false, pressed = false;
                b.Paint += (s,e) =>
                {
                    var g = e.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    var r = new Rectangle(0,0,b.Width,b.Height);
                    // Fill colour order: pressed first, then hover, then normal. The border gets
                    // brighter on hover (alpha 160 instead of 80).
                    using (var bg = new SolidBrush(pressed?Color.FromArgb(18,14,4):hover?Color.FromArgb(38,30,8):Color.FromArgb(26,21,6)))
                    using (var path = RoundedPanel.GetRoundRectPath(r,5))
                        g.FillPath(bg, path);
                    using (var pb = new Pen(Color.FromArgb(hover?160:80,201,168,76),1f))
                    using (var path = RoundedPanel.GetRoundRectPath(Rectangle.Inflate(r,-1,-1),5))
                        g.DrawPath(pb, path);
                    Color tc = hover ? Gold : Color.FromArgb(170,142,58);
                    using var sf = new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};
                    using (var tb = new SolidBrush(tc)) g.DrawString(b.Text, b.Font, tb, r, sf);
                };
                b.MouseEnter += (s,e) => { hover=true;  b.Invalidate(); };
                b.MouseLeave += (s,e) => { hover=false; pressed=false; b.Invalidate(); };
                b.MouseDown  += (s,e) => { pressed=true; b.Invalidate(); };
                b.MouseUp    += (s,e) => { pressed=false; b.Invalidate(); };
                return b;
            }
            var btnAll  = MakeAllNoneBtn("SELECT ALL", "☑");
            var btnNone = MakeAllNoneBtn("CLEAR ALL",  "☐");
            // Both act only on rows currently in the list; ticked codes hidden by the filter stay
            // in _hiddenChecked and are still returned.
            btnAll.Click  += (s,e) => { try { SetAllChecked(true);  } catch {} };
            btnNone.Click += (s,e) => { try { SetAllChecked(false); } catch {} };
            allNoneRow.Controls.Add(btnAll,  0, 0);
            allNoneRow.Controls.Add(btnNone, 1, 0);

            // ── Search ──
            var searchPanel = new Panel { Dock=DockStyle.Fill, BackColor=Color.FromArgb(16,14,8),
                Margin=new Padding(Sc(10),Sc(5),Sc(10),Sc(5)) };
            // Outlines the search area with a thin rounded gold border, since the TextBox itself
            // has no border.
            searchPanel.Paint += (s,e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var r = new Rectangle(0,0,searchPanel.Width-1,searchPanel.Height-1);
                using (var path = RoundedPanel.GetRoundRectPath(r,6))
                using (var pb = new Pen(Color.FromArgb(55,201,168,76),1.2f))
                    e.Graphics.DrawPath(pb, path);
            };

            // Borderless TextBox that sits inside searchPanel; its bounds are set by the panel's
            // resize code.
            _search = new TextBox
            {
                Font = new Font("Segoe UI", 9.5f),
                BackColor = Color.FromArgb(16,14,8),
                ForeColor = TxtMain,
                BorderStyle = BorderStyle.None
            };
            // Every keystroke rebuilds the visible rows through ApplyFilter, and the list repaints
            // with the new highlight text.
            _search.TextChanged += (s,e) =>
            {
                try { _currentFilter = (_search.Text??"").Trim(); ApplyFilter(_currentFilter); }
                catch {}
            };
            _search.HandleCreated += (s,e) =>
            {
                // wParam 1 keeps the placeholder visible even while the box has focus. It is sent
                // once the handle exists, because the message needs a real window.
                try { SendMessage(_search.Handle, EM_SETCUEBANNER, (IntPtr)1, "  Search codes..."); }
                catch { }
            };

            var lblSrchIco = new Label { Text="⌕", Width=Sc(26), Font=new Font("Segoe UI",13f),
                ForeColor=Color.FromArgb(90,201,168,76), BackColor=Color.Transparent,
                TextAlign=ContentAlignment.MiddleCenter };
            _lblCount = new Label { Width=Sc(62), TextAlign=ContentAlignment.MiddleRight,
                Font=new Font("Consolas",8f), ForeColor=Color.FromArgb(80,201,168,76),
                BackColor=Color.Transparent };

            // Layout inside the search strip: the icon at x = 4, the TextBox from x = 28 to Sc(92)
            // short of the right edge (room for the count), and the count label aligned right.
            searchPanel.Resize += (s,e) =>
            {
                int h=searchPanel.Height;
                lblSrchIco.SetBounds(Sc(4),(h-Sc(22))/2,Sc(22),Sc(22));
                _lblCount.SetBounds(searchPanel.Width-Sc(62),(h-Sc(16))/2,Sc(58),Sc(16));
                // The TextBox keeps its own font-based height and is only centred vertically.
                _search.SetBounds(Sc(28),(h-_search.Height)/2,searchPanel.Width-Sc(92),_search.Height);
            };
            searchPanel.HandleCreated += (s,e) =>
            {
                int h=searchPanel.Height;
                lblSrchIco.SetBounds(Sc(4),(h-Sc(22))/2,Sc(22),Sc(22));
                _lblCount.SetBounds(searchPanel.Width-Sc(62),(h-Sc(16))/2,Sc(58),Sc(16));
                _search.SetBounds(Sc(28),(h-_search.Height)/2,searchPanel.Width-Sc(92),_search.Height);
            };
            searchPanel.Controls.Add(lblSrchIco);
            searchPanel.Controls.Add(_search);
            searchPanel.Controls.Add(_lblCount);
            rootLayout.Controls.Add(searchPanel, 0, 2);

            // ── List (BricsCAD Layers style) ──
            var listBorderPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(50,201,168,76),
                Padding = new Padding(1),
                Margin = new Padding(Sc(10),0,Sc(10),Sc(4))
            };

            // Checkboxes are off and OwnerDraw is on, so every tick, colour and highlight comes
            // from DrawSubItem and the row's Tag.
            _lv = new ListView
            {
                Dock           = DockStyle.Fill,
                View           = View.Details,
                FullRowSelect  = true,
                HideSelection  = true,
                MultiSelect    = false,
                CheckBoxes     = false,
                GridLines      = false,
                Font           = new Font("Segoe UI", 10f),
                BackColor      = BgDeep,
                ForeColor      = TxtMain,
                BorderStyle    = BorderStyle.None,
                OwnerDraw      = true,
                HeaderStyle    = ColumnHeaderStyle.None
            };
            // A single column; AutoSizeColumns stretches it to the list's client width.
            _lv.Columns.Add("Code", 200);
            // The ListView makes each row at least as tall as its small images, so this
            // 1-pixel-wide image list sets the row height to Sc(34).
            _lv.SmallImageList = new ImageList { ImageSize = new Size(1, Sc(34)) };
            listBorderPanel.Controls.Add(_lv);
            rootLayout.Controls.Add(listBorderPanel, 0, 3);

            // ── hide default header — draw nothing, ensures 0 height header ──
            _lv.DrawColumnHeader += (s, e) => { e.DrawDefault = false; };

            // ── DrawItem: هیچ — DrawSubItem همه چیز را می‌کشد ──
            _lv.DrawItem += (s, e) => { };

            // Builds a plain flat button for the bottom bar; only the button with the text "OK"
            // gets a bold font.
            Button MakeBtn(string txt, Color fore, Color border, Color back)
            {
                var btn = new Button
                {
                    Text = txt,
                    Width = Sc(90), Height = Sc(34),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = back,
                    ForeColor = fore,
                    Font = new Font("Segoe UI", 9f, txt == "OK" ? FontStyle.Bold : FontStyle.Regular),
                    Cursor = Cursors.Hand
                };
                btn.FlatAppearance.BorderColor = border;
                // The hover fill is the back colour lightened per channel and capped at 255; for
                // OK, (42,32,8) becomes (56,42,12).
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(
                    Math.Min(back.R + 14, 255), Math.Min(back.G + 10, 255), Math.Min(back.B + 4, 255));
                return btn;
            }

            // ── Row painting: background, checkbox, text with filter highlight ──
            _lv.DrawSubItem += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var rb = e.Bounds;
                // A row counts as ticked only when its Tag is the bool true; any other Tag reads
                // as unticked.
                bool isChecked = e.Item.Tag is bool tagOn && tagOn;
                bool isHot     = e.Item.Index == _hotIndex;
                bool isEven    = e.Item.Index % 2 == 0;

                // Background priority: ticked (light gold) first, then hover, then the alternating
                // light/dark base.
                Color rowBg = isEven ? BgRow1 : BgRow2;
                if (isChecked) rowBg = BgSel;
                else if (isHot) rowBg = BgHover;
                using (var fill = new SolidBrush(rowBg))
                    g.FillRectangle(fill, rb);

                if (isChecked)
                {
                    using (var accent = new SolidBrush(Gold))
                        g.FillRectangle(accent, rb.X, rb.Y + Sc(3), Sc(4), rb.Height - Sc(6));
                }

                // Checkbox: a 15 px rounded square 10 px in from the row's left edge and
                // vertically centred. Fill and border colours follow the ticked state and the row
                // parity.
                var box = new Rectangle(rb.X + Sc(10), rb.Y + rb.Height / 2 - Sc(7), Sc(15), Sc(15));
                using (var boxPath = RoundedPanel.GetRoundRectPath(box, 3))
                using (var boxFill = new SolidBrush(isChecked ? Color.FromArgb(50,201,168,76)
                                                   : isEven ? Color.FromArgb(200,196,186) : Color.FromArgb(35,32,22)))
                    g.FillPath(boxFill, boxPath);
                using (var boxPath = RoundedPanel.GetRoundRectPath(box, 3))
                using (var boxPen = new Pen(isChecked ? Gold
                                           : isEven ? Color.FromArgb(120,120,140) : Color.FromArgb(160,160,180), 1.2f))
                    g.DrawPath(boxPen, boxPath);

                if (isChecked)
                {
                    using (var tick = new Pen(Gold, 1.8f) { LineJoin = LineJoin.Round })
                    {
                        // The two strokes of the tick mark, drawn in box-relative coordinates so
                        // they scale with the box.
                        g.DrawLine(tick, box.X + Sc(3), box.Y + Sc(7),  box.X + Sc(6),  box.Y + Sc(11));
                        g.DrawLine(tick, box.X + Sc(6), box.Y + Sc(11), box.X + Sc(12), box.Y + Sc(3));
                    }
                }

                // The hover outline is drawn only on unticked rows, since ticked rows already
                // stand out.
                if (isHot && !isChecked)
                {
                    using (var hotPen = new Pen(Color.FromArgb(40,201,168,76)))
                        g.DrawRectangle(hotPen, rb.X, rb.Y, rb.Width - 1, rb.Height - 1);
                }

                string itemText = e.Item.Text ?? "";
                int tx = rb.X + Sc(34);
                // Text starts 34 px in, clear of the accent bar and the checkbox, and is centred
                // vertically using the item font height.
                int ty = rb.Y + (rb.Height - e.Item.Font.Height) / 2;
                Color textColor = isChecked ? Color.FromArgb(120,80,0)
                                : isHot     ? Color.FromArgb(80,55,0)
                                : isEven    ? Color.FromArgb(30,30,38)
                                            : Color.FromArgb(235,235,242);

                // Only the first case-insensitive occurrence is highlighted. After ApplyFilter
                // every visible row contains the filter, so with a non-empty filter this branch
                // paints all rows.
                if (!string.IsNullOrEmpty(_currentFilter) &&
                    itemText.IndexOf(_currentFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Splits the text around the match; with text "AB12" and filter "b1", pos is
                    // 1, so before = "A", match = "B1", after = "2".
                    int pos = itemText.IndexOf(_currentFilter, StringComparison.OrdinalIgnoreCase);
                    string before = itemText.Substring(0, pos);
                    string match  = itemText.Substring(pos, _currentFilter.Length);
                    string after  = itemText.Substring(pos + _currentFilter.Length);
                    float cx = tx;
                    if (!string.IsNullOrEmpty(before))
                    {
                        using (var tb = new SolidBrush(textColor))
                            g.DrawString(before, e.Item.Font, tb, cx, ty);
                        // MeasureString pads the width it returns, so 2 px are taken off to keep
                        // the three pieces from drifting apart.
                        cx += g.MeasureString(before, e.Item.Font).Width - 2f;
                    }
                    float matchW = g.MeasureString(match, e.Item.Font).Width;
                    using (var hl = new SolidBrush(Color.FromArgb(120,201,168,76)))
                        g.FillRectangle(hl, cx - 1f, ty - 1, matchW + 2f, e.Item.Font.Height + 2);
                    using (var mb = new SolidBrush(Color.FromArgb(180,120,20)))
                    using (var matchFont = new Font(e.Item.Font, FontStyle.Bold))
                        g.DrawString(match, matchFont, mb, cx, ty);
                    // Moves the pen position past the bold match before drawing the rest of the
                    // text.
                    cx += matchW - 2f;
                    if (!string.IsNullOrEmpty(after))
                    {
                        using (var tb = new SolidBrush(textColor))
                            g.DrawString(after, e.Item.Font, tb, cx, ty);
                    }
                }
                else
                {
                    // Without a match, a ticked row's text is drawn in a bold copy of the item
                    // font; the using disposes that copy, and null is ignored for unticked rows.
                    using (var tb = new SolidBrush(textColor))
                    using (var checkedFont = isChecked ? new Font(e.Item.Font, FontStyle.Bold) : null)
                        g.DrawString(itemText, checkedFont ?? e.Item.Font, tb, tx, ty);
                }

                // Bottom separator: strong on light even rows (alpha 180), nearly invisible on
                // dark odd rows (alpha 22).
                using (var sep = new Pen(Color.FromArgb(isEven ? 180 : 22, 201,168,76), 0.5f))
                    g.DrawLine(sep, rb.X, rb.Bottom - 1, rb.Right, rb.Bottom - 1);
            };

            _lv.MouseMove += (s, e) =>
            {
                try
                {
                    // Hot tracking redraws only the row the mouse left and the row it entered, not
                    // the whole list.
                    int idx = _lv.GetItemAt(e.X, e.Y)?.Index ?? -1;
                    if (idx != _hotIndex)
                    {
                        int prev = _hotIndex;
                        _hotIndex = idx;
                        // The bounds check guards against an index left over from before
                        // ApplyFilter rebuilt the rows.
                        if (prev >= 0 && prev < _lv.Items.Count)
                            _lv.RedrawItems(prev, prev, true);
                        if (_hotIndex >= 0 && _hotIndex < _lv.Items.Count)
                            _lv.RedrawItems(_hotIndex, _hotIndex, true);
                    }
                }
                catch { }
            };
            _lv.MouseLeave += (s, e) =>
            {
                try
                {
                    int prev = _hotIndex;
                    _hotIndex = -1;
                    if (prev >= 0 && prev < _lv.Items.Count)
                        _lv.RedrawItems(prev, prev, true);
                }
                catch { }
            };
            _lv.MouseClick += (s, e) =>
            {
                try
                {
                    var it = _lv.GetItemAt(e.X, e.Y);
                    if (it == null) return;
                    // A click anywhere on a row flips its Tag bool; a missing Tag becomes true.
                    it.Tag = !(it.Tag is bool on && on);
                    _lv.RedrawItems(it.Index, it.Index, true);
                    UpdateCount();
                }
                catch { }
            };
            _lv.KeyDown += (s, e) =>
            {
                try
                {
                    // Space toggles the focused row just like a click. Enter confirms through
                    // DoOk, and Escape closes as a cancel.
                    if (e.KeyCode == Keys.Space && _lv.FocusedItem != null)
                    {
                        var it = _lv.FocusedItem;
                        it.Tag = !(it.Tag is bool on && on);
                        _lv.RedrawItems(it.Index, it.Index, true);
                        UpdateCount();
                        e.Handled = true;
                    }
                    else if (e.KeyCode == Keys.Enter)
                    {
                        // Marked handled so the key does no further work in the ListView after
                        // DoOk.
                        e.Handled = true;
                        DoOk();
                    }
                    else if (e.KeyCode == Keys.Escape)
                    {
                        e.Handled = true;
                        DialogResult = DialogResult.Cancel;
                        Close();
                    }
                }
                catch { }
            };
            // Keeps the single column as wide as the list whenever the handle is created or the
            // list resizes.
            _lv.HandleCreated += (s, e) => { try { AutoSizeColumns(); } catch { } };
            _lv.Resize        += (s, e) => { try { AutoSizeColumns(); } catch { } };

            // ═══════════════════════════════════════════════════════════
            // BUTTON BAR — کل پهنا، بدون پنل خارجی، زرد طلایی
            // ═══════════════════════════════════════════════════════════
            // ── Bottom — gradient background + accent line (همون main) ──
            var bottom = new Panel { Dock=DockStyle.Fill,
                BackColor = Color.FromArgb(12, 10, 6),
                Margin    = new Padding(0),
                Padding   = new Padding(Sc(12),0,Sc(12),Sc(8)) };
            // Draws a fading gold band 4 px tall plus a solid line along the top edge of the
            // button bar.
            bottom.Paint += (s,e) =>
            {
                // خط طلایی بالا
                using (var lgb = new LinearGradientBrush(new Point(0,0), new Point(0,Sc(4)),
                    Color.FromArgb(100,201,168,76), Color.Transparent))
                    e.Graphics.FillRectangle(lgb, 0, 0, bottom.Width, Sc(4));
                using (var p = new Pen(Color.FromArgb(120,201,168,76),1f))
                    e.Graphics.DrawLine(p,0,0,bottom.Width,0);
            };

            // دکمه‌ها با Anchor در proper container
            _clear  = MakeBtn("Clear",  Color.FromArgb(80,80,95),  Color.FromArgb(40,40,55),  Color.FromArgb(18,18,24));
            _cancel = MakeBtn("Cancel", Color.FromArgb(100,100,118),Color.FromArgb(40,40,55),  Color.FromArgb(18,18,24));
            _ok     = MakeBtn("OK",     Gold,                      Color.FromArgb(120,201,168,76),Color.FromArgb(42,32,8));

            // Clear confirms with an empty selection and sets WasCleared, so ShowFollowing returns
            // true with no codes and wasCleared set.
            _clear.Click  += (s,e) => { WasCleared=true; SelectedCodes=Array.Empty<string>();
                                        IsConfirmed=true; DialogResult=DialogResult.OK; Close(); };
            // Cancel returns false from ShowFollowing.
            _cancel.Click += (s,e) => { IsConfirmed=false; DialogResult=DialogResult.Cancel; Close(); };
            _ok.Click     += (s,e) => DoOk();

            // Places the buttons by hand: OK against the right padding, Cancel left of OK with an
            // 8 px gap, Clear at the left padding, all on one vertically centred top.
            void RepositionBtns()
            {
                int topGap = Sc(3);
                int usableH = bottom.Height - topGap;
                // هر دکمه توسط DPI مقیاس‌پذیر جداگانه set می‌شود
                int bh  = _ok.Height;
                // At 96 DPI with a 115 px bar: usable height is 115 - 3 = 112, so the top is 3 +
                // (112 - 34) / 2 = 42.
                int okTop = topGap + (usableH - bh) / 2;
                int cW  = _cancel.Width, kW = _ok.Width, gap = Sc(8), pad = Sc(12);
                // With a 400 px bar at 96 DPI, OK sits at 400 - 90 - 12 = 298 and Cancel at 298 -
                // 90 - 8 = 200.
                _ok.Location     = new Point(bottom.Width - kW - pad,  okTop);
                _cancel.Location = new Point(_ok.Left - cW - gap,      okTop);
                _clear.Location  = new Point(pad,                       okTop);
            }
            // Runs on both events, so the buttons are placed before and after every resize.
            bottom.Resize       += (s,e) => RepositionBtns();
            bottom.HandleCreated += (s,e) => RepositionBtns();
            bottom.Controls.Add(_ok);
            bottom.Controls.Add(_cancel);
            bottom.Controls.Add(_clear);
            rootLayout.Controls.Add(bottom, 0, 4);

            // Populate
            LoadItems(_allCodes, pre.ToArray());

            // After the dialog first appears: size the column, refresh the count and put the caret
            // in the search box.
            Shown += (s,e) =>
            {
                try { AutoSizeColumns(); UpdateCount(); _search.Focus(); }
                catch {}
            };
        }

        // ===== Window helpers =====
        private void SnapToOwner()
        {
            try
            {
                // With no owner form, the dialog keeps its constructor size and position.
                if (_ownerForm == null) return;
                var r = _ownerForm.Bounds;
                // sync height with the owner panel (same Y)
                Height = r.Height;
                // The dialog matches the owner's height and top edge. The working area is taken
                // from the screen that holds the owner's top-right corner.
                var scr = Screen.FromPoint(new Point(r.Right, r.Top));
                var wa  = scr.WorkingArea;
                // prefer RIGHT of the owner panel, otherwise LEFT
                Location  = (r.Right + Width <= wa.Right)
                    ? new Point(r.Right, r.Top)
                    : new Point(r.Left - Width, r.Top);
            }
            catch { }
        }
        private void Owner_MoveOrResize(object sender, EventArgs e)
        {
            // Only follows the owner while the dialog is visible.
            try { if (IsHandleCreated && Visible) SnapToOwner(); } catch { }
        }
        private void ApplyRegion()
        {
            try
            {
                using (var path = new GraphicsPath())
                {
                    // Builds a rounded rectangle with corner radius Sc(12) from four quarter arcs,
                    // going clockwise from the top-left corner.
                    int r = Sc(12);
                    int w = Width, h = Height;
                    path.AddArc(0, 0, r * 2, r * 2, 180, 90);
                    path.AddArc(w - r * 2, 0, r * 2, r * 2, 270, 90);
                    path.AddArc(w - r * 2, h - r * 2, r * 2, r * 2, 0, 90);
                    path.AddArc(0, h - r * 2, r * 2, r * 2, 90, 90);
                    path.CloseFigure();
                    // The form takes ownership of the new Region; the previous one is disposed
                    // only after it has been replaced.
                    var oldRegion = Region;
                    Region = new Region(path);
                    oldRegion?.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Holds the user32 import that OnShown uses to re-enable the owner window.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("user32.dll")] internal static extern bool EnableWindow(IntPtr hWnd, bool enable);
        }
        // ===== Data =====
        private void LoadItems(string[] codes, string[] preSelected)
        {
            // Does nothing before the ListView exists.
            if (_lv == null) return;

            var pre = new HashSet<string>(preSelected ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            // BeginUpdate/EndUpdate batch the clear and the additions into a single repaint.
            _lv.BeginUpdate();
            _lv.Items.Clear();

            foreach (var c in (codes ?? Array.Empty<string>()))
            {
                // Tag holds the ticked state as a bool, matched case-insensitively against the
                // preselected codes.
                var item = new ListViewItem(c) { Tag = pre.Contains(c), Font = ItemFont };
                _lv.Items.Add(item);
            }

            // Refreshes the count label and column width after every rebuild, whether called from
            // the constructor or from ApplyFilter.
            _lv.EndUpdate();
            UpdateCount();
            AutoSizeColumns();
        }

        private void ApplyFilter(string filter)
        {
            filter = (filter ?? "").Trim();
            // Must read the ticks before LoadItems clears the rows. The result includes both the
            // visible ticked rows and the earlier _hiddenChecked codes.
            var checkedNow = GetCheckedCodes();
            // An empty filter shows every code. Otherwise codes are kept when they contain the
            // filter text, ignoring case.
            var filtered = string.IsNullOrEmpty(filter) ? _allCodes
                       : _allCodes.Where(c => c != null && c.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            // Ticked codes outside the new filter become the new hidden set. Example: codes A1,
            // A2, B1 with A1 and B1 ticked, filter "A" → the rows are A1 and A2, and
            // _hiddenChecked is {B1}.
            _hiddenChecked = new HashSet<string>(checkedNow.Except(filtered, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            // Reloads using the full ticked set, so visible rows that were ticked stay ticked;
            // clearing the filter later brings B1 back ticked.
            LoadItems(filtered, checkedNow);
        }

        private void AutoSizeColumns()
        {
            if (_lv?.Columns == null || _lv.Columns.Count == 0) return;
            // Fills the client width minus 2 px, with a minimum of 50 px.
            _lv.Columns[0].Width = Math.Max(50, _lv.ClientSize.Width - 2);
        }

        private void UpdateCount()
        {
            if (_lv == null) return;

            // Counts only visible ticked rows, so codes hidden by the filter do not show in the
            // label.
            int selected = 0;
            foreach (ListViewItem it in _lv.Items)
                if (it?.Tag is bool b && b) selected++;

            // Shows for example "3 / 10", or "— / 10" when nothing visible is ticked; the total is
            // the number of visible rows.
            if (_lblCount != null)
                _lblCount.Text = selected > 0 ? $"{selected} / {_lv.Items.Count}" : $"— / {_lv.Items.Count}";
        }

        private void SetAllChecked(bool value)
        {
            // Sets every visible row's Tag; ticked codes hidden by the filter stay as they are.
            if (_lv == null) return;
            _lv.BeginUpdate();
            foreach (ListViewItem it in _lv.Items)
                if (it != null) it.Tag = value;
            _lv.EndUpdate();
            // The range redraw repaints the owner-drawn ticks once after the batch update; it is
            // skipped for an empty list.
            if (_lv.Items.Count > 0)
                _lv.RedrawItems(0, _lv.Items.Count - 1, true);
            UpdateCount();
        }
        // ===== Checked state is read from Tag (single source of truth) =====
        // CheckBoxes=false: the checkbox is owner-drawn; Tag bool holds the state.
        // Checked codes hidden by the search filter are kept in _hiddenChecked.
        private string[] GetCheckedCodes()
        {
            // Returns an empty array before the ListView exists.
            if (_lv == null) return Array.Empty<string>();
            var list = new List<string>();
            foreach (ListViewItem it in _lv.Items)
                if (it?.Tag is bool sel && sel && !string.IsNullOrWhiteSpace(it.Text))
                    list.Add(it.Text.Trim());
            // No duplicates arise here: hidden codes are by construction absent from the current
            // rows. The visible codes come first, followed by the hidden ones.
            list.AddRange(_hiddenChecked);
            return list.ToArray();
        }

        private void DoOk()
        {
            // Captures the ticks before closing, because the rows belong to this form and are
            // disposed with it.
            SelectedCodes = GetCheckedCodes();
            IsConfirmed = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        // ===== Public launcher =====
        public static bool ShowFollowing(
            System.Windows.Forms.IWin32Window owner,
            string title,
            string[] allCodes,
            string[] preSelected,
            out string[] selectedCodes,
            out bool    wasCleared,
            ref Form    activeDialogRef)
        {
            // Defaults that the caller sees when the dialog is cancelled.
            selectedCodes = Array.Empty<string>();
            wasCleared    = false;

            // The dialog is disposed once this method returns, after its results have been copied
            // out.
            using var dlg = new CodesPickerDialog(title, allCodes, preSelected);

            // Always register with the owner form so SnapToOwner/Owner_MoveOrResize/ApplyRegion work
            if (owner is Form ownerForm)
                dlg._ownerForm = ownerForm;

            // Hands the open dialog back to the caller through the ref parameter while it is
            // showing.
            activeDialogRef = dlg;
            // Non-modal Show(owner) keeps the owner usable and places the dialog above it.
            dlg.Show(owner);

            // Manual modal loop — Show(owner) instead of ShowDialog() so owner stays interactive
            while (dlg.Visible)
            {
                // Pumps messages so the dialog stays responsive; the 16 ms sleep keeps the wait
                // loop from spinning the CPU.
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(16);
            }

            // A true result needs both the OK result and IsConfirmed, which DoOk or Clear set.
            if (dlg.DialogResult == DialogResult.OK && dlg.IsConfirmed)
            {
                selectedCodes = dlg.SelectedCodes ?? Array.Empty<string>();
                wasCleared    = dlg.WasCleared;
                return true;
            }
            // Cancel, Escape, the ✕ label and a system close all return false, leaving the default
            // out values.
            return false;
        }
    }
}
