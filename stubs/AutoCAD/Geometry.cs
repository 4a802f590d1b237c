// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// A point in the drawing's 3D space.
    /// </summary>
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>
    /// A point in a plane, such as a vertex of a lightweight polyline.
    /// </summary>
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }
}
