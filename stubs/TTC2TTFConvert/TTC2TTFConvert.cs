// Replacement of TrueTypeFontConverterLib's TTC2TTFConvert: splits a TrueType collection (.ttc) into standalone
// .ttf files named "<n>-<face name>.ttf" (n from 1) in the output folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CostingPersistency
{
    public class TTC2TTFConvert
    {
        private readonly string m_ttcFile;
        private readonly string m_outputDir;
        private readonly ushort m_platformId;
        private readonly ushort m_languageId;

        private byte[] m_data;
        private uint[] m_fontOffsets = new uint[0];

        /// <summary>
        /// platformId and languageId pick the name record that names each output file, for
        /// example 3 (Microsoft) and 0x409 (English, United States).
        /// </summary>
        public TTC2TTFConvert(string ttcFile, string outputDir, ushort platformId, ushort languageId)
        {
            m_ttcFile = ttcFile;
            m_outputDir = outputDir;
            m_platformId = platformId;
            m_languageId = languageId;
            ReadHeader();
        }

        /// <summary>
        /// The number of fonts in the collection (0 when it could not be read).
        /// </summary>
        public uint NumFonts
        {
            get { return (uint)m_fontOffsets.Length; }
        }

        /// <summary>
        /// Writes each font with every table copied out and laid out again in tag order, with
        /// the table checksums and the head checksum adjustment computed anew.
        /// </summary>
        public bool FullDataSplit()
        {
            return Split(true);
        }

        /// <summary>
        /// Writes each font with its tables copied as they are, in the order of its table
        /// directory, keeping their checksums; only the head checksum adjustment is computed anew.
        /// </summary>
        public bool SimpleSplit()
        {
            return Split(false);
        }

        private void ReadHeader()
        {
            try
            {
                if (m_ttcFile == null || !File.Exists(m_ttcFile))
                {
                    return;
                }
                m_data = File.ReadAllBytes(m_ttcFile);
                if (m_data.Length < 12 || ReadTag(m_data, 0) != "ttcf")
                {
                    m_data = null;
                    return;
                }
                uint numFonts = ReadUInt32(m_data, 8);
                if (numFonts == 0 || 12 + 4L * numFonts > m_data.Length)
                {
                    m_data = null;
                    return;
                }
                var offsets = new uint[numFonts];
                for (int i = 0; i < numFonts; i++)
                {
                    offsets[i] = ReadUInt32(m_data, 12 + 4 * i);
                }
                m_fontOffsets = offsets;
            }
            catch (IOException)
            {
                m_data = null;
            }
            catch (UnauthorizedAccessException)
            {
                m_data = null;
            }
        }

        private struct TableRecord
        {
            public string Tag;
            public uint CheckSum;
            public uint Offset;
            public uint Length;
        }

        private bool Split(bool full)
        {
            if (m_data == null || m_fontOffsets.Length == 0 || m_outputDir == null || !Directory.Exists(m_outputDir))
            {
                return false;
            }
            try
            {
                for (int n = 0; n < m_fontOffsets.Length; n++)
                {
                    uint fontOffset = m_fontOffsets[n];
                    uint sfntVersion = ReadUInt32(m_data, (int)fontOffset);
                    int numTables = ReadUInt16(m_data, (int)fontOffset + 4);
                    var tables = new List<TableRecord>(numTables);
                    for (int t = 0; t < numTables; t++)
                    {
                        int rec = (int)fontOffset + 12 + 16 * t;
                        var record = new TableRecord()
                        {
                            Tag = ReadTag(m_data, rec),
                            CheckSum = ReadUInt32(m_data, rec + 4),
                            Offset = ReadUInt32(m_data, rec + 8),
                            Length = ReadUInt32(m_data, rec + 12)
                        };
                        if ((long)record.Offset + record.Length > m_data.Length)
                        {
                            return false;
                        }
                        tables.Add(record);
                    }
                    if (full)
                    {
                        tables = tables.OrderBy(t => t.Tag, StringComparer.Ordinal).ToList();
                    }

                    byte[] font = BuildFont(sfntVersion, tables, full);
                    string faceName = ReadFaceName(tables);
                    if (string.IsNullOrEmpty(faceName))
                    {
                        faceName = Path.GetFileNameWithoutExtension(m_ttcFile);
                    }
                    foreach (char c in Path.GetInvalidFileNameChars())
                    {
                        faceName = faceName.Replace(c, '_');
                    }
                    File.WriteAllBytes(Path.Combine(m_outputDir, (n + 1) + "-" + faceName + ".ttf"), font);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (IndexOutOfRangeException)
            {
                return false;
            }
        }

        // A standalone sfnt: offset table, table directory, then each table on a 4-byte boundary.
        private byte[] BuildFont(uint sfntVersion, List<TableRecord> tables, bool recomputeCheckSums)
        {
            int numTables = tables.Count;
            int entrySelector = 0;
            while ((1 << (entrySelector + 1)) <= numTables)
            {
                entrySelector++;
            }
            int searchRange = (1 << entrySelector) * 16;
            int rangeShift = numTables * 16 - searchRange;

            int headerSize = 12 + 16 * numTables;
            long total = headerSize;
            foreach (TableRecord t in tables)
            {
                total += Pad4(t.Length);
            }
            var font = new byte[total];
            WriteUInt32(font, 0, sfntVersion);
            WriteUInt16(font, 4, (ushort)numTables);
            WriteUInt16(font, 6, (ushort)searchRange);
            WriteUInt16(font, 8, (ushort)entrySelector);
            WriteUInt16(font, 10, (ushort)rangeShift);

            int position = headerSize;
            int headOffset = -1;
            for (int i = 0; i < numTables; i++)
            {
                TableRecord t = tables[i];
                Buffer.BlockCopy(m_data, (int)t.Offset, font, position, (int)t.Length);
                if (t.Tag == "head" && t.Length >= 12)
                {
                    headOffset = position;
                    // The adjustment is left out of every checksum.
                    WriteUInt32(font, position + 8, 0);
                }
                uint checkSum = recomputeCheckSums ? CheckSum(font, position, Pad4(t.Length)) : t.CheckSum;
                int rec = 12 + 16 * i;
                WriteTag(font, rec, t.Tag);
                WriteUInt32(font, rec + 4, checkSum);
                WriteUInt32(font, rec + 8, (uint)position);
                WriteUInt32(font, rec + 12, t.Length);
                position += (int)Pad4(t.Length);
            }
            if (headOffset >= 0)
            {
                uint adjustment = unchecked(0xB1B0AFBAu - CheckSum(font, 0, (uint)font.Length));
                WriteUInt32(font, headOffset + 8, adjustment);
            }
            return font;
        }

        // The full name (name id 4), else the family name (id 1), preferring the platform and
        // language given to the constructor.
        private string ReadFaceName(List<TableRecord> tables)
        {
            int index = tables.FindIndex(t => t.Tag == "name");
            if (index < 0)
            {
                return null;
            }
            int tableStart = (int)tables[index].Offset;
            int count = ReadUInt16(m_data, tableStart + 2);
            int stringStart = tableStart + ReadUInt16(m_data, tableStart + 4);

            foreach (ushort nameId in new ushort[] { 4, 1 })
            {
                string best = null;
                int bestRank = int.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    int rec = tableStart + 6 + 12 * i;
                    ushort platform = ReadUInt16(m_data, rec);
                    ushort encoding = ReadUInt16(m_data, rec + 2);
                    ushort language = ReadUInt16(m_data, rec + 4);
                    ushort id = ReadUInt16(m_data, rec + 6);
                    int length = ReadUInt16(m_data, rec + 8);
                    int offset = ReadUInt16(m_data, rec + 10);
                    if (id != nameId)
                    {
                        continue;
                    }
                    int rank;
                    if (platform == m_platformId && (language == m_languageId || encoding == m_languageId))
                    {
                        rank = 0;
                    }
                    else if (platform == m_platformId)
                    {
                        rank = 1;
                    }
                    else if (platform == 3 || platform == 0)
                    {
                        rank = 2;
                    }
                    else if (platform == 1 && encoding == 0)
                    {
                        rank = 3;
                    }
                    else
                    {
                        continue;
                    }
                    if (rank >= bestRank || stringStart + offset + length > m_data.Length)
                    {
                        continue;
                    }
                    best = platform == 1
                        ? Encoding.GetEncoding(28591).GetString(m_data, stringStart + offset, length)
                        : Encoding.BigEndianUnicode.GetString(m_data, stringStart + offset, length);
                    bestRank = rank;
                }
                if (!string.IsNullOrEmpty(best))
                {
                    return best.Trim('\0', ' ');
                }
            }
            return null;
        }

        private static uint Pad4(uint length)
        {
            return (length + 3u) & ~3u;
        }

        private static uint CheckSum(byte[] data, int start, uint length)
        {
            uint sum = 0;
            int end = start + (int)length;
            for (int i = start; i < end; i += 4)
            {
                uint word = 0;
                for (int k = 0; k < 4; k++)
                {
                    word <<= 8;
                    if (i + k < end && i + k < data.Length)
                    {
                        word |= data[i + k];
                    }
                }
                sum = unchecked(sum + word);
            }
            return sum;
        }

        private static ushort ReadUInt16(byte[] data, int offset)
        {
            return (ushort)((data[offset] << 8) | data[offset + 1]);
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        private static string ReadTag(byte[] data, int offset)
        {
            return Encoding.ASCII.GetString(data, offset, 4);
        }

        private static void WriteUInt16(byte[] data, int offset, ushort value)
        {
            data[offset] = (byte)(value >> 8);
            data[offset + 1] = (byte)value;
        }

        private static void WriteUInt32(byte[] data, int offset, uint value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }

        private static void WriteTag(byte[] data, int offset, string tag)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(tag);
            Buffer.BlockCopy(bytes, 0, data, offset, 4);
        }
    }
}
