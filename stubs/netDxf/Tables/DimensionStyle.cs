// Replacement of the netDxf library: a dimension style (netDxf.Tables.DimensionStyle), the members the project calls.
namespace netDxf.Tables
{
    /// <summary>
    /// A dimension style: the sizes dimensions and leaders are drawn with (DIMTXT, DIMASZ, DIMCEN).
    /// </summary>
    public class DimensionStyle : TableObject
    {
        internal const string DefaultName = "Standard";

        internal DimensionStyle(string name)
            : base(name)
        {
            this.TextHeight = 2.5;
            this.ArrowSize = 2.5;
            this.CenterMarkSize = 2.5;
        }

        internal static DimensionStyle Default
        {
            get { return new DimensionStyle(DefaultName); }
        }

        /// <summary>DIMTXT.</summary>
        public double TextHeight { get; set; }

        /// <summary>DIMASZ.</summary>
        public double ArrowSize { get; set; }

        /// <summary>DIMCEN.</summary>
        public double CenterMarkSize { get; set; }

        /// <summary>A copy of this style under another name.</summary>
        public TableObject Clone(string newName)
        {
            return new DimensionStyle(newName)
            {
                TextHeight = this.TextHeight,
                ArrowSize = this.ArrowSize,
                CenterMarkSize = this.CenterMarkSize
            };
        }
    }
}
