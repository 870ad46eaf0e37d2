// Replacement of the netDxf library: its list type (netDxf.Collections.ObservableCollection<T>), the members the project calls.
using System.Collections;
using System.Collections.Generic;

namespace netDxf.Collections
{
    /// <summary>
    /// A list of items, in the order added.
    /// </summary>
    public class ObservableCollection<T> : IEnumerable<T>
    {
        private readonly List<T> list = new List<T>();

        public ObservableCollection()
        {
        }

        internal int Count
        {
            get { return this.list.Count; }
        }

        public void Add(T item)
        {
            this.list.Add(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
