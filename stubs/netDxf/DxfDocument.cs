// Replacement of the netDxf library: the DXF document (netDxf.DxfDocument), the members the project calls.
using System;
using System.Collections.Generic;
using System.IO;
using netDxf.Blocks;
using netDxf.Collections;
using netDxf.Entities;
using netDxf.Header;
using netDxf.IO;
using netDxf.Tables;

namespace netDxf
{
    /// <summary>
    /// A DXF drawing: header variables, tables (layers, linetypes, dimension styles), block
    /// definitions and model space entities. It saves as an ASCII DXF file and loads ASCII or
    /// binary DXF files.
    /// </summary>
    public class DxfDocument
    {
        public DxfDocument(DxfVersion version)
        {
            this.DrawingVariables = new HeaderVariables(version);
            this.Comments = new List<string>();
            this.Layers = new Layers();
            this.Layers.Add(Layer.Default);
            this.Linetypes = new Linetypes();
            this.Linetypes.Add(Linetype.ByLayer);
            this.Linetypes.Add(Linetype.ByBlock);
            this.Linetypes.Add(Linetype.Continuous);
            this.DimensionStyles = new DimensionStyles();
            this.DimensionStyles.Add(DimensionStyle.Default);
            this.Blocks = new BlockRecords();
            this.Entities = new DrawingEntities(this);
        }

        /// <summary>The comments written at the top of the file (group 999).</summary>
        public List<string> Comments { get; }

        public HeaderVariables DrawingVariables { get; }

        public Layers Layers { get; }

        public DimensionStyles DimensionStyles { get; }

        public BlockRecords Blocks { get; }

        public DrawingEntities Entities { get; }

        internal Linetypes Linetypes { get; }

        /// <summary>
        /// Reads a DXF file (ASCII or binary).
        /// </summary>
        public static DxfDocument Load(string file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }
            byte[] bytes = File.ReadAllBytes(file);
            return new DxfReader(bytes).Read();
        }

        /// <summary>
        /// The version a DXF file declares in $ACADVER (Unknown when it declares none), and
        /// whether the file is binary.
        /// </summary>
        public static DxfVersion CheckDxfFileVersion(string file, out bool isBinary)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }
            byte[] bytes = File.ReadAllBytes(file);
            isBinary = DxfTokenizer.IsBinary(bytes);
            return DxfVersionCodes.FromCode(DxfReader.ReadHeaderVariable(bytes, "$ACADVER"));
        }

        /// <summary>
        /// Writes the document as an ASCII DXF file in the document's version. True once written.
        /// </summary>
        public bool Save(string file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }
            this.RegisterAllTables();
            new DxfWriter(this).Write(file);
            return true;
        }

        /// <summary>
        /// Puts the entity's layer, linetype, dimension style and block into the document's
        /// tables; a record already there under the same name is used by the entity instead.
        /// </summary>
        internal void RegisterTables(EntityObject entity)
        {
            this.RegisterTables(entity, new HashSet<Block>());
        }

        private void RegisterTables(EntityObject entity, HashSet<Block> visited)
        {
            entity.Layer = this.RegisterLayer(entity.Layer);
            if (!entity.Linetype.IsByLayer && !entity.Linetype.IsByBlock)
            {
                entity.Linetype = this.Linetypes.Add(entity.Linetype);
            }

            switch (entity)
            {
                case Dimension dimension:
                    dimension.Style = this.DimensionStyles.Add(dimension.Style);
                    break;
                case Leader leader:
                    leader.Style = this.DimensionStyles.Add(leader.Style);
                    if (leader.Annotation != null)
                    {
                        this.RegisterTables(leader.Annotation, visited);
                    }
                    break;
                case Insert insert:
                    this.RegisterBlock(insert.Block, visited);
                    foreach (netDxf.Entities.Attribute attribute in insert.Attributes)
                    {
                        attribute.Layer = this.RegisterLayer(attribute.Layer);
                    }
                    break;
            }
        }

        private Layer RegisterLayer(Layer layer)
        {
            Layer registered = this.Layers.Add(layer);
            if (!registered.Linetype.IsByLayer && !registered.Linetype.IsByBlock)
            {
                registered.Linetype = this.Linetypes.Add(registered.Linetype);
            }
            return registered;
        }

        private void RegisterBlock(Block block, HashSet<Block> visited)
        {
            if (!visited.Add(block))
            {
                return;
            }
            this.Blocks.Add(block);
            block.Layer = this.RegisterLayer(block.Layer);
            foreach (AttributeDefinition definition in block.AttributeDefinitions)
            {
                definition.Layer = this.RegisterLayer(definition.Layer);
            }
            foreach (EntityObject entity in block.Entities)
            {
                this.RegisterTables(entity, visited);
            }
        }

        private void RegisterAllTables()
        {
            var visited = new HashSet<Block>();
            foreach (Block block in new List<Block>(this.Blocks))
            {
                this.RegisterBlock(block, visited);
            }
            foreach (EntityObject entity in this.Entities.All)
            {
                this.RegisterTables(entity, visited);
            }
            foreach (Layer layer in new List<Layer>(this.Layers))
            {
                this.RegisterLayer(layer);
            }
        }
    }
}
