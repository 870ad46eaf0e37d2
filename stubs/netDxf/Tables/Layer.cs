// Replacement of the netDxf library: a drawing layer (netDxf.Tables.Layer), the members the project calls.
namespace netDxf.Tables
{
    /// <summary>
    /// A layer: a name with the colour and linetype its ByLayer entities take.
    /// </summary>
    public class Layer : TableObject
    {
        internal const string DefaultName = "0";

        public Layer(string name)
            : base(name)
        {
            this.Color = AciColor.Default;
            this.Linetype = Linetype.Continuous;
        }

        internal static Layer Default
        {
            get { return new Layer(DefaultName); }
        }

        /// <summary>The layer colour (never ByLayer or ByBlock).</summary>
        internal AciColor Color { get; set; }

        internal Linetype Linetype { get; set; }

        /// <summary>A layer read with a negative colour number is switched off.</summary>
        internal bool IsVisible { get; set; } = true;
    }
}
