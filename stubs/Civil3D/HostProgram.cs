// Stand-in for the Civil 3D application itself: the host program that starts the plug-in.
//   mono Civil3DHost.exe [drawing files...]
// A small window (Application.MainWindow) with the open drawings (picking one activates it), a command line and an
// output area. It opens each drawing given (the first one active), loads ExportSolidPlugin.dll and any other *.dll
// of its folder carrying [assembly: ExtensionApplication], calls Initialize(), runs typed commands — any
// [CommandMethod] name, plus SAVEAS <path>, OPEN <path>, CLOSE — and calls Terminate() when closed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Civil3DHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new HostForm(args))
                System.Windows.Forms.Application.Run(form);
            return 0;
        }
    }

    internal sealed class HostForm : Form
    {
        private readonly string[] _files;
        private readonly ComboBox _drawings = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox _output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9f) };
        private readonly TextBox _command = new TextBox { Dock = DockStyle.Bottom, Font = new Font(FontFamily.GenericMonospace, 10f) };
        private readonly List<IExtensionApplication> _apps = new List<IExtensionApplication>();
        private bool _updatingList;

        public HostForm(string[] files)
        {
            _files = files ?? new string[0];
            Text = "Civil 3D (stand-in)";
            ClientSize = new Size(760, 420);
            StartPosition = FormStartPosition.CenterScreen;
            var label = new Label { Dock = DockStyle.Bottom, Height = 18, Text = "Command:" };
            Controls.Add(_output);
            Controls.Add(label);
            Controls.Add(_command);
            Controls.Add(_drawings);

            AcCore.HostForm = this;
            CommandRunner.Output = Print;

            var dm = AcCore.DocumentManager;
            dm.DocumentActivated += (s, e) => RefreshList();
            dm.DocumentCreated += (s, e) => RefreshList();
            dm.DocumentDestroyed += (s, e) =>
            {
                if (dm.MdiActiveDocument == null) dm.MdiActiveDocument = dm.Cast<Document>().FirstOrDefault();
                RefreshList();
            };
            _drawings.SelectedIndexChanged += (s, e) =>
            {
                if (_updatingList) return;
                var doc = _drawings.SelectedItem as DocItem;
                if (doc != null) dm.MdiActiveDocument = doc.Document;
            };
            _command.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                var text = _command.Text;
                _command.Clear();
                RunCommandLine(text);
            };
            Shown += (s, e) => Start();
            FormClosed += (s, e) => Stop();
        }

        private void Start()
        {
            var dm = AcCore.DocumentManager;
            Document first = null;
            foreach (var f in _files)
            {
                try
                {
                    var doc = dm.Open(f, false);
                    first = first ?? doc;
                    Print("Opened " + doc.Name);
                }
                catch (System.Exception ex) { Print("Cannot open " + f + ": " + ex.Message); }
            }
            if (first != null) dm.MdiActiveDocument = first;
            LoadPlugins();
            RefreshList();
            _command.Focus();
        }

        /// <summary>
        /// Finds plug-ins by scanning the host's own folder for *.dll files and reading their
        /// ExtensionApplication attributes, unlike AutoCAD, which loads .NET assemblies through
        /// NETLOAD, demand-load registry entries or autoloader bundles. Load failures are reported
        /// only for ExportSolidPlugin; other assemblies that fail to load are skipped silently.
        /// </summary>
        private void LoadPlugins()
        {
            var dir = Path.GetDirectoryName(typeof(HostForm).Assembly.Location) ?? ".";
            foreach (var path in Directory.GetFiles(dir, "*.dll").OrderBy(p => p))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                bool plugin = string.Equals(name, "ExportSolidPlugin", StringComparison.OrdinalIgnoreCase);
                if (!plugin && (name.StartsWith("System.", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase) ||
                                name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Civil3DHost", StringComparison.OrdinalIgnoreCase)))
                    continue;
                try
                {
                    var asm = Assembly.LoadFrom(path);
                    var attrs = asm.GetCustomAttributes(typeof(ExtensionApplicationAttribute), false).Cast<ExtensionApplicationAttribute>().ToList();
                    foreach (var a in attrs)
                    {
                        var app = (IExtensionApplication)Activator.CreateInstance(a.Type);
                        _apps.Add(app);
                        app.Initialize();
                        Print("Loaded " + Path.GetFileName(path) + " (" + a.Type.FullName + ")");
                    }
                }
                catch (System.Exception ex)
                {
                    if (plugin) Print("Cannot load " + Path.GetFileName(path) + ": " + ex.Message);
                }
            }
        }

        private void Stop()
        {
            foreach (var app in _apps)
            {
                try { app.Terminate(); } catch (System.Exception ex) { Print("Terminate failed: " + ex.Message); }
            }
            _apps.Clear();
            AcCore.HostForm = null;
        }

        private void RunCommandLine(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return;
            Print("Command: " + text);
            var dm = AcCore.DocumentManager;
            int space = text.IndexOf(' ');
            string verb = (space < 0 ? text : text.Substring(0, space)).ToUpperInvariant();
            string rest = space < 0 ? "" : text.Substring(space + 1).Trim().Trim('"');
            try
            {
                switch (verb)
                {
                    case "OPEN":
                        if (rest.Length == 0) { Print("OPEN needs a file path."); return; }
                        Print("Opened " + dm.Open(rest, false).Name);
                        return;
                    case "SAVEAS":
                        var doc = dm.MdiActiveDocument;
                        if (doc == null) { Print("No active drawing."); return; }
                        if (rest.Length == 0) { Print("SAVEAS needs a file path."); return; }
                        var full = Path.GetFullPath(rest);
                        // Writes straight to the given path, always in the AC1032 format, with no
                        // prompt, unlike the SAVEAS command in AutoCAD, which asks for the file
                        // name and type.
                        doc.Database.SaveAs(full, DwgVersion.AC1032);
                        doc.Name = full;
                        Print("Saved " + full);
                        RefreshList();
                        return;
                    case "CLOSE":
                        if (dm.MdiActiveDocument == null) { Print("No active drawing."); return; }
                        // Closes the active drawing without asking to save changes, unlike the
                        // CLOSE command in AutoCAD, which prompts when the drawing has been
                        // modified.
                        dm.MdiActiveDocument.CloseAndDiscard();
                        return;
                }
                var active = dm.MdiActiveDocument;
                if (active != null) active.SendStringToExecute(text + "\n", true, false, true);
                else CommandRunner.Run(null, text);
            }
            catch (System.Exception ex) { Print("Error: " + ex.Message); }
        }

        private void RefreshList()
        {
            if (IsDisposed) return;
            _updatingList = true;
            try
            {
                var dm = AcCore.DocumentManager;
                _drawings.Items.Clear();
                foreach (Document d in dm) _drawings.Items.Add(new DocItem(d));
                var active = _drawings.Items.Cast<DocItem>().FirstOrDefault(i => ReferenceEquals(i.Document, dm.MdiActiveDocument));
                _drawings.SelectedItem = active;
                Text = "Civil 3D (stand-in)" + (dm.MdiActiveDocument == null ? "" : " - " + Path.GetFileName(dm.MdiActiveDocument.Name));
            }
            finally { _updatingList = false; }
        }

        private void Print(string line)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(() => Print(line))); return; }
            _output.AppendText(line + Environment.NewLine);
        }

        private sealed class DocItem
        {
            public DocItem(Document d) { Document = d; }
            public Document Document { get; }
            public override string ToString() => Path.GetFileName(Document.Name) + "   (" + Document.Name + ")";
        }
    }
}
