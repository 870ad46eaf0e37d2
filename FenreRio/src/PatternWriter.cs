/*
 * Writes values to a binary file or a caller-supplied byte array for the shared archive interface,
 * in the layout PatternReader reads back. Values are written raw with no type tags. Arrays are an
 * Int32 count then the elements; guids are 16 bytes and colours one ARGB Int32; points and vectors
 * are their doubles in x, y, z order. Curve and geometry writes throw NotSupportedException.
 * Dispose flushes and then closes the underlying stream.
 */
using IxdeTo;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;

namespace FenreRio
{
    class PatternWriter : IOutputArchive, IDisposable
    {
        private BinaryWriter m_writer;

        public PatternWriter(string filename)
        {
            // Create truncates an existing file, so no old bytes remain after
            // the new data.
            var fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
            m_writer = new BinaryWriter(fs);
        }

        private PatternWriter(MemoryStream memoryStream)
        {
            m_writer = new BinaryWriter(memoryStream);
        }

        public static PatternWriter FromMemory(byte[] memory)
        {
            // A MemoryStream over an existing array cannot grow, so writing past memory.Length
            // throws. The bytes go into the caller's array in place.
            var memoryStream = new MemoryStream(memory);
            return new PatternWriter(memoryStream);
        }

        #region IOutputArchive Members

        public void WriteBool(bool val)
        {
            m_writer.Write(val);
        }

        public void WriteBoolArray(IEnumerable<bool> bools)
        {
            // The sequence is enumerated twice, once to count and once to write. It must yield the
            // same items both times, or the stored count will not match the elements that follow.
            int counter = 0;
            foreach (var item in bools)
                counter++;

            m_writer.Write(counter);

            foreach (var item in bools)
                m_writer.Write(item);
        }

        public void WriteDouble(double val)
        {
            m_writer.Write(val);
        }

        public void WriteDoubleArray(IEnumerable<double> doubles)
        {
            int counter = 0;
            foreach (var item in doubles)
                counter++;

            m_writer.Write(counter);

            foreach (var item in doubles)
                m_writer.Write(item);
        }

        public void WriteGuid(Guid guid)
        {
            var bytes = guid.ToByteArray();
            // Guid.ToByteArray gives exactly 16 bytes, the count ReadGuid reads back.
            m_writer.Write(bytes);
        }

        public void WriteGuidArray(IEnumerable<Guid> guids)
        {
            int counter = 0;
            foreach (var item in guids)
                counter++;

            m_writer.Write(counter);

            foreach (var item in guids)
            {
                var bytes = item.ToByteArray();
                m_writer.Write(bytes);
            }
        }

        public void WriteInt(int val)
        {
            m_writer.Write(val);
        }

        public void WriteIntArray(IEnumerable<int> integers)
        {
            int counter = 0;
            foreach (var item in integers)
                counter++;

            m_writer.Write(counter);

            foreach (var item in integers)
                m_writer.Write(item);
        }

        public void WriteString(string val)
        {
            // BinaryWriter prefixes the string with its encoded byte length. A null string throws
            // ArgumentNullException.
            m_writer.Write(val);
        }

        public void WriteStringArray(IEnumerable<string> strings)
        {
            int counter = 0;
            foreach (var item in strings)
                counter++;

            m_writer.Write(counter);

            foreach (var item in strings)
                m_writer.Write(item);
        }

        public void WritePoint3d(Point3d point)
        {
            m_writer.Write(point.X);
            m_writer.Write(point.Y);
            m_writer.Write(point.Z);
        }

        public void WritePoint2d(Rhino.Geometry.Point2d point)
        {
            m_writer.Write(point.X);
            m_writer.Write(point.Y);
        }

        public void WriteVector3d(Vector3d vector)
        {
            m_writer.Write(vector.X);
            m_writer.Write(vector.Y);
            m_writer.Write(vector.Z);
        }

        public void WriteVector2d(Vector2d vector)
        {
            m_writer.Write(vector.X);
            m_writer.Write(vector.Y);
        }

        public void WriteColor(System.Drawing.Color color)
        {
            // ToArgb packs alpha, red, green and blue into one Int32, which ReadColor turns back
            // with Color.FromArgb.
            m_writer.Write(color.ToArgb());
        }

        public void WriteGeometry(Curve curve)
        {
            throw new NotSupportedException();
        }

        public void WriteGeometryBase(GeometryBase geo)
        {
            throw new NotSupportedException();
        }

        public void WriteUInt(uint val)
        {
            m_writer.Write(val);
        }

        #endregion


        #region IDisposable Members

        public void Dispose()
        {
            // Flush pushes buffered bytes to the stream before it is closed.
            m_writer.Flush();
            m_writer.Dispose();
        }

        #endregion
    }
}
