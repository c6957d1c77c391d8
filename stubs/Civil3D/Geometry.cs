// Stand-in for Autodesk AutoCAD (AcDbMgd.dll): Autodesk.AutoCAD.Geometry points and Autodesk.AutoCAD.Colors.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public override string ToString() => $"({X},{Y})";
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public override string ToString() => $"({X},{Y},{Z})";
    }
}

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// The stub omits AutoCAD's ByPen, Foreground, LayerOff and LayerFrozen members (196 to 199),
    /// so only these five colour methods exist here.
    /// </summary>
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, None = 200 }

    /// <summary>An AutoCAD colour; the stand-in knows ACI colours only (256 = ByLayer, 0 = ByBlock).</summary>
    public sealed class Color
    {
        private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorMethod == ColorMethod.ByLayer) colorIndex = 256;
            else if (colorMethod == ColorMethod.ByBlock) colorIndex = 0;
            else if (colorIndex == 256) colorMethod = ColorMethod.ByLayer;
            else if (colorIndex == 0) colorMethod = ColorMethod.ByBlock;
            return new Color(colorMethod, colorIndex);
        }

        public override string ToString() => ColorIndex.ToString();
    }
}
