/*
 * Shows a borderless, rounded, dark window that reports an export run. At the top it has a title,
 * an overall counter, a per-surface status row with a mini bar and a gold fill bar. Below that is
 * an owner-drawn tree of corridors, surfaces, codes, tiles and sub-tiles marked with status icons.
 * Most public methods pass their work through SafeInvoke onto the form's thread and swallow any
 * exception. Roots are found again by name in _rootNodes and tiles by the Tag
 * "tile:<surface>:<tile>", so tile updates change nothing unless the matching add call ran first.
 * One _doneTiles counter is advanced by Log TILE lines and by corridor and surface completion. The
 * window cannot close until MarkDone or ForceClose sets _finished, and MarkDone turns the banner
 * into a summary counted from root icons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ExportSolidPlugin.Palette
{

    /// <summary>
    /// Public update methods can be called from any thread because they go through SafeInvoke. The
    /// constructor and PositionLeftOf touch controls directly, so they belong on the thread that
    /// owns the form.
    /// </summary>
    public sealed class ExportProgressWindow : Form
    {
        /// <summary>
        /// Windows theme call, made once the tree's handle exists to apply the "DarkMode_Explorer"
        /// look to it; its return code is discarded.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList);
        /// <summary>
        /// Hides a scroll bar of the given window; SB_HORZ selects the horizontal one.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);
        private const int SB_HORZ = 0;

        // DPI scale — returns px scaled for current monitor DPI
        private static int Sc(int px)
        {
            // Scales against 96 DPI, where sizes are 1:1: at 144 DPI, Sc(14) is round(14 × 144 /
            // 96) = 21. A screen Graphics is created and disposed on every call, and if that
            // throws the unscaled value comes back.
            try
            {
                using (var g = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero))
                    return (int)Math.Round(px * g.DpiX / 96f);
            }
            catch { return px; }
        }

        /// <summary>
        /// Title in the banner's top row; MarkDone hides it to make room for the summary.
        /// </summary>
        private Label _lblTitle;
        /// <summary>
        /// _lblTiles holds the active surface and its tile count, and later the final summary;
        /// _lblStatus is the overall counter at the top right; _lblSolids is built hidden.
        /// </summary>
        private Label _lblTiles, _lblStatus, _lblSolids;
        /// <summary>
        /// Receives every Log line, coloured by GetLineColor.
        /// </summary>
        private RichTextBox _rtb;
        /// <summary>
        /// Kept hidden and used only to hold the overall percentage 0–100; SetPbValue clamps into
        /// it and the visible fill panel is sized from its Value.
        /// </summary>
        private ProgressBar _pb;
        /// <summary>
        /// Gold fill panel of the bottom bar; SetPbValue resizes it.
        /// </summary>
        private Panel _pbFillRef;
        /// <summary>
        /// Track of the bottom bar; its width is the 100 % width for the fill.
        /// </summary>
        private Panel _pbWrapRef;
        /// <summary>
        /// Top banner; its width also sizes the summary label in MarkDone.
        /// </summary>
        private Panel _topBanner;
        /// <summary>
        /// _miniPbFill is the per-surface bar inside a fixed track; its width is always set as a
        /// share of that track's width.
        /// </summary>
        private Panel _miniPbFillUnused, _miniPbFill;
        /// <summary>
        /// Last done/total pair passed to SetActiveSurfaceTiles.
        /// </summary>
        private int _miniPbDone, _miniPbTotal;
        /// <summary>
        /// Disabled until MarkDone enables it and recolours it by outcome.
        /// </summary>
        private Button _btnClose;

        /// <summary>
        /// _totalTiles is the overall bar's denominator (at least 1 after SetTotalTiles).
        /// _doneTiles is the shared numerator, advanced by Log TILE lines and by corridor and
        /// surface completion. _totalSolids sums the numbers parsed from SOLIDS lines.
        /// </summary>
        private int _totalTiles, _doneTiles, _totalSolids;
        /// <summary>
        /// Set by MarkDone or ForceClose; until then the FormClosing handler cancels every close.
        /// </summary>
        private bool _finished;

        // Error collection for TreeView display
        private readonly Dictionary<string, System.Collections.Generic.List<string>> _failureReasons =
            new Dictionary<string, System.Collections.Generic.List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names passed to AddCorridorNode, compared without regard to case.
        /// </summary>
        private readonly HashSet<string> _corridorNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys "surface:tile" recorded by MarkTileSplitting, compared without regard to case.
        /// </summary>
        private readonly HashSet<string> _splitTiles =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Owner-drawn: all node text, lines and colours come from the DrawNode handler built in
        /// BuildUi.
        /// </summary>
        private TreeView _tree;

        /// <summary>
        /// Corridor and surface roots by name, case-insensitive and shared by both kinds, so a
        /// corridor and a surface with the same name map to one node. Separator rows are not stored
        /// here, which keeps them out of MarkDone's counts.
        /// </summary>
        private readonly Dictionary<string, TreeNode> _rootNodes =
            new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-surface tile totals from SetSurfaceTotalTiles; a stored total of 0 stops
        /// UpdateSurfaceNodeCounter from writing a counter.
        /// </summary>
        private readonly Dictionary<string, int> _surfaceTotalTiles =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-surface finished-tile counts, reset to 0 by SetSurfaceTotalTiles and incremented by
        /// MarkTileDone.
        /// </summary>
        private readonly Dictionary<string, int> _surfaceDoneTiles =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// All controls exist once the constructor returns, so updates can be sent before the form
        /// is shown; until a handle exists, SafeInvoke runs them on the calling thread.
        /// </summary>
        public ExportProgressWindow(string title = "Exporting...")
        {
            BuildUi(title);
        }

        /// <summary>
        /// Shows the surface in the status row in amber and empties the mini bar. A blank name
        /// clears the row's text and leaves the bar as it was.
        /// </summary>
        public void SetActiveSurface(string surfaceName)
        {
            SafeInvoke(() =>
            {
                if (string.IsNullOrWhiteSpace(surfaceName))
                {
                    _lblTiles.Text = "";
                    return;
                }
                _lblTiles.Text = "◉  " + surfaceName;
                _lblTiles.ForeColor = Color.FromArgb(180, 160, 70);
                // Refresh repaints at once instead of waiting for the next idle paint.
                _lblTiles.Refresh();
                // Reset mini progress for new surface
                if (_miniPbFill != null)
                {
                    _miniPbFill.Width = 0;
                    _miniPbFill.Parent?.Refresh();
                }
            });
        }
        /// <summary>
        /// Writes "◉ name  done / total tiles" and sizes the mini bar to match. With total 0 or
        /// less the suffix is left out and the bar is emptied; a blank name changes nothing.
        /// </summary>
        public void SetActiveSurfaceTiles(string surfaceName, int done, int total)
        {
            SafeInvoke(() =>
            {
                if (string.IsNullOrWhiteSpace(surfaceName)) return;
                _miniPbDone = done;
                _miniPbTotal = total;
                string suffix = total > 0 ? $"  {done} / {total} tiles" : "";
                _lblTiles.Text = "◉  " + surfaceName + suffix;
                _lblTiles.ForeColor = Color.FromArgb(200, 200, 210);
                _lblTiles.Refresh();
                if (_miniPbFill != null)
                {
                    // Falls back to 440 px when the fill has no parent track.
                    int trackW = _miniPbFill.Parent?.Width ?? 440;
                    // Example: a 348 px track with 3 of 12 done gives 348 × 3 / 12 = 87 px. The
                    // product is formed in int before the division.
                    int newW = total > 0 ? (int)((double)(trackW * done) / total) : 0;
                    _miniPbFill.Width = newW;
                    // Turns green only when the surface is complete (done ≥ total and total > 0);
                    // otherwise it stays blue.
                    _miniPbFill.BackColor = (done >= total && total > 0)
                        ? Color.FromArgb(34, 197, 94)
                        : Color.FromArgb(80, 140, 255);
                    _miniPbFill.Parent?.Refresh();
                }
            });
        }
        /// <summary>
        /// Starts overall counting over, with the bar and _doneTiles back at 0. The stored total is
        /// raised to 1 for values of 0 or less so later percentage divisions never divide by zero.
        /// The label shows the raw value, so total 0 gives "0 / 0".
        /// </summary>
        public void SetTotalTiles(int total)
        {
            SafeInvoke(() =>
            {
                _totalTiles = Math.Max(1, total);
                _pb.Maximum = 100;
                SetPbValue(0);
                _doneTiles = 0;
                _lblStatus.Text = $"{total} / 0";
                _lblStatus.ForeColor = Color.FromArgb(160, 160, 165);
                _lblStatus.Refresh();
            });
        }

        /// <summary>
        /// Registers a surface's tile count and resets its finished count; negative totals are
        /// stored as 0. It then rewrites the surface root with a [0 / total tiles] counter (only if
        /// the root exists and total &gt; 0) and shows the same numbers in the status row.
        /// </summary>
        public void SetSurfaceTotalTiles(string surfaceName, int total)
        {
            SafeInvoke(() =>
            {
                if (string.IsNullOrWhiteSpace(surfaceName))
                    return;
                _surfaceTotalTiles[surfaceName] = Math.Max(0, total);
                _surfaceDoneTiles[surfaceName] = 0;
                UpdateSurfaceNodeCounter(surfaceName);
                // This nested call runs inline, because on the form's thread SafeInvoke sees no
                // InvokeRequired.
                SetActiveSurfaceTiles(surfaceName, 0, total);
            });
        }

        /// <summary>
        /// Ignores blank messages. Every other line is appended to the log box, and its prefix then
        /// decides further effects; the checks below are independent, so one line can trigger more
        /// than one.
        /// </summary>
        public void Log(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;
            SafeInvoke(() =>
            {
                // Her zaman RichTextBox'a da yaz (gizli ama arka planda)
                var lineColor = GetLineColor(message);
                AppendText(message + "\n", lineColor);

                // Progress bar güncelleme
                if (message.StartsWith("TILE_END") || message.StartsWith("TILE: "))
                {
                    // Each TILE_END or "TILE: " line counts one finished unit, capped at
                    // _totalTiles. Example: 3 of 7 gives 3 × 100 / 7 = 42 with integer division.
                    _doneTiles = Math.Min(_doneTiles + 1, _totalTiles);
                    SetPbValue(_totalTiles > 0 ? _doneTiles * 100 / _totalTiles : 0);
                    UpdateLabels();
                }
                // Accepts "SOLIDS: n" at the start of the line or "SOLIDS=n" anywhere in it.
                if (message.StartsWith("SOLIDS: ") || message.Contains("SOLIDS="))
                {
                    TryParseAndAddSolids(message);
                    UpdateLabels();
                }
                // A line such as "TILES: 12" resets overall counting to 12 through SetTotalTiles;
                // a remainder that is not a number is ignored.
                if (message.StartsWith("TILES: ") && int.TryParse(message.Replace("TILES: ", "").Trim(), out int tiles))
                    SetTotalTiles(tiles);
            });
        }


        /// <summary>
        /// Lets the window close without MarkDone: _finished is set before Close so the FormClosing
        /// guard does not cancel. Errors from Close are swallowed.
        /// </summary>
        public void ForceClose()
        {
            SafeInvoke(() =>
            {
                _finished = true;
                try { Close(); }
                catch { }
            });
        }

        /// <summary>
        /// Collects distinct reasons per name, with names compared without case and reasons
        /// compared exactly. A null reason is stored as "Unknown error" and blank names are
        /// ignored. MarkSurfaceDone reads these lists when a surface fails.
        /// </summary>
        public void SetFailureReason(string name, string reason)
        {
            SafeInvoke(() =>
            {
                if (string.IsNullOrWhiteSpace(name))
                    return;
                if (!_failureReasons.ContainsKey(name))
                    _failureReasons[name] = new System.Collections.Generic.List<string>();
                string cleanReason = reason ?? "Unknown error";
                if (!_failureReasons[name].Contains(cleanReason))
                    _failureReasons[name].Add(cleanReason);
            });
        }

        /// <summary>
        /// Ends the run. It fills the overall bar, enables the close button, hides the title and
        /// counter, and turns the status row into a summary counted from the tree's roots. done and
        /// total are optional; only when both are 0 or more are they written to the counter label.
        /// </summary>
        public void MarkDone(bool success = true, int done = -1, int total = -1)
        {
            SafeInvoke(() =>
            {
                _finished = true;
                SetPbValue(100);
                // A failure with some work done is shown in orange, an outright failure in red,
                // and success in green or the gold theme colour.
                bool hasErrors = !success && done > 0;
                // Without explicit counts, success shows _totalTiles / _totalTiles and failure
                // shows "Error ✗".
                _lblStatus.Text = done >= 0 && total >= 0 ? $"{done} / {total}" : (success ? $"{_totalTiles} / {_totalTiles}" : "Error ✗");
                _lblStatus.ForeColor = success ? Color.FromArgb(34, 197, 94)
                    : hasErrors ? Color.FromArgb(234, 142, 40)
                    : Color.FromArgb(220, 60, 60);
                _btnClose.Enabled = true;
                _btnClose.Cursor = Cursors.Hand;
                _btnClose.BackColor = Color.FromArgb(22, 22, 27);
                _btnClose.ForeColor = success ? Theme.Gold
                    : hasErrors ? Color.FromArgb(234, 142, 40)
                    : Color.FromArgb(220, 100, 100);
                _btnClose.Invalidate();

                // Progress ve title'ı gizle, summary göster
                if (_lblTitle != null)
                    _lblTitle.Visible = false;
                if (_lblStatus != null)
                    _lblStatus.Visible = false;

                // Corridor ve surface sayılarını hesapla
                int okCount = 0, failCount = 0, skippedCount = 0;

                // _rootNodes'daki tüm root node'ları say (corridors + surfaces)
                foreach (var kvp in _rootNodes)
                {
                    TreeNode node = kvp.Value;
                    if (node == null) continue;

                    // Classifies each root by its icon: ✗ is failed, ⊘ is skipped, and anything
                    // else is ok, which includes roots still showing ⏳.
                    if (node.Text.Contains("✗"))
                        failCount++;
                    else if (node.Text.Contains("⊘"))
                        skippedCount++;
                    else
                        okCount++;
                }

                // Separator rows are not in _rootNodes, so they never reach this count.
                int itemCount = okCount + failCount + skippedCount;

                // Tiles label — summary
                if (_lblTiles != null)
                {
                    int failedAll = failCount + skippedCount;
                    // Skipped roots count as failed in the summary. Example: 3 ok, 1 ✗ and 1 ⊘
                    // give "Summary  5 / 5  ✓ 3  ✗ 2" in amber. With no ok roots the heading is
                    // "Failed" in red, which also happens when the tree has no roots at all.
                    string heading = okCount == 0 ? "Failed" : failedAll == 0 ? "Complete" : "Summary";
                    _lblTiles.Text = $"{heading}  {itemCount} / {itemCount}     ✓ {okCount}   ✗ {failedAll}";
                    _lblTiles.ForeColor = okCount == 0 ? Color.FromArgb(220, 60, 60)
                        : failedAll == 0 ? Color.FromArgb(34, 197, 94)
                        : Color.FromArgb(220, 180, 80);
                    // The label moves to the top of the banner and widens to banner width minus 32
                    // (at least 200), taking the space of the now hidden title and counter.
                    _lblTiles.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
                    _lblTiles.Location = new Point(Sc(16), Sc(14));
                    _lblTiles.Size = new Size(Math.Max(Sc(200), (_topBanner?.Width ?? Sc(480)) - Sc(32)), Sc(28));
                    _lblTiles.Visible = true;
                    _lblTiles.BringToFront();
                    _topBanner?.Refresh();
                }

                // Mini progress bar 100% veya failed renk
                if (_miniPbFill != null)
                {
                    // Fills the mini bar completely. It is green unless some root failed with ✗;
                    // skipped roots alone leave it green.
                    _miniPbFill.Width = _miniPbFill.Parent?.Width ?? 440;
                    _miniPbFill.BackColor = failCount == 0 ? Color.FromArgb(34, 197, 94) : Color.FromArgb(220, 160, 40);
                    _miniPbFill.Parent?.Refresh();
                }
            });
        }


        /// <summary>
        /// Places the window beside the owner with the same top and height, Sc(380) wide and 8 px
        /// to its left. Unlike most public methods it does not go through SafeInvoke, so it must be
        /// called on the form's thread. Errors are swallowed.
        /// </summary>
        public void PositionLeftOf(Form owner)
        {
            if (owner == null || owner.IsDisposed) return;
            try
            {
                const int gap = 8;
                int w = Sc(380);
                int h = owner.Height;
                int x = owner.Left - w - gap;
                int y = owner.Top;
                // When the left side does not fit on the owner's screen, the window goes to the
                // owner's right instead, and is then pulled back inside the right edge. Example:
                // an owner at Left 300 gives x = 300 − 380 − 8 = −88, so on a screen starting at 0
                // it moves to owner.Right + 8.
                Rectangle screen = Screen.FromControl(owner).WorkingArea;
                if (x < screen.Left) x = owner.Right + gap;
                if (x + w > screen.Right) x = screen.Right - w;
                // The top is clamped to the working area and the height trimmed so the bottom
                // stays on screen.
                if (y < screen.Top) y = screen.Top;
                if (y + h > screen.Bottom) h = screen.Bottom - y;
                // Compared before SetBounds, because afterwards Width and Height already equal w
                // and h.
                bool sizeChanged = Width != w || Height != h;
                // SetBounds runs only when position or size differs, so repeated calls while the
                // owner stays put do nothing.
                if (Bounds.X != x || Bounds.Y != y || Width != w || Height != h)
                    SetBounds(x, y, w, h);
                // Copies the owner's TopMost so both windows follow the same stacking rule.
                TopMost = owner.TopMost;
                // Region'u sadece boyut değiştiğinde oluştur
                if (sizeChanged)
                {
                    // Rebuilds the rounded clip with corner radius Sc(14) from the new size,
                    // disposing the previous Region first.
                    using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        int r = Sc(14);
                        path.AddArc(0, 0, r * 2, r * 2, 180, 90);
                        path.AddArc(Width - r * 2, 0, r * 2, r * 2, 270, 90);
                        path.AddArc(Width - r * 2, Height - r * 2, r * 2, r * 2, 0, 90);
                        path.AddArc(0, Height - r * 2, r * 2, r * 2, 90, 90);
                        path.CloseFigure();
                        Region?.Dispose();
                        Region = new Region(path);
                    }
                }
            }
            catch { }
        }



        // ── TreeView metodları ────────────────────────────────────

        public void AddCorridorNode(string corridorName)
        {
            // The AddCorridorNode body runs on the form's thread.
            SafeInvoke(() =>
            {
                EnsureTreeVisible();
                // Blank names fall back to "Corridor", so several blank-named corridors merge into
                // one root.
                if (string.IsNullOrWhiteSpace(corridorName)) corridorName = "Corridor";
                // A name already in _rootNodes, whether corridor or surface, is not added again.
                if (_rootNodes.ContainsKey(corridorName)) return;
                // A separator goes before every root except the first.
                AddSeparatorIfNeeded();
                // Leading spaces are trimmed when the row is drawn. ⏳ marks the corridor as
                // pending until MarkCorridorDone or MarkCorridorSkipped replaces it.
                var node = new TreeNode("   ⏳   " + corridorName)
                {
                    NodeFont = new Font("Plus Jakarta Sans", 9.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(24, 24, 27)
                };
                _corridorNames.Add(corridorName);
                _rootNodes[corridorName] = node;
                _tree.Nodes.Add(node);
                node.Expand();
                _tree.Refresh();
                AutoScrollTree();
            });
        }

        /// <summary>
        /// Adds a code row under a corridor, creating the corridor root first if needed; that
        /// nested add runs inline, so the lookup right after finds the new node. A null success
        /// shows ● and true shows ✓, both in grey; false shows ✗ in red.
        /// </summary>
        public void AddCodeNode(string corridorName, string code, bool? success = null)
        {
            SafeInvoke(() =>
            {
                EnsureTreeVisible();
                if (string.IsNullOrWhiteSpace(corridorName)) corridorName = "Corridor";
                if (string.IsNullOrWhiteSpace(code)) code = "Code";
                if (!_rootNodes.TryGetValue(corridorName, out TreeNode parent))
                {
                    AddCorridorNode(corridorName);
                    _rootNodes.TryGetValue(corridorName, out parent);
                }
                if (parent == null) return;
                var fore = success == null ? Color.FromArgb(113, 113, 122) : success.Value ? Color.FromArgb(113, 113, 122) : Color.FromArgb(200, 50, 50);
                string icon = success == null ? "●" : success.Value ? "✓" : "✗";
                string prefix = $"       {icon}    {code}";
                var node = new TreeNode(prefix) { ForeColor = fore, NodeFont = new Font("Plus Jakarta Sans", 9f) };
                parent.Nodes.Add(node);
                parent.Expand();
                _tree.Refresh();
                AutoScrollTree();
            });
        }

        /// <summary>
        /// Attaches a ⚠ reason under the first child of the corridor whose text contains codeName,
        /// a substring match, or under the corridor itself when no child matches. Unlike
        /// AddCodeNode, it returns when the corridor does not exist.
        /// </summary>
        public void AddMergeFailNode(string corridorName, string codeName, string reason)
        {
            SafeInvoke(() =>
            {
                EnsureTreeVisible();
                if (string.IsNullOrWhiteSpace(corridorName)) corridorName = "Corridor";
                if (!_rootNodes.TryGetValue(corridorName, out TreeNode corridorNode)) return;
                TreeNode codeNode = null;
                foreach (TreeNode child in corridorNode.Nodes)
                    if (child.Text.Contains(codeName)) { codeNode = child; break; }
                TreeNode parent = codeNode ?? corridorNode;
                var reasonNode = new TreeNode($"         ⚠  {reason}")
                {
                    ForeColor = Color.FromArgb(200, 80, 40),
                    NodeFont = new Font("Plus Jakarta Sans", 8.5f, FontStyle.Italic)
                };
                parent.Nodes.Add(reasonNode);
                parent.Expand();
                _tree.Refresh();
            });
        }

        /// <summary>
        /// Marks a corridor ⊘, which MarkDone counts as skipped, and adds the reason beneath it,
        /// creating the corridor if missing. The icon loop strips any earlier status icon from the
        /// text before the new one is set.
        /// </summary>
        public void MarkCorridorSkipped(string corridorName, string reason)
        {
            SafeInvoke(() =>
            {
                EnsureTreeVisible();
                if (string.IsNullOrWhiteSpace(corridorName)) corridorName = "Corridor";
                if (!_rootNodes.ContainsKey(corridorName)) AddCorridorNode(corridorName);
                if (!_rootNodes.TryGetValue(corridorName, out TreeNode node)) return;
                string text = node.Text.Trim();
                foreach (var icon in new[] { "⏳", "✓", "✗", "⊘" })
                    text = text.Replace(icon, "").Trim();
                node.Text = $"   ⊘   {text}";
                node.ForeColor = Color.FromArgb(200, 50, 50);
                var child = new TreeNode($"       ⚠  {reason}")
                {
                    ForeColor = Color.FromArgb(200, 80, 80),
                    NodeFont = new Font("Plus Jakarta Sans", 8.5f, FontStyle.Italic)
                };
                node.Nodes.Add(child);
                node.Expand();
                _tree.Refresh();
                // Skipping counts as one finished unit on the overall bar, as MarkCorridorDone and
                // MarkSurfaceDone do. Example: _totalTiles 4 with this as the third unit gives 3 ×
                // 100.0 / 4 = 75 %. Only the percentage is capped at 100; _doneTiles itself is not
                // clamped here.
                _doneTiles++;
                int pct = _totalTiles > 0 ? (int)(_doneTiles * 100.0 / _totalTiles) : 0;
                SetPbValue(Math.Min(pct, 100));
                // This label shows the total first, then the finished count.
                _lblStatus.Text = $"{_totalTiles} / {_doneTiles}";
                _lblStatus.ForeColor = Color.FromArgb(160, 160, 165);
                _lblStatus.Refresh();
            });
        }

        /// <summary>
        /// Replaces ⏳ or an earlier ✓/✗ with ✓ in green or ✗ in red, and counts one finished unit.
        /// A corridor never added is ignored, and then the counter does not move either.
        /// </summary>
        public void MarkCorridorDone(string corridorName, bool success)
        {
            SafeInvoke(() =>
            {
                EnsureTreeVisible();
                if (string.IsNullOrWhiteSpace(corridorName)) corridorName = "Corridor";
                if (!_rootNodes.TryGetValue(corridorName, out TreeNode node)) return;
                string icon = success ? "✓" : "✗";
                Color fore = success ? Color.FromArgb(34, 197, 94) : Color.FromArgb(200, 50, 50);
                string text = node.Text.Trim();
                foreach (var ic in new[] { "⏳", "✓", "✗" })
                    text = text.Replace(ic, "").Trim();
                node.Text = $"   {icon}   {text}";
                node.ForeColor = fore;
                node.NodeFont = new Font("Plus Jakarta Sans", 9.5f, FontStyle.Bold);
                _tree.Refresh();
                _doneTiles++;
                int pct = _totalTiles > 0 ? (int)(_doneTiles * 100.0 / _totalTiles) : 0;
                SetPbValue(Math.Min(pct, 100));
                _lblStatus.Text = $"{_totalTiles} / {_doneTiles}";
                _lblStatus.ForeColor = Color.FromArgb(160, 160, 165);
                _lblStatus.Refresh();
            });
        }

        /// <summary>
        /// Creates a root just as AddCorridorNode does, but the name is not put in _corridorNames.
        /// The status row then switches to this surface with an empty mini bar.
        /// </summary>
        public void AddSurfaceNode(string surfaceName)
        {
            SafeInvoke(() =>
            {
                EnsureTreeVisible();
                if (string.IsNullOrWhiteSpace(surfaceName)) surfaceName = "Surface";
                if (_rootNodes.ContainsKey(surfaceName)) return;
                AddSeparatorIfNeeded();
                var node = new TreeNode("   ⏳   " + surfaceName)
                {
                    NodeFont = new Font("Plus Jakarta Sans", 9.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(24, 24, 27)
                };
                _rootNodes[surfaceName] = node;
                _tree.Nodes.Add(node);
                node.Expand();
                _tree.Refresh();
                AutoScrollTree();
                SetActiveSurface(surfaceName);
            });
        }
        /// <summary>
        /// AddSurfaceNode applies the same "Surface" default and duplicate check, so both paths
        /// give the same result.
        /// </summary>
        public void AddSurfaceNodeIfNotExists(string surfaceName)
        {
            SafeInvoke(() =>
            {
                if (string.IsNullOrWhiteSpace(surfaceName)) surfaceName = "Surface";
                if (!_rootNodes.ContainsKey(surfaceName))
                    AddSurfaceNode(surfaceName);
            });
        }

        /// <summary>
        /// Rewrites the surface row as "… → splitting tiles..." in grey, creating the root if
        /// needed. UpdateSurfaceNodeCounter later writes the same text with a [done / total tiles]
        /// suffix.
        /// </summary>
        public void MarkSurfaceSplitting(string surfaceName)
        {
            SafeInvoke(() =>
            {
                EnsureTreeVisible();
                if (string.IsNullOrWhiteSpace(surfaceName)) surfaceName = "Surface";
                if (!_rootNodes.TryGetValue(surfaceName, out TreeNode node))
                {
                    AddSurfaceNode(surfaceName);
                    _rootNodes.TryGetValue(surfaceName, out node);
                }
                if (node == null) return;
                node.Text = "   ⏳   " + surfaceName + "  →  splitting tiles...";
                node.ForeColor = Color.FromArgb(161, 161, 170);
                node.NodeFont = new Font("Plus Jakarta Sans", 9.5f, FontStyle.Bold);
                _tree.Refresh();
                AutoScrollTree();
            });
        }

        /// <summary>
        /// Gives the surface its final ✓ or ✗, brings _failureReasons in line and counts one
        /// finished unit. A failure with no recorded reason gets "Export failed"; a success
        /// discards any reasons collected earlier.
        /// </summary>
        public void MarkSurfaceDone(string surfaceName, bool success)
        {
            SafeInvoke(() =>
            {
                EnsureTreeVisible();
                if (string.IsNullOrWhiteSpace(surfaceName)) surfaceName = "Surface";
                if (!_rootNodes.TryGetValue(surfaceName, out TreeNode node))
                {
                    AddSurfaceNode(surfaceName);
                    _rootNodes.TryGetValue(surfaceName, out node);
                }
                if (node == null) return;
                if (!success && !_failureReasons.ContainsKey(surfaceName))
                    _failureReasons[surfaceName] = new List<string> { "Export failed" };
                if (success && _failureReasons.ContainsKey(surfaceName))
                    _failureReasons.Remove(surfaceName);
                string icon = success ? "✓" : "✗";
                Color fore = success ? Color.FromArgb(34, 197, 94) : Color.FromArgb(200, 50, 50);
                // The whole text is replaced, so any splitting label or tile counter disappears.
                node.Text = $"   {icon}   {surfaceName}";
                node.ForeColor = fore;
                node.NodeFont = new Font("Plus Jakarta Sans", 9.5f, FontStyle.Bold);
                // Error child node'ları SURFACE node'una direkt ekle
                if (!success && _failureReasons.TryGetValue(surfaceName, out var surfErrors)
                    && surfErrors != null && surfErrors.Count > 0)
                {
                    // Varsa eski error child'ları temizle
                    for (int i = node.Nodes.Count - 1; i >= 0; i--)
                    {
                        // Surface error rows carry the tag "error:<surface>", so a repeated
                        // failure call replaces them instead of stacking. Tile error rows, tagged
                        // "error:<surface>:<tile>", do not match and stay.
                        if (node.Nodes[i].Tag?.ToString() == "error:" + surfaceName)
                            node.Nodes.RemoveAt(i);
                    }
                    // Tile listesinin başına, tile'lardan önce ekle
                    for (int i = 0; i < surfErrors.Count; i++)
                    {
                        var errNode = new TreeNode($"   ⚠  {surfErrors[i]}")
                        {
                            ForeColor = Color.FromArgb(180, 80, 80),
                            NodeFont = new Font("Consolas", 8.5f),
                            Tag = "error:" + surfaceName
                        };
                        // Inserting at index i keeps the reasons in list order, ahead of the tile
                        // rows.
                        node.Nodes.Insert(i, errNode);
                    }
                    node.Expand();
                }
                _tree.Refresh();
                _doneTiles++;
                int pct = _totalTiles > 0 ? (int)(_doneTiles * 100.0 / _totalTiles) : 0;
                SetPbValue(Math.Min(pct, 100));
                _lblStatus.Text = $"{_totalTiles} / {_doneTiles}";
                _lblStatus.ForeColor = Color.FromArgb(160, 160, 165);
                _lblStatus.Refresh();
            });
        }

        /// <summary>
        /// Adds a red ✗ tile with an optional ⚠ reason child tagged "skip:…". The tile uses the
        /// same "tile:&lt;surface&gt;:&lt;tile&gt;" tag as AddTileNode, so whichever of the two
        /// runs first wins and the other returns without adding.
        /// </summary>
        public void AddSkippedTileNode(string surfaceName, string tileName, string reason)
        {
            SafeInvoke(() =>
            {
                EnsureTreeVisible();
                if (string.IsNullOrWhiteSpace(surfaceName)) surfaceName = "Surface";
                if (string.IsNullOrWhiteSpace(tileName)) tileName = "TILE";
                if (!_rootNodes.TryGetValue(surfaceName, out TreeNode parent))
                {
                    AddSurfaceNode(surfaceName);
                    _rootNodes.TryGetValue(surfaceName, out parent);
                }
                if (parent == null) return;
                string tileTag = $"tile:{surfaceName}:{tileName}";
                if (FindNodeByTagRecursive(parent, tileTag) != null) return;
                var node = new TreeNode("✗   " + tileName)
                {
                    ForeColor = Color.FromArgb(200, 50, 50),
                    NodeFont = new Font("Plus Jakarta Sans", 9f),
                    Tag = $"tile:{surfaceName}:{tileName}"
                };
                // Only a non-blank reason gets its own child row and expands the tile.
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    var rNode = new TreeNode("   ⚠  " + reason)
                    {
                        ForeColor = Color.FromArgb(180, 140, 60),
                        NodeFont = new Font("Consolas", 8.5f),
                        Tag = $"skip:{surfaceName}:{tileName}"
                    };
                    node.Nodes.Add(rNode);
                    node.Expand();
                }
                parent.Nodes.Add(node);
                _tree.Refresh();
            });
        }

        /// <summary>
        /// Adds a pending ◉ tile under its surface, creating the surface root if needed. The tag is
        /// the key FindTileNode uses later, and a tile already tagged anywhere under that surface
        /// is not added twice. Tags compare case-sensitively, unlike the surface names in
        /// _rootNodes.
        /// </summary>
        public void AddTileNode(string surfaceName, string tileName)
        {
            SafeInvoke(() =>
            {
                EnsureTreeVisible();
                if (string.IsNullOrWhiteSpace(surfaceName)) surfaceName = "Surface";
                if (string.IsNullOrWhiteSpace(tileName)) tileName = "TILE";
                if (!_rootNodes.TryGetValue(surfaceName, out TreeNode parent))
                {
                    AddSurfaceNode(surfaceName);
                    _rootNodes.TryGetValue(surfaceName, out parent);
                }
                if (parent == null) return;
                string tag = $"tile:{surfaceName}:{tileName}";
                if (FindNodeByTagRecursive(parent, tag) != null) return;
                var node = new TreeNode("◉   " + tileName)
                {
                    ForeColor = Color.FromArgb(212, 212, 216),
                    NodeFont = new Font("Plus Jakarta Sans", 9f),
                    Tag = tag
                };
                parent.Nodes.Add(node);
                parent.Expand();
                _tree.Refresh();
                AutoScrollTree();
            });
        }

        /// <summary>
        /// Highlights the tile as running with a bold ●. Blank names are not defaulted here, so a
        /// tile stored under the "Surface" or "TILE" fallback cannot be reached with blank
        /// arguments.
        /// </summary>
        public void SetTileActive(string surfaceName, string tileName)
        {
            SafeInvoke(() =>
            {
                var node = FindTileNode(surfaceName, tileName);
                if (node == null) return;
                node.Text = "●   " + tileName;
                node.ForeColor = Color.FromArgb(24, 24, 27);
                node.NodeFont = new Font("Plus Jakarta Sans", 9f, FontStyle.Bold);
                _tree.Refresh();
            });
        }

        /// <summary>
        /// Turns an existing tile into a red ✗ and appends a ⚠ reason child. It creates neither the
        /// surface nor the tile, and each call with a reason adds another child.
        /// </summary>
        public void MarkTileFailedWithReason(string surfaceName, string tileName, string reason)
        {
            SafeInvoke(() =>
            {
                EnsureTreeVisible();
                if (string.IsNullOrWhiteSpace(surfaceName)) surfaceName = "Surface";
                if (string.IsNullOrWhiteSpace(tileName)) tileName = "TILE";
                if (!_rootNodes.TryGetValue(surfaceName, out TreeNode parent)) return;
                string tag = $"tile:{surfaceName}:{tileName}";
                TreeNode existing = FindNodeByTagRecursive(parent, tag);
                if (existing == null) return;
                existing.Text = "✗   " + tileName;
                existing.ForeColor = Color.FromArgb(200, 50, 50);
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    var child = new TreeNode("   ⚠  " + reason)
                    {
                        ForeColor = Color.FromArgb(180, 80, 80),
                        NodeFont = new Font("Consolas", 8.5f),
                        Tag = $"error:{surfaceName}:{tileName}"
                    };
                    existing.Nodes.Add(child);
                    existing.Expand();
                }
                _tree.Refresh();
            });
        }

        /// <summary>
        /// Sets the tile's final icon if the node exists. Separately, it bumps the surface's
        /// finished-tile count, which refreshes the surface row's counter. The overall bar and
        /// _doneTiles are not touched here.
        /// </summary>
        public void MarkTileDone(string surfaceName, string tileName, bool success)
        {
            SafeInvoke(() =>
            {
                var node = FindTileNode(surfaceName, tileName);
                if (node != null)
                {
                    string icon = success ? "✓" : "✗";
                    node.Text = icon + "   " + tileName;
                    node.ForeColor = success ? Color.FromArgb(34, 197, 94) : Color.FromArgb(200, 50, 50);
                    node.NodeFont = new Font("Plus Jakarta Sans", 9f);
                    _tree.Refresh();
                }

                if (!string.IsNullOrWhiteSpace(surfaceName))
                {
                    if (!_surfaceDoneTiles.ContainsKey(surfaceName))
                        _surfaceDoneTiles[surfaceName] = 0;
                    // Example: after SetSurfaceTotalTiles(s, 12) and three calls, the root reads
                    // "[3 / 12 tiles]".
                    _surfaceDoneTiles[surfaceName]++;
                    UpdateSurfaceNodeCounter(surfaceName);
                }
            });
        }

        /// <summary>
        /// Adds a └ child under an existing tile; nothing happens when the tile is missing. The
        /// sub-tile's tag follows the tile format, keyed by surface and sub-tile name, which lets
        /// MarkSubTileDone find it through FindTileNode.
        /// </summary>
        public void AddSubTileNode(string surfaceName, string tileName, string subTileName)
        {
            SafeInvoke(() =>
            {
                EnsureTreeVisible();
                var parent = FindTileNode(surfaceName, tileName);
                if (parent == null) return;
                string tag = $"tile:{surfaceName}:{subTileName}";
                if (FindNodeByTagRecursive(parent, tag) != null) return;
                var node = new TreeNode("└  " + subTileName)
                {
                    ForeColor = Color.FromArgb(212, 212, 216),
                    NodeFont = new Font("Plus Jakarta Sans", 8.5f),
                    Tag = tag
                };
                parent.Nodes.Add(node);
                parent.Expand();
                _tree.Refresh();
                AutoScrollTree();
            });
        }

        /// <summary>
        /// Finds the row by surface and sub-tile name through a depth-first search under the
        /// surface root, then sets ✓ in green or ✗ in red.
        /// </summary>
        public void MarkSubTileDone(string surfaceName, string tileName, string subTileName, bool success)
        {
            SafeInvoke(() =>
            {
                var node = FindTileNode(surfaceName, subTileName);
                if (node == null) return;
                node.Text = (success ? "✓" : "✗") + "  " + subTileName;
                node.ForeColor = success ? Color.FromArgb(34, 197, 94) : Color.FromArgb(200, 50, 50);
                _tree.Refresh();
            });
        }

        public void MarkSurfaceFailed(string surfaceName)
        {
            MarkSurfaceSplitting(surfaceName);
        }

        /// <summary>
        /// Applies the same final marking as MarkTileDone without touching any counter. A tile
        /// already showing ⚡ from MarkTileSplit or MarkTileSplitting keeps that marker.
        /// </summary>
        public void MarkTileDoneIfNotSplit(string surfaceName, string tileName, bool success)
        {
            SafeInvoke(() =>
            {
                var node = FindTileNode(surfaceName, tileName);
                if (node == null) return;
                if (node.Text.Contains("⚡")) return;
                node.Text = (success ? "✓" : "✗") + "   " + tileName;
                node.ForeColor = success ? Color.FromArgb(34, 197, 94) : Color.FromArgb(200, 50, 50);
                node.NodeFont = new Font("Plus Jakarta Sans", 9f);
                _tree.Refresh();
            });
        }



        /// <summary>
        /// Shows ⚡ in orange when partialSuccess is true and in red otherwise; the ⚡ makes later
        /// MarkTileDoneIfNotSplit calls leave the row alone.
        /// </summary>
        public void MarkTileSplit(string surfaceName, string tileName, bool partialSuccess)
        {
            SafeInvoke(() =>
            {
                var node = FindTileNode(surfaceName, tileName);
                if (node == null) return;
                node.Text = "⚡  " + tileName;
                node.ForeColor = partialSuccess ? Color.FromArgb(234, 142, 40) : Color.FromArgb(200, 50, 50);
                node.NodeFont = new Font("Plus Jakarta Sans", 9f, FontStyle.Bold);
                _tree.Refresh();
            });
        }
        /// <summary>
        /// Records "surface:tile" in _splitTiles only when the node exists, then shows an orange ⚡.
        /// </summary>
        public void MarkTileSplitting(string surfaceName, string tileName)
        {
            SafeInvoke(() =>
            {
                var node = FindTileNode(surfaceName, tileName);
                if (node == null) return;
                _splitTiles.Add(surfaceName + ":" + tileName);
                node.Text = "⚡  " + tileName;
                node.ForeColor = Color.FromArgb(234, 142, 40);
                node.NodeFont = new Font("Plus Jakarta Sans", 9f, FontStyle.Bold);
                _tree.Refresh();
                AutoScrollTree();
            });
        }

        // ── BuildUi metodları ────────────────────────────────────

        private void BuildUi(string title)
        {
            // The window is borderless, positioned by code and kept out of the taskbar. The client
            // size is scaled for DPI, and PositionLeftOf may change it later.
            Text = "Export Progress"; FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; ShowIcon = false;
            BackColor = Color.FromArgb(8, 8, 10); StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(Sc(380), Sc(540));

            // Clips the form to a rounded rectangle once it loads; PositionLeftOf rebuilds the
            // clip whenever it changes the size.
            Load += (s, e) =>
            {
                // Rounded corners
                var path = new System.Drawing.Drawing2D.GraphicsPath();
                int r = Sc(14);
                int w = Width, h = Height;
                path.AddArc(0, 0, r * 2, r * 2, 180, 90);
                path.AddArc(w - r * 2, 0, r * 2, r * 2, 270, 90);
                path.AddArc(w - r * 2, h - r * 2, r * 2, r * 2, 0, 90);
                path.AddArc(0, h - r * 2, r * 2, r * 2, 90, 90);
                path.CloseFigure();
                Region = new Region(path);
            };


            // ── Üst Banner ──
            _topBanner = new Panel { Dock = DockStyle.Top, Height = Sc(108), BackColor = Color.FromArgb(10, 10, 12) };
            // Paints a faint gold gradient over the banner and a thin line along its bottom edge.
            _topBanner.Paint += (s, e) =>
            {
                var g = e.Graphics;
                using (var gb = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Point(0, 0), new Point(200, _topBanner.Height),
                    Color.FromArgb(22, 201, 168, 76), Color.Transparent))
                    g.FillRectangle(gb, _topBanner.ClientRectangle);
                using (var pen = new Pen(Color.FromArgb(30, 201, 168, 76)))
                    g.DrawLine(pen, 0, _topBanner.Height - 1, _topBanner.Width, _topBanner.Height - 1);
            };

            // ── Kategori satırı ──
            var catRow = new Panel { Location = new Point(0, 0), Height = Sc(54), Dock = DockStyle.Top, BackColor = Color.Transparent };

            _lblTitle = new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(235, 235, 242),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                Padding = new Padding(Sc(20), 0, 0, 0)
            };
            // Overall counter text, right-aligned in the top row; MarkDone hides it.
            _lblStatus = new Label
            {
                Text = "0 / 0",
                Dock = DockStyle.Right,
                Width = Sc(110),
                Font = new Font("Consolas", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(120, 120, 132),
                TextAlign = ContentAlignment.MiddleRight,
                BackColor = Color.Transparent,
                AutoSize = false,
                Padding = new Padding(0, 0, Sc(12), 0)
            };
            catRow.Controls.Add(_lblStatus);
            catRow.Controls.Add(_lblTitle);
            _topBanner.Controls.Add(catRow);

            // ── Status satırı ──
            _lblTiles = new Label
            {
                Text = "",
                AutoSize = false,
                Location = new Point(Sc(16), Sc(56)),
                Size = new Size(Sc(348), Sc(22)),
                Font = new Font("Plus Jakarta Sans", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(200, 200, 210),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // ── Banner içi mini progress bar ──
            var miniPbTrack = new Panel
            {
                Location = new Point(Sc(16), Sc(82)),
                Size = new Size(Sc(348), Sc(4)),
                BackColor = Color.FromArgb(35, 35, 42),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // The fill starts at width 0; SetActiveSurfaceTiles and MarkDone size it against the
            // track's width.
            _miniPbFill = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(0, Sc(4)),
                BackColor = Color.FromArgb(80, 140, 255)
            };
            miniPbTrack.Controls.Add(_miniPbFill);
            // Keeps the status row and mini track 16 px in from each side of the banner, never
            // narrower than Sc(100).
            _topBanner.Resize += (s, e) =>
            {
                int bw = _topBanner.ClientSize.Width;
                if (bw > 0)
                {
                    _lblTiles.Width = Math.Max(Sc(100), bw - Sc(32));
                    miniPbTrack.Width = Math.Max(Sc(100), bw - Sc(32));
                }
            };

            // _lblSolids artık gizli
            _lblSolids = new Label { Text = "", AutoSize = true, Font = new Font("Consolas", 7.5f), ForeColor = Color.FromArgb(80, 80, 92), Location = new Point(0, 0), BackColor = Color.Transparent, Visible = false };
            _miniPbFillUnused = new Panel();

            _topBanner.Controls.Add(_lblTiles);
            _topBanner.Controls.Add(miniPbTrack);
            _topBanner.Controls.Add(_lblSolids);

            // ── Alt progress bar — banner'ın en alt pikseli ──
            var pbWrap = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = Sc(6),
                BackColor = Color.FromArgb(22, 22, 28)
            };
            // Never shown; holds the 0–100 value that SetPbValue and the track's resize handler
            // turn into pbFill's width.
            _pb = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Visible = false };

            var pbFill = new Panel
            {
                Dock = DockStyle.Left,
                Width = 0,
                BackColor = Color.FromArgb(180, 145, 55)
            };

            // Sparkle shimmer
            float shimX = 0f;
            // Draws the fill as a horizontal gold gradient, adds a white highlight over its top
            // half, then draws a 60 px soft white band centred on shimX.
            pbFill.Paint += (s, e) =>
            {
                var p = (Panel)s;
                if (p.Width <= 0) return;
                var g = e.Graphics;
                using (var grad = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Point(0, 0), new Point(p.Width, 0),
                    Color.FromArgb(150, 110, 40), Color.FromArgb(220, 185, 80)))
                    g.FillRectangle(grad, p.ClientRectangle);
                using (var topBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Point(0, 0), new Point(0, p.Height),
                    Color.FromArgb(60, 255, 255, 255), Color.Transparent))
                    g.FillRectangle(topBrush, new Rectangle(0, 0, p.Width, p.Height / 2));
                // Shimmer
                var sparkRect = new System.Drawing.RectangleF(shimX - Sc(30), 0, Sc(60), p.Height);
                using (var sparkBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new PointF(sparkRect.X, 0), new PointF(sparkRect.Right, 0),
                    Color.Transparent, Color.Transparent) { InterpolationColors = new System.Drawing.Drawing2D.ColorBlend { Positions = new[] { 0f, 0.5f, 1f }, Colors = new[] { Color.Transparent, Color.FromArgb(55, 255, 255, 255), Color.Transparent } } })
                    g.FillRectangle(sparkBrush, sparkRect);
            };
            // Every 22 ms the band moves Sc(4) px right; once it passes the fill's right end plus
            // 40, it restarts at −40. The Invalidate triggers the repaint.
            var shimTimer = new System.Windows.Forms.Timer { Interval = 22 };
            shimTimer.Tick += (s, e) =>
            {
                shimX += Sc(4);
                if (pbFill.Width > 0 && shimX > pbFill.Width + 40) shimX = -40;
                pbFill.Invalidate();
            };
            shimTimer.Start();
            // Disposing the timer when the form closes stops the ticks.
            FormClosed += (s, e) => shimTimer.Dispose();

            pbWrap.Controls.Add(pbFill);
            _topBanner.Controls.Add(pbWrap);
            // Recomputes the fill width when the track resizes; for example, value 42 on a 380 px
            // track gives 159 px.
            pbWrap.Resize += (s, e) =>
            {
                if (pbWrap.Width > 0 && _pb.Maximum > 0)
                    pbFill.Width = (int)(_pb.Value * pbWrap.Width / 100.0);
            };
            // Kept so SetPbValue can resize the fill from outside this method.
            _pbFillRef = pbFill;
            _pbWrapRef = pbWrap;


            // ── TreeView — üst banner'ın altında ────────────────────
            var treeHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(10, 10, 13)
            };
            // Indent 0 and OwnerDrawAll leave all indentation to DrawNode, which derives it from
            // each node's depth.
            _tree = new TreeView
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(10, 10, 13),
                ForeColor = Color.FromArgb(210, 210, 220),
                Font = new Font("Consolas", 9f),
                BorderStyle = BorderStyle.None,
                ShowLines = false,
                ShowPlusMinus = false,
                ShowRootLines = false,
                FullRowSelect = true,
                ItemHeight = Sc(28),
                DrawMode = TreeViewDrawMode.OwnerDrawAll, // fill tüm alanı
                Scrollable = true,
                Visible = true,
                Indent = 0
            };
            // The theme and scroll-bar calls need a window handle, so they run when it is created;
            // failures are ignored.
            _tree.HandleCreated += (s, e) =>
            {
                try { _ = SetWindowTheme(_tree.Handle, "DarkMode_Explorer", null); } catch { }
                try { ShowScrollBar(_tree.Handle, SB_HORZ, false); } catch { }
            };

            // Draws every row itself: background, separator, connector lines, root accent and
            // text. A selected row gets a slightly lighter background.
            _tree.DrawNode += (s, e) =>
            {
                if (e.Node == null) return;
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                Color bgColor = Color.FromArgb(10, 10, 13);
                if (e.State.HasFlag(TreeNodeStates.Selected)) bgColor = Color.FromArgb(18, 18, 22);
                using (var back = new SolidBrush(bgColor)) g.FillRectangle(back, e.Bounds);

                // Separator rows, whose text starts with ─, become a centred line inset Sc(20)
                // from each side and skip the rest.
                if (e.Node.Text.TrimStart().StartsWith("─"))
                {
                    int my = e.Bounds.Top + e.Bounds.Height / 2;
                    using (var sep = new Pen(Color.FromArgb(35, 35, 45)))
                        g.DrawLine(sep, e.Bounds.Left + Sc(20), my, e.Bounds.Right - Sc(20), my);
                    return;
                }

                // Depth is counted by walking up to the root; roots are level 0.
                int lvl = 0;
                TreeNode tn = e.Node;
                while (tn.Parent != null) { lvl++; tn = tn.Parent; }
                bool isRoot = lvl == 0;
                int indent = Sc(18);

                if (!isRoot)
                {
                    // Each child gets a horizontal stub and a vertical line at its depth column;
                    // for the last sibling the vertical stops at mid-row, ending the branch there.
                    // Example at 96 DPI: a level-2 node's column is Left + 18 + 12 = Left + 30.
                    bool isLast = e.Node.NextNode == null;
                    int cx = e.Bounds.Left + (lvl - 1) * indent + Sc(12);
                    int cy = e.Bounds.Top + e.Bounds.Height / 2;
                    using (var lp = new Pen(GetTreeLineColor(lvl), 1.8f))
                    {
                        g.DrawLine(lp, cx, cy, cx + Sc(10), cy);
                        g.DrawLine(lp, cx, e.Bounds.Top, cx, isLast ? cy : e.Bounds.Bottom);
                    }
                    TreeNode ancestor = e.Node.Parent;
                    // For every non-root ancestor that still has a later sibling, a vertical line
                    // runs through this row in that ancestor's column and colour.
                    for (int i = lvl - 1; ancestor != null && i > 0; ancestor = ancestor.Parent, i--)
                    {
                        if (ancestor.NextNode != null)
                        {
                            int ax = e.Bounds.Left + (i - 1) * indent + Sc(12);
                            using (var ancestorPen = new Pen(GetTreeLineColor(i), 1.8f))
                                g.DrawLine(ancestorPen, ax, e.Bounds.Top, ax, e.Bounds.Bottom);
                        }
                    }
                }

                if (isRoot)
                {
                    // Roots get a thin translucent gold bar at their left edge.
                    using (var gb = new SolidBrush(Color.FromArgb(90, 201, 168, 76)))
                        g.FillRectangle(gb, e.Bounds.Left, e.Bounds.Top + Sc(4), Sc(2), e.Bounds.Height - Sc(8));
                }

                Color foreColor = e.Node.ForeColor == Color.Empty ? Color.FromArgb(210, 210, 220) : e.Node.ForeColor;
                // A node without its own font gets a temporary one, which is disposed after
                // drawing; fonts set on nodes are left alone.
                Font nodeFont = e.Node.NodeFont ?? (isRoot
                    ? new Font("Segoe UI", 9.5f, FontStyle.Bold)
                    : new Font("Consolas", 8.5f));
                // Text starts Sc(8) in for roots and Sc(26) past the node's column for children,
                // and is centred vertically on the font height.
                int textX = isRoot ? e.Bounds.Left + Sc(8) : e.Bounds.Left + (lvl - 1) * indent + Sc(26);
                int textY = e.Bounds.Top + (e.Bounds.Height - nodeFont.Height) / 2;
                using (var br = new SolidBrush(foreColor))
                    g.DrawString(e.Node.Text.TrimStart(), nodeFont, br, textX, textY);
                if (e.Node.NodeFont == null) nodeFont.Dispose();
            };
            treeHost.Controls.Add(_tree);

            // ── RichTextBox — debug log, default hidden ──
            _rtb = new RichTextBox
            {
                ReadOnly = true,
                BackColor = Color.FromArgb(8, 8, 10),
                ForeColor = Color.FromArgb(180, 180, 190),
                Font = new Font("Consolas", 8.5f),
                BorderStyle = BorderStyle.None,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Visible = false,
                WordWrap = false
            };

            // ── Alt bar ──
            var bottomBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = Sc(56),
                BackColor = Color.FromArgb(12, 12, 16)
            };
            // Draws a top divider line, then fills the bar with a vertical dark gradient.
            bottomBar.Paint += (s, e) =>
            {
                using (var p = new Pen(Color.FromArgb(28, 28, 36)))
                    e.Graphics.DrawLine(p, 0, 0, bottomBar.Width, 0);

                // Bottom bar gradient
                using (var gb = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Point(0, 0), new Point(0, bottomBar.Height),
                    Color.FromArgb(18, 18, 22), Color.FromArgb(10, 10, 14)))
                    e.Graphics.FillRectangle(gb, bottomBar.ClientRectangle);
            };

            // StableCloseButton — flicker-free paint via DoubleBuffered + SetStyle
            _btnClose = new StableCloseButton
            {
                Text = "Close",
                MinimumSize = new Size(Sc(90), Sc(28)),
                AutoSize = false,
                Enabled = false,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(25, 25, 30),
                ForeColor = Color.FromArgb(80, 80, 92),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Default
            };
            // Closing only succeeds after _finished is set, because the FormClosing handler
            // cancels earlier attempts.
            _btnClose.Click += (s, e) => Close();
            // The button is a quarter of the bar wide (at least Sc(90)) and the bar height minus
            // Sc(16) tall (at least Sc(28)). It sits Sc(16) from the right edge, centred
            // vertically. Example at 96 DPI with a 380 × 56 bar: 95 × 40 at (269, 8).
            bottomBar.Resize += (s, e) =>
            {
                int bw = bottomBar.ClientSize.Width;
                int bh = bottomBar.ClientSize.Height;
                if (bw <= 0 || bh <= 0) return;
                int btnW = Math.Max(Sc(90), (int)(bw * 0.25f));
                int btnH = Math.Max(Sc(28), bh - Sc(16));
                _btnClose.Size = new Size(btnW, btnH);
                _btnClose.Location = new Point(bw - _btnClose.Width - Sc(16), (bh - _btnClose.Height) / 2);
            };
            // Uses the same layout as the Resize handler, so the button is placed before any
            // resize happens.
            bottomBar.HandleCreated += (s, e) =>
            {
                int bw = bottomBar.ClientSize.Width;
                int bh = bottomBar.ClientSize.Height;
                if (bw <= 0 || bh <= 0) return;
                int btnW = Math.Max(Sc(90), (int)(bw * 0.25f));
                int btnH = Math.Max(Sc(28), bh - Sc(16));
                _btnClose.Size = new Size(btnW, btnH);
                _btnClose.Location = new Point(bw - _btnClose.Width - Sc(16), (bh - _btnClose.Height) / 2);
            };
            bottomBar.Controls.Add(_btnClose);
            // Layout is suspended while the three top-level parts are added.
            SuspendLayout();
            Controls.Add(treeHost);
            Controls.Add(bottomBar);
            Controls.Add(_topBanner);
            ResumeLayout();
            // Blocks every close, whether from the Close button or the window system, until
            // MarkDone or ForceClose sets _finished.
            FormClosing += (s, e) => { if (!_finished) e.Cancel = true; };
        }

        /// <summary>
        /// Rewrites a surface root with its [done / total tiles] counter in the splitting style. It
        /// does nothing when the root is missing or no positive total was registered.
        /// </summary>
        private void UpdateSurfaceNodeCounter(string surfaceName)
        {
            if (!_rootNodes.TryGetValue(surfaceName, out TreeNode node))
                return;

            int total = _surfaceTotalTiles.TryGetValue(surfaceName, out int t) ? t : 0;

            if (total <= 0) return;

            int done = _surfaceDoneTiles.TryGetValue(surfaceName, out int d) ? d : 0;
            node.Text = $"   ⏳   {surfaceName}  →  splitting tiles...  [{done} / {total} tiles]";
            node.ForeColor = Color.FromArgb(161, 161, 170);
            node.NodeFont = new Font("Plus Jakarta Sans", 9.5f, FontStyle.Bold);

            _tree.Refresh();
        }

        /// <summary>
        /// İlk tile geldiğinde TreeView'ı göster, RichTextBox'ı gizle.
        /// User otherwise see RichTextBox flash.
        /// </summary>
        private void EnsureTreeVisible()
        {
            // Acts only when the tree is hidden. The tree is created visible, so calls normally
            // return without changes.
            if (_tree == null) return;
            if (!_tree.Visible)
            {
                _rtb.Visible = false;
                _tree.Visible = true;
                _tree.BringToFront();
            }
        }

        /// <summary>Corridor/Surface root node'ları arasına separator ekle</summary>
        private void AddSeparatorIfNeeded()
        {
            // Separator rows are plain roots kept out of _rootNodes; DrawNode draws them as a line
            // because their text starts with ─.
            if (_tree == null) return;
            if (_tree.Nodes.Count == 0) return;

            var sep = new TreeNode("─────────────────────────────────")
            {
                ForeColor = Color.FromArgb(235, 235, 235),
                NodeFont = new Font("Segoe UI", 7f)
            };
            _tree.Nodes.Add(sep);
        }

        /// <summary>surfaceName + ":" + tileName ile tile node bul</summary>
        private TreeNode FindTileNode(string surfaceName, string tileName)
        {
            // Returns null for blank names or an unknown surface, with no defaults. Otherwise it
            // searches under the surface root for the tag "tile:<surface>:<tile>".
            if (_tree == null) return null;
            if (string.IsNullOrWhiteSpace(surfaceName) || string.IsNullOrWhiteSpace(tileName))
                return null;

            if (!_rootNodes.TryGetValue(surfaceName, out TreeNode parentNode)
                || parentNode == null)
                return null;

            string tag = $"tile:{surfaceName}:{tileName}";
            return FindNodeByTagRecursive(parentNode, tag);
        }

        /// <summary>Recursive olarak tüm alt nodelerde Tag ile ara</summary>
        private static TreeNode FindNodeByTagRecursive(TreeNode parent, string tag)
        {
            // Depth-first and pre-order, so the first match wins and parents come before their
            // children. The comparison is ordinal and case-sensitive, and the starting node itself
            // is not checked.
            foreach (TreeNode child in parent.Nodes)
            {
                if (child.Tag?.ToString() == tag) return child;
                var found = FindNodeByTagRecursive(child, tag);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>TreeView'ı son açılan child node'a kaydır.</summary>
        private void AutoScrollTree()
        {
            // Follows the last root down through expanded last children to the bottom-most visible
            // row and makes that the tree's top row. Nothing happens while the tree is hidden.
            if (_tree == null || !_tree.Visible) return;
            var node = _tree.Nodes.Count > 0
                ? _tree.Nodes[_tree.Nodes.Count - 1] : null;
            if (node == null) return;

            while (node.IsExpanded && node.Nodes.Count > 0)
                node = node.Nodes[node.Nodes.Count - 1];

            _tree.TopNode = node;
        }

        private static Color GetTreeLineColor(int lvl)
        {
            // Colours repeat every six levels: levels 1 and 7 are blue, level 2 is green, and so
            // on.
            switch ((lvl - 1) % 6)
            {
                case 0: return Color.FromArgb(220, 60, 140, 255);   // Mavi
                case 1: return Color.FromArgb(220, 50, 220, 80);    // Yeşil
                case 2: return Color.FromArgb(220, 255, 180, 0);    // Sarı
                case 3: return Color.FromArgb(220, 220, 50, 220);   // Mor/Magenta
                case 4: return Color.FromArgb(220, 255, 60, 60);   // Kırmızı
                default: return Color.FromArgb(220, 0, 210, 210);    // Cyan
            }
        }

        /// <summary>
        /// Clamps the value into 0..Maximum, then sizes the fill as a share of the track. While the
        /// track has no width only the stored value changes, and the track's resize handler applies
        /// it later.
        /// </summary>
        private void SetPbValue(int value)
        {
            _pb.Value = Math.Max(0, Math.Min(value, _pb.Maximum));
            if (_pbFillRef != null && _pbWrapRef != null && _pbWrapRef.Width > 0)
                _pbFillRef.Width = (int)(_pb.Value * _pbWrapRef.Width / 100.0);
        }

        /// <summary>
        /// Moves the caret to the end with an empty selection so the colour and font apply only to
        /// the appended text. It then restores the base font and scrolls to the end. Errors are
        /// swallowed.
        /// </summary>
        private void AppendText(string text, Color color, bool bold = false)
        {
            try
            {
                if (_rtb == null) return;
                _rtb.SelectionStart = _rtb.TextLength;
                _rtb.SelectionLength = 0;
                _rtb.SelectionColor = color;
                _rtb.SelectionFont = bold
                    ? new Font(_rtb.Font, FontStyle.Bold)
                    : _rtb.Font;
                _rtb.AppendText(text);
                _rtb.SelectionFont = _rtb.Font;
                _rtb.ScrollToCaret();
            }
            catch { }
        }

        private void UpdateLabels()
        {
            // _lblTiles artık status satırı olarak kullanılıyor — asla üzerine yazma
            // Tile sayacı _pb + _lblStatus ile takip ediliyor
        }

        /// <summary>
        /// Finds "SOLIDS" without regard to case, skips the ':', '=' and spaces right after it, and
        /// reads the first run of digits. "SOLIDS: 12" adds 12 and "x SOLIDS=3 of 5" adds 3. With
        /// no digits, TryParse fails on the empty string and nothing is added.
        /// </summary>
        private void TryParseAndAddSolids(string line)
        {
            try
            {
                int idx = line.IndexOf("SOLIDS", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return;
                string after = line.Substring(idx + 6).TrimStart(':', '=', ' ');
                string numStr = "";
                foreach (char c in after)
                {
                    if (char.IsDigit(c)) numStr += c;
                    else if (numStr.Length > 0) break;
                }
                if (int.TryParse(numStr, out int n))
                    _totalSolids += n;
            }
            catch { }
        }

        /// <summary>
        /// Tests run in order and the first hit wins: success markers beat failure words, which
        /// beat TILE lines. So "TILE: 4 ERROR" is red, and any line containing "STEP" or "WARN" but
        /// no earlier marker gets that colour.
        /// </summary>
        private static Color GetLineColor(string line)
        {
            if (line == null) return Color.FromArgb(200, 200, 200);
            if (line.StartsWith("DONE: OK") || line.Contains("✅"))
                return Color.FromArgb(0, 200, 100);
            if (line.StartsWith("DONE: FAIL") || line.Contains("❌") || line.Contains("FAIL") || line.Contains("ERROR"))
                return Color.FromArgb(255, 80, 80);
            if (line.StartsWith("TILE_END") || line.StartsWith("TILE: "))
                return Color.FromArgb(100, 180, 255);
            if (line.StartsWith("STEP ") || line.Contains("STEP"))
                return Color.FromArgb(255, 200, 80);
            if (line.StartsWith("WARN") || line.Contains("WARN"))
                return Color.FromArgb(255, 165, 0);
            if (line.StartsWith("START"))
                return Color.FromArgb(150, 255, 150);
            if (line.StartsWith("DBG:"))
                return Color.FromArgb(130, 130, 130);
            return Color.FromArgb(200, 200, 200);
        }

        /// <summary>
        /// Runs the action on the form's thread, with Invoke blocking the caller until it has run.
        /// Before the handle exists, or when already on that thread, the action runs directly, so
        /// calls nested inside an action execute at once. Any exception is swallowed and that
        /// update is lost.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            try
            {
                if (IsHandleCreated && InvokeRequired) Invoke(action);
                else action();
            }
            catch { }
        }

        // ── StableCloseButton ─────────────────────────────────────────────────
        // Proper WinForms custom button: OnPaint override + SetStyle double-buffer.
        // Eliminates flicker that occurs when Control.Paint event calls g.Clear()
        // on top of the already-drawn background — race condition with DoubleBuffered.
        private sealed class StableCloseButton : Button
        {
            /// <summary>
            /// Set while the pointer is over the button; cleared on leave.
            /// </summary>
            private bool _hover;
            /// <summary>
            /// Set while a mouse button is held down; leaving also clears it.
            /// </summary>
            private bool _down;

            /// <summary>
            /// BuildUi's initializer runs after this constructor and overrides these colours and
            /// the cursor; it also keeps the button disabled until MarkDone.
            /// </summary>
            public StableCloseButton()
            {
                // AllPaintingInWmPaint + OptimizedDoubleBuffer = WM_PAINT zaten buffer'da çiziyor.
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                       | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
                FlatStyle = FlatStyle.Flat;
                UseVisualStyleBackColor = false;
                BackColor = Color.FromArgb(22, 22, 27);
                ForeColor = Theme.Gold; // Text: gold
                Cursor = Cursors.Hand;
            }

            /// <summary>
            /// Each state change invalidates, so OnPaint redraws with the new colours.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e)
            { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e)
            { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnMouseDown(MouseEventArgs e)
            { _down = true; Invalidate(); base.OnMouseDown(e); }
            protected override void OnMouseUp(MouseEventArgs e)
            { _down = false; Invalidate(); base.OnMouseUp(e); }

            /// <summary>
            /// Draws the background, a 1 px border and centred text itself. Disabled wins over
            /// pressed, and pressed over hover. The border is ForeColor at alpha 120, so MarkDone's
            /// ForeColor change recolours both border and text. The text font is fixed here rather
            /// than taken from Font.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Width − 1 and Height − 1 keep the right and bottom border lines inside the
                // control.
                var rect = new Rectangle(0, 0, Width - 1, Height - 1);

                Color bgColor = !Enabled ? Color.FromArgb(18, 18, 22) :
                                _down  ? Color.FromArgb(34, 28, 12) :   // gold-ish dark bg
                                _hover ? Color.FromArgb(38, 32, 16) : Color.FromArgb(22, 22, 27);
                Color borderColor = !Enabled ? Color.FromArgb(38, 38, 48) :
                                    Color.FromArgb(120, ForeColor); // Border: gold transparent
                Color textColor = !Enabled ? Color.FromArgb(80, 80, 92) : ForeColor;

                using (var bg = new SolidBrush(bgColor))
                    g.FillRectangle(bg, rect);
                using (var pen = new Pen(borderColor, 1f))
                    g.DrawRectangle(pen, rect);

                using (var font = new Font("Segoe UI", 9.5f, FontStyle.Bold))
                using (var brush = new SolidBrush(textColor))
                using (var sf = new StringFormat
                { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(Text, font, brush, rect, sf);
            }
        }
    }
}
