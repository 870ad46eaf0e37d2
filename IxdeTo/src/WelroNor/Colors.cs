using System.Drawing;
using PdfSharp.Drawing;

namespace WelroNor
{
    /// <summary>
    /// Definitions of some colors that we use to paint the sheets, the material allowances and the part allowances
    /// in the costing operation
    /// </summary>
    public static class Colors
    {
        /// <summary>
        /// Each PDF color repeats the ARGB of its screen counterpart. Change both together so the
        /// screen and PDF output match.
        /// </summary>
        internal static readonly Color MainColor = Color.FromArgb(255, 54, 177, 130);
        internal static readonly Color MirrorColor = Color.FromArgb(255, 32, 99, 72);
        internal static readonly XColor MainPDFColor = XColor.FromArgb(255, 54, 177, 130);
        internal static readonly XColor MirrorPDFColor = XColor.FromArgb(255, 32, 99, 72);
    }
}
