// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.DatabaseServices): only the members the
// plug-in and its host call. A drawing is read from the ENTITIES section of a DXF file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
    }

    public enum DxfCode
    {
        Start = 0,
    }

    /// <summary>
    /// A DXF group code with its value, as used in selection filters.
    /// </summary>
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = typeCode;
            Value = value;
        }

        public int TypeCode { get; }
        public object Value { get; }
    }

    /// <summary>
    /// Identifies an object of the drawing.
    /// </summary>
    public struct ObjectId
    {
        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        internal DBObject Target { get; }
    }

    public class DBObject
    {
    }

    public abstract class Entity : DBObject
    {
        /// <summary>
        /// The entity's name in DXF, matched by the DxfCode.Start entry of a selection filter.
        /// </summary>
        internal abstract string DxfName { get; }

        /// <summary>
        /// Takes one numeric group (10, 20, 30 or 38) of the entity's DXF record.
        /// </summary>
        internal abstract void ReadGroup(int code, double value);

        internal static Point3d SetCoordinate(Point3d p, int code, double value)
        {
            if (code == 10) return new Point3d(value, p.Y, p.Z);
            if (code == 20) return new Point3d(p.X, value, p.Z);
            if (code == 30) return new Point3d(p.X, p.Y, value);
            return p;
        }
    }

    public class DBPoint : Entity
    {
        public Point3d Position { get; private set; }
        internal override string DxfName => "POINT";
        internal override void ReadGroup(int code, double value) => Position = SetCoordinate(Position, code, value);
    }

    public class BlockReference : Entity
    {
        public Point3d Position { get; private set; }
        internal override string DxfName => "INSERT";
        internal override void ReadGroup(int code, double value) => Position = SetCoordinate(Position, code, value);
    }

    public class Circle : Entity
    {
        public Point3d Center { get; private set; }
        internal override string DxfName => "CIRCLE";
        internal override void ReadGroup(int code, double value) => Center = SetCoordinate(Center, code, value);
    }

    /// <summary>
    /// A lightweight polyline: 2D vertices at one elevation.
    /// </summary>
    public class Polyline : Entity
    {
        private readonly List<Point2d> _vertices = new List<Point2d>();

        public int NumberOfVertices => _vertices.Count;
        public double Elevation { get; private set; }
        public Point2d GetPoint2dAt(int index) => _vertices[index];
        internal override string DxfName => "LWPOLYLINE";

        /// <summary>
        /// Code 10 starts a vertex, 20 gives the Y of the last one, 38 is the elevation.
        /// </summary>
        internal override void ReadGroup(int code, double value)
        {
            if (code == 38) Elevation = value;
            else if (code == 10) _vertices.Add(new Point2d(value, 0));
            else if (code == 20 && _vertices.Count > 0) _vertices[_vertices.Count - 1] = new Point2d(_vertices[_vertices.Count - 1].X, value);
        }
    }

    /// <summary>
    /// A drawing: the entities of its model space.
    /// </summary>
    public class Database
    {
        internal List<Entity> Entities { get; } = new List<Entity>();
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        /// <summary>
        /// Reads the POINT, INSERT, CIRCLE and LWPOLYLINE entities of a DXF file's ENTITIES
        /// section; other entities are skipped. No log is written.
        /// </summary>
        public void DxfIn(string fileName, string logFileName)
        {
            string[] lines = File.ReadAllLines(fileName);
            string previousStart = "";
            bool inEntities = false;
            Entity current = null;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code = int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture);
                string value = lines[i + 1].Trim();
                if (code == 0)
                {
                    if (current != null) Entities.Add(current);
                    current = null;
                    if (value == "ENDSEC") inEntities = false;
                    else if (inEntities) current = CreateEntity(value);
                    previousStart = value;
                }
                else if (code == 2 && previousStart == "SECTION")
                {
                    inEntities = value == "ENTITIES";
                }
                else if (current != null && (code == 10 || code == 20 || code == 30 || code == 38))
                {
                    current.ReadGroup(code, double.Parse(value, CultureInfo.InvariantCulture));
                }
            }
        }

        private static Entity CreateEntity(string dxfName)
        {
            switch (dxfName)
            {
                case "POINT": return new DBPoint();
                case "INSERT": return new BlockReference();
                case "CIRCLE": return new Circle();
                case "LWPOLYLINE": return new Polyline();
                default: return null;
            }
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Target;

        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public static class HostApplicationServices
    {
        /// <summary>
        /// The drawing the host has open; set by the host.
        /// </summary>
        public static Database WorkingDatabase { get; set; }
    }

    /// <summary>
    /// What a using block holds and releases: nothing to release in the stand-in.
    /// </summary>
    internal sealed class NoScope : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
