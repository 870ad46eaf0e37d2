/*
 * Pairs a reader contract and a writer contract for a binary archive, covering scalars, arrays,
 * strings, colors, Rhino points, vectors and geometry. The two interfaces mirror each other value
 * type for value type. Neither offers a way to skip or look up a value, so a caller must read
 * values back in exactly the order they were written, using the matching Read calls. Writers
 * accept any IEnumerable, while readers return arrays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace IxdeTo
{
    /// <summary>
    /// Source of values read from a binary archive.
    /// </summary>
    public interface IInputArchive
    {
        Guid ReadGuid();
        Guid[] ReadGuidArray();
        bool ReadBool();
        bool[] ReadBoolArray();
        double ReadDouble();
        double[] ReadDoubleArray();
        string ReadString();
        string[] ReadStringArray();
        int ReadInt();
        int[] ReadIntArray();
        Point3d ReadPoint3d();
        Point2d ReadPoint2d();
        uint ReadUInt();
        Vector3d ReadVector3d();
        Vector2d ReadVector2d();
        Color ReadColor();
        /// <summary>
        /// ReadGeometry returns a Curve to pair with WriteGeometry, while ReadGeometryBase pairs
        /// with WriteGeometryBase.
        /// </summary>
        Curve ReadGeometry();
        GeometryBase ReadGeometryBase();
    }

    /// <summary>
    /// Target for values written to a binary archive.
    /// </summary>
    public interface IOutputArchive
    {
        void WriteGuid(Guid guid);
        void WriteGuidArray(IEnumerable<Guid> guids);
        void WriteBool(bool val);
        void WriteBoolArray(IEnumerable<bool> bools);
        void WriteDouble(double val);
        void WriteDoubleArray(IEnumerable<double> doubles);
        void WriteString(string val);
        void WriteStringArray(IEnumerable<string> strings);
        void WriteInt(int val);
        void WriteIntArray(IEnumerable<int> integers);
        void WriteUInt(uint val);
        void WritePoint3d(Point3d point);
        void WritePoint2d(Point2d sampleDimension);
        void WriteVector3d(Vector3d vector);
        void WriteVector2d(Vector2d m_upperSize);
        void WriteColor(Color color);
        void WriteGeometry(Curve curve);
        void WriteGeometryBase(GeometryBase geo);
    }
}
