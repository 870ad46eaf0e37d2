// Replacement of the netDxf library: block references and attributes (netDxf.Entities Insert, AttributeDefinition, Attribute), the members the project calls.
using System;
using System.Collections.Generic;
using netDxf.Blocks;
using netDxf.Tables;

namespace netDxf.Entities
{
    /// <summary>
    /// The definition of an attribute of a block: its tag, default value and position.
    /// </summary>
    public class AttributeDefinition
    {
        public AttributeDefinition(string tag)
        {
            if (string.IsNullOrEmpty(tag))
            {
                throw new ArgumentNullException(nameof(tag));
            }
            this.Tag = tag;
            this.Value = string.Empty;
            this.Prompt = string.Empty;
            this.Position = Vector3.Zero;
            this.Height = 1.0;
            this.Layer = Layer.Default;
            this.Color = AciColor.ByLayer;
        }

        public Vector3 Position { get; set; }

        /// <summary>The default value.</summary>
        public string Value { get; set; }

        internal string Tag { get; }

        internal string Prompt { get; set; }

        internal double Height { get; set; }

        /// <summary>Degrees.</summary>
        internal double Rotation { get; set; }

        /// <summary>Group 70: 1 invisible, 2 constant, 4 verify, 8 preset.</summary>
        internal short Flags { get; set; }

        internal Layer Layer { get; set; }

        internal AciColor Color { get; set; }
    }

    /// <summary>
    /// The value of an attribute on one block reference (an ATTRIB).
    /// </summary>
    internal class Attribute
    {
        internal Attribute(string tag)
        {
            this.Tag = tag;
            this.Value = string.Empty;
            this.Height = 1.0;
            this.Layer = Layer.Default;
            this.Color = AciColor.ByLayer;
        }

        internal string Tag { get; }

        internal string Value { get; set; }

        internal Vector3 Position { get; set; }

        internal double Height { get; set; }

        internal double Rotation { get; set; }

        internal short Flags { get; set; }

        internal Layer Layer { get; set; }

        internal AciColor Color { get; set; }
    }

    /// <summary>
    /// A reference to a block placed at a position; it carries one attribute per attribute
    /// definition the block had when the reference was made.
    /// </summary>
    public class Insert : EntityObject
    {
        public Insert(Block block, Vector2 position)
            : this(block, new Vector3(position.X, position.Y, 0), true)
        {
        }

        internal Insert(Block block, Vector3 position, bool withAttributes)
            : base(EntityType.Insert)
        {
            this.Block = block ?? throw new ArgumentNullException(nameof(block));
            this.Position = position;
            this.Scale = new Vector3(1, 1, 1);
            this.Attributes = new List<Attribute>();
            if (!withAttributes)
            {
                return;
            }
            foreach (AttributeDefinition definition in block.AttributeDefinitions)
            {
                this.Attributes.Add(new Attribute(definition.Tag)
                {
                    Value = definition.Value,
                    Position = this.ToWorld(definition.Position),
                    Height = definition.Height * this.Scale.Y,
                    Rotation = definition.Rotation + this.Rotation,
                    Flags = definition.Flags,
                    Layer = definition.Layer,
                    Color = definition.Color
                });
            }
        }

        internal Block Block { get; }

        /// <summary>Where the block's base point lands, in world coordinates.</summary>
        internal Vector3 Position { get; set; }

        internal Vector3 Scale { get; set; }

        /// <summary>Degrees.</summary>
        internal double Rotation { get; set; }

        internal List<Attribute> Attributes { get; }

        /// <summary>A point of the block definition placed by this reference (scale, rotation about Z, move).</summary>
        private Vector3 ToWorld(Vector3 blockPoint)
        {
            Vector3 local = Vector3.Subtract(blockPoint, this.Block.Origin);
            double a = this.Rotation * Math.PI / 180.0;
            double x = local.X * this.Scale.X;
            double y = local.Y * this.Scale.Y;
            double z = local.Z * this.Scale.Z;
            return new Vector3(
                this.Position.X + x * Math.Cos(a) - y * Math.Sin(a),
                this.Position.Y + x * Math.Sin(a) + y * Math.Cos(a),
                this.Position.Z + z);
        }
    }
}
