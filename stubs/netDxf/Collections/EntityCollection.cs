// Replacement of the netDxf library: the entities of a block (netDxf.Collections.EntityCollection), the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using netDxf.Entities;

namespace netDxf.Collections
{
    /// <summary>
    /// The entities that make up a block definition, in the order they were added.
    /// </summary>
    public sealed class EntityCollection : IEnumerable<EntityObject>
    {
        private readonly List<EntityObject> list = new List<EntityObject>();

        internal EntityCollection()
        {
        }

        public int Count
        {
            get { return this.list.Count; }
        }

        public void Add(EntityObject item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            this.list.Add(item);
        }

        internal bool Remove(EntityObject item)
        {
            return this.list.Remove(item);
        }

        public IEnumerator<EntityObject> GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
