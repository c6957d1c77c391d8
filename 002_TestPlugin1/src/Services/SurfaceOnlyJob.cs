/*
 * Carries one surface's database object id, display name, output path, reason and signed depth as
 * plain mutable fields.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace ExportSolidPlugin.Services;

public class SurfaceOnlyJob
{
    public ObjectId SurfaceId;
    public string? DisplayName;
    public string? OutPath;
    public string? Reason;
    public double DepthSigned;
}
