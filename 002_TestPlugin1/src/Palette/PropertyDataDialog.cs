/*
 * Lets the user choose, in a two-level checkable tree, which property set definitions stay on
 * exported solids and which properties of each stay visible. ReadDefinitions reads the drawing's
 * definitions into PropertySetDefinitionItem lists. The constructor turns such a list into
 * definition nodes with property children, pre-checked from the previous choice. On OK, ReadChoice
 * builds new items from the tree's check state into SelectedDefinitions. An AfterCheck handler
 * keeps each definition and its properties consistent, guarded by _syncing because its own Checked
 * changes raise AfterCheck again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using ExportSolidPlugin.Services;

namespace ExportSolidPlugin.Palette
{
    /// <summary>
    /// Chooses the property set definitions that exported solids keep and,
    /// per definition, its visible properties.
    /// </summary>
    internal class PropertyDataDialog : Form
    {
        /// <summary>
        /// Scales a size given for 96 DPI to the desktop's horizontal DPI, so 400 at 144 DPI
        /// becomes 600. A new Graphics is made on every call, and any failure returns px unscaled.
        /// </summary>
        private static int Sc(int px) { try { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(px * g.DpiX / 96f); } catch { return px; } }

        private readonly TreeView _tree;
        private bool _syncing;

        /// <summary>
        /// Only the OK handler replaces this, so Cancel or the ✕ label leave it as an empty list.
        /// </summary>
        public List<PropertySetDefinitionItem> SelectedDefinitions { get; private set; } = new List<PropertySetDefinitionItem>();

        /// <summary>The drawing's property set definitions with all their properties.</summary>
        public static List<PropertySetDefinitionItem> ReadDefinitions(Database db)
        {
            var result = new List<PropertySetDefinitionItem>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var pair in CorridorPropertyDataService.ReadPropertySetDefinitionIdsByNameInTransaction(tr, db).OrderBy(x => x.Key))
                {
                    var item = new PropertySetDefinitionItem { Name = pair.Key, ObjectId = pair.Value };
                    // A definition that fails to open or read is still listed, keeping whatever
                    // properties were collected before the failure, possibly none.
                    try
                    {
                        if (tr.GetObject(pair.Value, OpenMode.ForRead) is PropertySetDefinition psd)
                        {
                            // Null or blank property names are skipped, the rest are trimmed, and
                            // every property starts visible.
                            foreach (PropertyDefinition p in psd.Definitions)
                                if (!string.IsNullOrWhiteSpace(p?.Name))
                                    item.Properties.Add(new PropertyDefinitionItem { Name = p.Name.Trim(), Visible = true });
                        }
                    }
                    catch { }
                    result.Add(item);
                }
                tr.Commit();
            }
            return result;
        }

        /// <param name="definitions">What the drawing holds.</param>
        /// <param name="previous">The last confirmed choice, or null (all chosen).</param>
        public PropertyDataDialog(List<PropertySetDefinitionItem> definitions, List<PropertySetDefinitionItem> previous)
        {
            Text = "Property Data";
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(5, 5, 7);
            ClientSize = new Size(Sc(400), Sc(480));

            Load += (s, e) =>
            {
                // Runs in Load, after ClientSize has sized the form. Clipping the borderless form
                // to a rounded path of its full size gives it corners of radius Sc(12).
                using var path = RoundedPanel.GetRoundRectPath(new Rectangle(0, 0, Width, Height), Sc(12));
                Region = new Region(path);
            };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                Padding = new Padding(0), Margin = new Padding(0), BackColor = Color.FromArgb(5, 5, 7)
            };
            // Three rows: a fixed Sc(58) header, the tree taking all remaining height, and a fixed
            // Sc(64) button bar.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Sc(58)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Sc(64)));
            Controls.Add(layout);

            // ── Header ───────────────────────────────
            var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(12, 12, 16) };
            header.Paint += (s, e) =>
            {
                // The gradient runs from faint gold at the left edge to transparent at half width.
                // Math.Max keeps its two points apart when the header is under two pixels wide,
                // since the brush does not accept equal points.
                using var b = new LinearGradientBrush(new Point(0, 0), new Point(Math.Max(1, header.Width / 2), 0),
                    Color.FromArgb(22, 201, 168, 76), Color.Transparent);
                e.Graphics.FillRectangle(b, header.ClientRectangle);
                using var pen = new Pen(Color.FromArgb(28, 28, 36));
                e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            var lblTitle = new Label { Text = "  Property sets to keep", Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 220, 232), TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent };
            var lblClose = new Label { Text = "✕", Dock = DockStyle.Right, Width = Sc(40),
                Font = new Font("Segoe UI", 11F), ForeColor = Color.FromArgb(80, 80, 95),
                TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent, Cursor = Cursors.Hand };
            lblClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            header.Controls.Add(lblClose); header.Controls.Add(lblTitle);
            layout.Controls.Add(header, 0, 0);

            // ── Definitions and their properties ─────
            var treeHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(5, 5, 7),
                                       Padding = new Padding(Sc(18), Sc(12), Sc(18), Sc(8)) };
            _tree = new TreeView
            {
                Dock = DockStyle.Fill, CheckBoxes = true, BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(16, 16, 21), ForeColor = Color.FromArgb(220, 220, 232),
                Font = new Font("Segoe UI", 9.5F), FullRowSelect = true
            };
            // Holds the previous choice keyed by trimmed name, ignoring case. Null or blank
            // entries are dropped, and where a name repeats the first entry wins.
            var before = (previous ?? new List<PropertySetDefinitionItem>())
                .Where(x => !string.IsNullOrWhiteSpace(x?.Name))
                .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var def in definitions ?? new List<PropertySetDefinitionItem>())
            {
                before.TryGetValue(def.Name, out var old);
                // With previous null every definition starts checked; otherwise only those named
                // in previous do, so an empty previous list starts with all of them unchecked.
                var defNode = new TreeNode(def.Name)
                {
                    Tag = def, ForeColor = Theme.Gold,
                    Checked = previous == null || old != null
                };
                foreach (var prop in def.Properties)
                {
                    // A property takes its old Visible when the old definition has it by name,
                    // ignoring case. Otherwise it follows its definition's check, so a definition
                    // that is new since the last choice starts with all its properties unchecked.
                    var oldProp = old?.Properties?.FirstOrDefault(x => string.Equals(x?.Name, prop.Name, StringComparison.OrdinalIgnoreCase));
                    defNode.Nodes.Add(new TreeNode(prop.Name) { Tag = prop, Checked = oldProp?.Visible ?? defNode.Checked });
                }
                _tree.Nodes.Add(defNode);
            }
            // The handler is attached after the nodes are built, so the initial Checked values
            // above do not trigger it.
            _tree.AfterCheck += (s, e) =>
            {
                if (_syncing || e.Node == null) return;
                _syncing = true;
                try
                {
                    // Checking or unchecking a definition copies that state to every property, and
                    // checking a property checks its definition. Unchecking a property leaves the
                    // definition checked, so a definition can be kept with all its properties
                    // hidden.
                    if (e.Node.Parent == null)
                        foreach (TreeNode child in e.Node.Nodes) child.Checked = e.Node.Checked;
                    else if (e.Node.Checked)
                        e.Node.Parent.Checked = true;
                }
                finally { _syncing = false; }
            };
            treeHost.Controls.Add(_tree);
            layout.Controls.Add(treeHost, 0, 1);

            // ── Buttons ──────────────────────────────
            var btnHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(12, 12, 16) };
            btnHost.Paint += (s, e) =>
            {
                using var linePen = new Pen(Color.FromArgb(28, 28, 36));
                e.Graphics.DrawLine(linePen, 0, 0, btnHost.Width, 0);
            };
            var btnCancel = new Button { Text = "Cancel", Width = Sc(100), Height = Sc(36),
                Font = new Font("Segoe UI", 9.5F), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(20, 20, 26),
                ForeColor = Color.FromArgb(90, 90, 108), Cursor = Cursors.Hand };
            var btnOk = new Button { Text = "OK", Width = Sc(120), Height = Sc(36),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(22, 22, 28), ForeColor = Theme.Gold, Cursor = Cursors.Hand };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(35, 35, 48);
            btnOk.FlatAppearance.BorderColor = Color.FromArgb(60, 201, 168, 76);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            btnOk.Click += (s, e) => { SelectedDefinitions = ReadChoice(); DialogResult = DialogResult.OK; Close(); };

            void LayoutButtons()
            {
                // Right-aligns OK Sc(16) from the bar's edge and puts Cancel Sc(10) to its left,
                // both centered vertically; a 64-high bar with 36-high buttons gives y = 14.
                int y = (btnHost.ClientSize.Height - btnOk.Height) / 2;
                btnOk.Location = new Point(btnHost.ClientSize.Width - btnOk.Width - Sc(16), y);
                btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - Sc(10), y);
            }
            // Layout runs on Resize and HandleCreated because the table layout, not this code,
            // sets the bar's size.
            btnHost.Resize += (s, e) => LayoutButtons();
            btnHost.HandleCreated += (s, e) => LayoutButtons();
            btnHost.Controls.Add(btnCancel);
            btnHost.Controls.Add(btnOk);
            layout.Controls.Add(btnHost, 0, 2);
        }

        private List<PropertySetDefinitionItem> ReadChoice()
        {
            var chosen = new List<PropertySetDefinitionItem>();
            foreach (TreeNode defNode in _tree.Nodes)
            {
                // Unchecked definitions, and nodes whose Tag is not a PropertySetDefinitionItem,
                // are left out.
                if (!defNode.Checked || !(defNode.Tag is PropertySetDefinitionItem def)) continue;
                // Each chosen definition becomes a new item with Name and ObjectId copied and one
                // entry per property node, taken from the node text. Unchecked properties stay in
                // the list with Visible false.
                chosen.Add(new PropertySetDefinitionItem
                {
                    Name = def.Name,
                    ObjectId = def.ObjectId,
                    Properties = defNode.Nodes.Cast<TreeNode>()
                        .Select(n => new PropertyDefinitionItem { Name = n.Text, Visible = n.Checked })
                        .ToList()
                });
            }
            return chosen;
        }
    }
}
