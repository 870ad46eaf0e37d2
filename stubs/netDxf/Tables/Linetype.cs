// Replacement of the netDxf library: a linetype (netDxf.Tables.Linetype), the members the project calls.
using System.Collections.Generic;
using System.Linq;

namespace netDxf.Tables
{
    /// <summary>
    /// A linetype: a name, a description and its dash pattern (positive a dash, negative a gap,
    /// zero a dot), in drawing units as in the standard acad.lin definitions.
    /// </summary>
    public class Linetype : TableObject
    {
        internal const string ByLayerName = "ByLayer";
        internal const string ByBlockName = "ByBlock";
        internal const string ContinuousName = "Continuous";

        internal Linetype(string name, string description, params double[] segments)
            : base(name)
        {
            this.Description = description ?? string.Empty;
            this.Segments = new List<double>(segments ?? new double[0]);
        }

        public static Linetype ByLayer
        {
            get { return new Linetype(ByLayerName, string.Empty); }
        }

        internal static Linetype ByBlock
        {
            get { return new Linetype(ByBlockName, string.Empty); }
        }

        public static Linetype Continuous
        {
            get { return new Linetype(ContinuousName, "Solid line"); }
        }

        public static Linetype Dashed
        {
            get { return new Linetype("Dashed", "Dashed __ __ __ __ __ __ __ __ __ __ __ __ __ _", 0.5, -0.25); }
        }

        public static Linetype DashDot
        {
            get { return new Linetype("DashDot", "Dash dot __ . __ . __ . __ . __ . __ . __ . __", 0.5, -0.25, 0.0, -0.25); }
        }

        public static Linetype Dot
        {
            get { return new Linetype("Dot", "Dot . . . . . . . . . . . . . . . . . . . . . . . .", 0.0, -0.25); }
        }

        public static Linetype Center
        {
            get { return new Linetype("Center", "Center ____ _ ____ _ ____ _ ____ _ ____ _ ____", 1.25, -0.25, 0.25, -0.25); }
        }

        internal string Description { get; set; }

        /// <summary>
        /// Dash lengths are kept as bare numbers in this stub; netDxf keeps a list of
        /// LinetypeSegment objects, which can also hold text and shape elements.
        /// </summary>
        internal List<double> Segments { get; }

        internal double PatternLength
        {
            get { return this.Segments.Sum(s => System.Math.Abs(s)); }
        }

        internal bool IsByLayer
        {
            get { return string.Equals(this.Name, ByLayerName, System.StringComparison.OrdinalIgnoreCase); }
        }

        internal bool IsByBlock
        {
            get { return string.Equals(this.Name, ByBlockName, System.StringComparison.OrdinalIgnoreCase); }
        }
    }
}
