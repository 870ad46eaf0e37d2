// Replacement of the netDxf library: the table record collections (netDxf.Collections.TableObjects<T> and its kinds), the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using netDxf.Blocks;
using netDxf.Tables;

namespace netDxf.Collections
{
    /// <summary>
    /// The records of one table, in the order they were added, found by name without regard to
    /// case. A name is held once.
    /// </summary>
    public class TableObjects<T> : IEnumerable<T>
        where T : TableObject
    {
        private readonly List<T> list = new List<T>();

        internal TableObjects()
        {
        }

        public T this[string name]
        {
            get { return this.Find(name); }
        }

        internal int Count
        {
            get { return this.list.Count; }
        }

        /// <summary>
        /// Adds the record and returns it; when a record of that name is already held, that
        /// record is returned instead and nothing is added.
        /// </summary>
        public T Add(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            if (string.IsNullOrEmpty(item.Name))
            {
                throw new ArgumentException("A table record needs a name.", nameof(item));
            }
            T existing = this.Find(item.Name);
            if (existing != null)
            {
                return existing;
            }
            this.list.Add(item);
            return item;
        }

        public bool Contains(string name)
        {
            return this.Find(name) != null;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        private T Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            foreach (T item in this.list)
            {
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            return null;
        }
    }

    /// <summary>The document's layers.</summary>
    public sealed class Layers : TableObjects<Layer>
    {
        internal Layers()
        {
        }
    }

    /// <summary>The document's dimension styles; "Standard" is always the first.</summary>
    public sealed class DimensionStyles : TableObjects<DimensionStyle>
    {
        internal DimensionStyles()
        {
        }
    }

    /// <summary>The document's block definitions (the model and paper space blocks are not listed).</summary>
    public sealed class BlockRecords : TableObjects<Block>
    {
        internal BlockRecords()
        {
        }
    }

    /// <summary>The document's linetypes.</summary>
    internal sealed class Linetypes : TableObjects<Linetype>
    {
    }
}
