// Stand-in for Autodesk AutoCAD (AcWindows.dll / AdWindows.dll): Autodesk.AutoCAD.Windows.Window and the
// Autodesk.Windows ribbon types. The ribbon members are WPF-typed (ImageSource, ICommand, Orientation) and compile
// against the net48 reference assemblies; WPF does not run under Mono, so using RibbonButton fails at load time there.
// ComponentManager.Ribbon is a plain in-memory RibbonControl (no ribbon is drawn by the stand-in host).
using System;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>Application.MainWindow: Handle is the host program's window handle, IntPtr.Zero without one.</summary>
    public class Window
    {
        internal Window() { }

        public IntPtr Handle
        {
            get
            {
                try
                {
                    var f = Autodesk.AutoCAD.ApplicationServices.Core.Application.HostForm;
                    return f != null && !f.IsDisposed && f.IsHandleCreated ? f.Handle : IntPtr.Zero;
                }
                catch { return IntPtr.Zero; }
            }
        }
    }
}

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        private static readonly RibbonControl _ribbon = new RibbonControl();
        public static RibbonControl Ribbon => _ribbon;
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
        internal static void RaiseItemInitialized() => ItemInitialized?.Invoke(null, new RibbonItemEventArgs());
    }

    public class RibbonItemEventArgs : EventArgs { }

    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public bool IsActive { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public System.Windows.Input.ICommand CommandHandler { get; set; }
        public System.Windows.Controls.Orientation Orientation { get; set; }
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
    }
}
