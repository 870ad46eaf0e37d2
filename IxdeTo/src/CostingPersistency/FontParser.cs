using System;

namespace CostingPersistency
{
    public class TTFTable {
        public char[] tag;
        public uint checkSum;
        public uint offset;
        public uint length;
    }

    public class TTF {
        public uint sfntVersion;
        public ushort numTables;
        public ushort searchRange;
        public ushort entrySelector;
        public ushort rangeShift;
        /// <summary>
        /// Table directory entries, one per table; numTables gives how many are read.
        /// </summary>
        public TTFTable[] ttfTable;
    }

    public class NamingTable
    {
        public ushort version;
        public ushort count;
        public ushort storageOffset;
        public NameRecord[] nameRecord;
        /// <summary>
        /// Present only when version is 1; for version 0 the count and its records are absent and
        /// should stay empty.
        /// </summary>
        public ushort langTagCount;
        public LangTagRecord[] langTagRecord;//if version==1
    };

    public class NameRecord {
        public ushort platformID;//Platform ID.
        public ushort encodingID;//Platform-specific encoding ID.
        public ushort languageID;//Language ID.
        public ushort nameID;//Name ID.
        public ushort length;//String length (in bytes).
        /// <summary>
        /// Add storageOffset from the naming table start to reach the string bytes.
        /// </summary>
        public ushort stringOffset;//String offset from start of storage area (in bytes).
    };

    public class LangTagRecord
    {
        public ushort length;
        public ushort langTagOffset;
    };
}
