using Autodesk.AutoCAD.DatabaseServices;

namespace ExportSolidPlugin.Models
{
    /// <summary>A surface whose solid could not be made, offered for the tile route.</summary>
    public class FailedSurfaceInfo
    {
        public ObjectId SurfaceId;
        public string DisplayName;
        public double DepthSigned;
        public string Reason;
        public string SuggestedOutPath;
    }
}
