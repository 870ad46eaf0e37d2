/*
 * Reads values from a binary file or an in-memory byte array for the shared archive interface,
 * mirroring PatternWriter. Values carry no type tags, so callers must read exactly the sequence
 * the writer produced, in the same order. Arrays are an Int32 count followed by that many
 * elements; guids are 16 raw bytes and colours one ARGB Int32. Curve and geometry reads are not
 * supported and throw.
 */
using IxdeTo;
using Rhino.Geometry;
using System;
using System.IO;

namespace FenreRio
{
    class PatternReader : IInputArchive, IDisposable
    {
        private BinaryReader m_reader;

        public PatternReader(string filename)
        {
            // The reader owns the stream, which is closed when Dispose disposes the BinaryReader.
            var fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            m_reader = new BinaryReader(fs);
        }

        private PatternReader(MemoryStream memoryStream)
        {
            m_reader = new BinaryReader(memoryStream);
        }

        public static PatternReader FromMemory(byte[] memory)
        {
            var memoryStream = new MemoryStream(memory);
            return new PatternReader(memoryStream);
        }

        #region IInputArchive Members

        public bool ReadBool()
        {
            return m_reader.ReadBoolean();
        }

        public bool[] ReadBoolArray()
        {
            // A negative count read from the data makes the array allocation throw
            // OverflowException. The same holds for every array read below.
            int size = m_reader.ReadInt32();
            var ret = new bool[size];

            for (int i = 0; i < size; ++i)
                ret[i] = m_reader.ReadBoolean();

            return ret;
        }

        public double ReadDouble()
        {
            return m_reader.ReadDouble();
        }

        public double[] ReadDoubleArray()
        {
            int size = m_reader.ReadInt32();
            var ret = new double[size];

            for (int i = 0; i < size; ++i)
                ret[i] = m_reader.ReadDouble();

            return ret;
        }

        public Guid ReadGuid()
        {
            // At the end of the stream, ReadBytes returns fewer than 16 bytes, and the Guid
            // constructor then throws ArgumentException.
            return new Guid(m_reader.ReadBytes(16));
        }

        public Guid[] ReadGuidArray()
        {
            int size = m_reader.ReadInt32();
            var ret = new Guid[size];

            for (int i = 0; i < size; ++i)
                ret[i] = new Guid(m_reader.ReadBytes(16));

            return ret;
        }

        public int ReadInt()
        {
            return m_reader.ReadInt32();
        }

        public int[] ReadIntArray()
        {
            int size = m_reader.ReadInt32();
            var ret = new int[size];

            for (int i = 0; i < size; ++i)
                ret[i] = m_reader.ReadInt32();

            return ret;
        }

        public string ReadString()
        {
            // BinaryReader expects a length prefix before the characters, matching
            // BinaryWriter.Write(string).
            return m_reader.ReadString();
        }

        public string[] ReadStringArray()
        {
            int size = m_reader.ReadInt32();
            var ret = new string[size];

            for (int i = 0; i < size; ++i)
                ret[i] = m_reader.ReadString();

            return ret;
        }

        public Rhino.Geometry.Point3d ReadPoint3d()
        {
            // Components are read in x, y, z order, the order WritePoint3d writes them.
            double x = m_reader.ReadDouble();
            double y = m_reader.ReadDouble();
            double z = m_reader.ReadDouble();
            return new Rhino.Geometry.Point3d(x, y, z);
        }

        public Rhino.Geometry.Point2d ReadPoint2d()
        {
            double x = m_reader.ReadDouble();
            double y = m_reader.ReadDouble();
            return new Rhino.Geometry.Point2d(x, y);
        }

        public Rhino.Geometry.Vector3d ReadVector3d()
        {
            double x = m_reader.ReadDouble();
            double y = m_reader.ReadDouble();
            double z = m_reader.ReadDouble();
            return new Rhino.Geometry.Vector3d(x, y, z);
        }

        public Rhino.Geometry.Vector2d ReadVector2d()
        {
            double x = m_reader.ReadDouble();
            double y = m_reader.ReadDouble();
            return new Rhino.Geometry.Vector2d(x, y);
        }

        public System.Drawing.Color ReadColor()
        {
            // The Int32 is a packed ARGB value, as produced by Color.ToArgb.
            return System.Drawing.Color.FromArgb(m_reader.ReadInt32());
        }

        public Rhino.Geometry.Curve ReadGeometry()
        {
            throw new NotSupportedException();
        }

        public Rhino.Geometry.GeometryBase ReadGeometryBase()
        {
            throw new NotSupportedException();
        }


        public uint ReadUInt()
        {
            return m_reader.ReadUInt32();
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose must be called to release the file handle opened by the public constructor.
        /// </summary>
        public void Dispose()
        {
            m_reader.Dispose();
        }
        #endregion
    }
}
