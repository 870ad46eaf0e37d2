// Replacement of the netDxf library: the drawing's header variables (netDxf.Header.HeaderVariables), the members the project calls.
using netDxf.Units;

namespace netDxf.Header
{
    /// <summary>
    /// The HEADER section variables the document writes and reads.
    /// </summary>
    public class HeaderVariables
    {
        internal HeaderVariables(DxfVersion version)
        {
            this.AcadVer = version;
            this.InsUnits = DrawingUnits.Unitless;
        }

        /// <summary>$ACADVER: the version the file is written in.</summary>
        internal DxfVersion AcadVer { get; set; }

        /// <summary>$INSUNITS: the units of the drawing.</summary>
        public DrawingUnits InsUnits { get; set; }

        /// <summary>$DWGCODEPAGE as read, e.g. ANSI_1252.</summary>
        internal string DwgCodePage { get; set; } = "ANSI_1252";
    }
}
