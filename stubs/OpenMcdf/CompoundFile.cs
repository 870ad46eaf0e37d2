// Replacement of the OpenMcdf 2.x API (CompoundFile, CFStorage, CFStream, CFItemNotFound) handing on to the served OpenMcdf 3.3.0.
using System;
using System.IO;

namespace OpenMcdf
{
    /// <summary>
    /// A compound file (structured storage) read from a stream. The stream stays open; the caller
    /// closes it.
    /// </summary>
    public class CompoundFile
    {
        private readonly RootStorage m_root;
        private CFStorage m_rootStorage;

        public CompoundFile(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            m_root = OpenMcdf.RootStorage.Open(stream, StorageModeFlags.LeaveOpen);
        }

        public CFStorage RootStorage
        {
            get
            {
                if (m_rootStorage == null)
                {
                    m_rootStorage = new CFStorage(this, m_root);
                }
                return m_rootStorage;
            }
        }
    }

    /// <summary>
    /// A storage (folder) in a compound file.
    /// </summary>
    public class CFStorage
    {
        // Keeps the compound file, and with it the 3.3.0 root, alive while this storage is used.
        private readonly CompoundFile m_file;
        private readonly Storage m_storage;

        internal CFStorage(CompoundFile file, Storage storage)
        {
            m_file = file;
            m_storage = storage;
        }

        /// <summary>
        /// The storage of that name in this one. Throws <see cref="CFItemNotFound"/> when there is
        /// none, as OpenMcdf 2.x does.
        /// </summary>
        public CFStorage GetStorage(string storageName)
        {
            Storage child;
            if (storageName == null || !m_storage.TryOpenStorage(storageName, out child))
            {
                throw new CFItemNotFound("Cannot find item [" + storageName + "] within the current storage");
            }
            return new CFStorage(m_file, child);
        }

        /// <summary>
        /// The stream of that name in this storage. Throws <see cref="CFItemNotFound"/> when there
        /// is none, as OpenMcdf 2.x does.
        /// </summary>
        public CFStream GetStream(string streamName)
        {
            CfbStream stream;
            if (streamName == null || !m_storage.TryOpenStream(streamName, out stream))
            {
                throw new CFItemNotFound("Cannot find item [" + streamName + "] within the current storage");
            }
            return new CFStream(m_file, stream);
        }
    }

    /// <summary>
    /// A stream (file) in a compound file.
    /// </summary>
    public class CFStream
    {
        private readonly CompoundFile m_file;
        private readonly CfbStream m_stream;

        internal CFStream(CompoundFile file, CfbStream stream)
        {
            m_file = file;
            m_stream = stream;
        }

        /// <summary>
        /// The whole content of the stream.
        /// </summary>
        public byte[] GetData()
        {
            using (var memory = new MemoryStream())
            {
                m_stream.Position = 0;
                m_stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    public class CFException : Exception
    {
        public CFException(string message) : base(message)
        {
        }
    }

    public class CFItemNotFound : CFException
    {
        public CFItemNotFound(string message) : base(message)
        {
        }
    }
}
