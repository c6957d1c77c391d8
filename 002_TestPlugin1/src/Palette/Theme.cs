using System.Drawing;

namespace ExportSolidPlugin.Palette
{
    /// <summary>Colours of the BIM SOLID palette.</summary>
    internal static class Theme
    {
        public static readonly Color BgBase = Color.FromArgb(8, 8, 10);
        public static readonly Color Gold   = Color.FromArgb(201, 168, 76);
    }
}
