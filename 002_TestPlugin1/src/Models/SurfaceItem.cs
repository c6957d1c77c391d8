namespace ExportSolidPlugin.Models
{
    /// <summary>
    /// Surface counterpart of CorridorItem; the handle is kept as a string.
    /// </summary>
    public class SurfaceItem
    {
        public string ObjectIdHandle;
        public string DisplayName;
        public bool   Selected;

        // Per-surface depth text; null when not set.
        public string LocalDepthText;
    }
}
