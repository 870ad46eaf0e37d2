// Replacement of the netDxf library: the attribute definitions of a block (netDxf.Collections.AttributeDefinitionDictionary), the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using netDxf.Entities;

namespace netDxf.Collections
{
    /// <summary>
    /// The attribute definitions of a block, one per tag (tags compare without regard to case),
    /// in the order they were added.
    /// </summary>
    public sealed class AttributeDefinitionDictionary : IEnumerable<AttributeDefinition>
    {
        private readonly List<AttributeDefinition> list = new List<AttributeDefinition>();

        internal AttributeDefinitionDictionary()
        {
        }

        internal int Count
        {
            get { return this.list.Count; }
        }

        public void Add(AttributeDefinition item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            foreach (AttributeDefinition existing in this.list)
            {
                if (string.Equals(existing.Tag, item.Tag, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("An attribute definition with the tag " + item.Tag + " already exists.", nameof(item));
                }
            }
            this.list.Add(item);
        }

        public IEnumerator<AttributeDefinition> GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
