// Replacement of the netDxf library: the base of the drawing entities (netDxf.Entities.EntityObject) and their kinds (EntityType), the members the project calls.
using netDxf.Tables;

namespace netDxf.Entities
{
    /// <summary>
    /// The kind of an entity.
    /// </summary>
    public enum EntityType
    {
        Circle,
        Dimension,
        Insert,
        Leader,
        Line,
        MText,
        Point,
        Polyline2D,
        Polyline3D,
        Spline,
        Text
    }

    /// <summary>
    /// A drawing entity: its kind, layer, colour and linetype. New entities lie on layer "0"
    /// with colour and linetype ByLayer.
    /// </summary>
    public abstract class EntityObject
    {
        private Layer layer;
        private AciColor color;
        private Linetype linetype;

        protected EntityObject(EntityType type)
        {
            this.Type = type;
            this.layer = Layer.Default;
            this.color = AciColor.ByLayer;
            this.linetype = Linetype.ByLayer;
            this.Normal = Vector3.UnitZ;
        }

        public EntityType Type { get; }

        public Layer Layer
        {
            get { return this.layer; }
            set { this.layer = value ?? Layer.Default; }
        }

        public AciColor Color
        {
            get { return this.color; }
            set { this.color = value ?? AciColor.ByLayer; }
        }

        public Linetype Linetype
        {
            get { return this.linetype; }
            set { this.linetype = value ?? Linetype.ByLayer; }
        }

        /// <summary>The extrusion direction (group 210) that defines the entity's object coordinate system.</summary>
        internal Vector3 Normal { get; set; }

        public override string ToString()
        {
            return this.Type.ToString();
        }
    }
}
