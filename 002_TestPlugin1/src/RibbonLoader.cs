/*
 * Adds a BIM SOLID tab to the AutoCAD ribbon holding one large button that runs the BIMSOLID
 * command on the active document. Initialize builds the tab at once when the ribbon exists, and
 * otherwise waits for ComponentManager.ItemInitialized. AddRibbonTab does nothing if a tab with
 * the same id is already present. The button icons come from LoadIcon, and clicks go through
 * RibbonCommandHandler, which types the command into the command line.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ExportSolidPlugin;

internal static class RibbonLoader
{
    private const string TAB_ID = "MA_SOLIDS_TAB";

    private const string PANEL_ID = "MA_SOLIDS_PANEL";

    private const string BTN_ID = "MA_SOLIDS_BTN";

    private const string CMD_NAME = "BIMSOLID";

    private const string TAB_TITLE = "BIM SOLID";

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    public static void Initialize()
    {
        try
        {
            if (ComponentManager.Ribbon != null)
            {
                AddRibbonTab();
            }
            else
            {
                // The ribbon may not exist yet when the plugin loads, so tab creation is deferred
                // to the first item-initialized event after it appears.
                ComponentManager.ItemInitialized += OnItemInitialized;
            }
        }
        catch
        {
        }
    }

    private static void OnItemInitialized(object? sender, RibbonItemEventArgs e)
    {
        try
        {
            if (ComponentManager.Ribbon != null)
            {
                // Unsubscribing before building means later initialization events do not try to
                // add the tab again.
                ComponentManager.ItemInitialized -= OnItemInitialized;
                AddRibbonTab();
            }
        }
        catch
        {
        }
    }

    private static void AddRibbonTab()
    {
        try
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null)
            {
                return;
            }
            // Returning on a matching Id keeps repeated calls from adding a second copy of the
            // tab.
            foreach (RibbonTab tab in ribbon.Tabs)
            {
                if (tab.Id == TAB_ID)
                {
                    return;
                }
            }
            RibbonTab newTab = new RibbonTab
            {
                Id = TAB_ID,
                Title = TAB_TITLE,
                IsActive = false
            };
            RibbonPanelSource panelSource = new RibbonPanelSource
            {
                Id = PANEL_ID,
                Title = "BIM SOLID"
            };
            Autodesk.Windows.RibbonButton button = new Autodesk.Windows.RibbonButton
            {
                Id = BTN_ID,
                Text = "BIM SOLID",
                CommandHandler = new RibbonCommandHandler(CMD_NAME),
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                LargeImage = LoadIcon(32),
                Image = LoadIcon(16),
                ToolTip = new RibbonToolTip
                {
                    Title = "BIM SOLID",
                    Content = "Open the BIM Solid palette"
                }
            };
            panelSource.Items.Add(button);
            RibbonPanel newPanel = new RibbonPanel
            {
                Source = panelSource
            };
            newTab.Panels.Add(newPanel);
            // The tab is added last, after its panel and button are fully built.
            ribbon.Tabs.Add(newTab);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns a size-by-size icon from the first candidate image file found in an Assets folder
    /// beside the plugin assembly. Failing that, it uses the first embedded resource whose name
    /// contains both "3D" and "Solid" in any case, and otherwise returns null. Any exception also
    /// yields null, so the button then shows no image.
    /// </summary>
    private static BitmapSource LoadIcon(int size)
    {
        try
        {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string[] candidates = new string[4] { "3D Solid.png", "3D SOLID .jpg", "3D Solid.jpg", "3D SOLID.png" };
            foreach (string filename in candidates)
            {
                string path = Path.Combine(assemblyDir, "Assets", filename);
                if (File.Exists(path))
                {
                    using Bitmap original = new Bitmap(path);
                    using Bitmap resized = new Bitmap(original, size, size);
                    // GetHbitmap returns a GDI handle that the caller must free; the finally block
                    // releases it with DeleteObject even if the conversion throws.
                    IntPtr hBitmap = resized.GetHbitmap();
                    try
                    {
                        BitmapSource source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        // Freezing makes the source read-only, so WPF can use it from other
                        // threads.
                        source.Freeze();
                        return source;
                    }
                    finally
                    {
                        DeleteObject(hBitmap);
                    }
                }
            }
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault((string n) => n.IndexOf("3D", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("Solid", StringComparison.OrdinalIgnoreCase) >= 0);
            if (resourceName != null)
            {
                using Stream stream = assembly.GetManifestResourceStream(resourceName);
                using Bitmap original = new Bitmap(stream);
                using Bitmap resized = new Bitmap(original, size, size);
                IntPtr hBitmap = resized.GetHbitmap();
                try
                {
                    BitmapSource source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    source.Freeze();
                    return source;
                }
                finally
                {
                    DeleteObject(hBitmap);
                }
            }
        }
        catch
        {
        }
        return null;
    }
}

internal class RibbonCommandHandler : System.Windows.Input.ICommand
{
    private readonly string _command;

    /// <summary>
    /// The accessors store nothing because CanExecute never changes, so there is nothing to raise.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add
        {
        }
        remove
        {
        }
    }

    public RibbonCommandHandler(string command)
    {
        _command = command;
    }

    public bool CanExecute(object? parameter)
    {
        return true;
    }

    public void Execute(object? parameter)
    {
        try
        {
            // The trailing newline submits the command as if Enter were pressed; with no active
            // document, the null-conditional call does nothing.
            Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(_command + "\n", activate: true, wrapUpInactiveDoc: false, echoCommand: false);
        }
        catch
        {
        }
    }
}
