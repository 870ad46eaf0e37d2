// Replacement of the netDxf library: a block definition (netDxf.Blocks.Block), the members the project calls.
using netDxf.Collections;
using netDxf.Tables;

namespace netDxf.Blocks
{
    /// <summary>
    /// A named group of entities, with attribute definitions, drawn wherever an Insert refers to it.
    /// </summary>
    public class Block : TableObject
    {
        public Block(string name)
            : base(name)
        {
            this.Entities = new EntityCollection();
            this.AttributeDefinitions = new AttributeDefinitionDictionary();
            this.Origin = Vector3.Zero;
            this.Layer = Layer.Default;
        }

        public EntityCollection Entities { get; }

        public AttributeDefinitionDictionary AttributeDefinitions { get; }

        /// <summary>The base point: the block's point that lands on an insert's position.</summary>
        internal Vector3 Origin { get; set; }

        internal Layer Layer { get; set; }
    }
}
