/*
 * Defines RTF builder types: a disposable holder of an RTFBuilderbase, bit-flag enums for border
 * sides and alignment, and a plain font list.
 */
using System;

namespace RTF
{
    public interface IBuilderContent : IDisposable
    {
        RTFBuilderbase Content { get; }
    }
    [Flags]
    public enum RTFBorderSide
    {
        None = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8,
        /// <summary>
        /// Default combines the four sides into 15. The two double-style values use separate higher
        /// bits, so they can be added to any side mask.
        /// </summary>
        Default = Left | Right | Top | Bottom,
        DoubleThickness = 0x10,
        DoubleBorder = 0x20
    }
    [Flags]
    public enum RTFAlignment
    {
        None = 0,
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 4,
        /// <summary>
        /// Each row of alignments uses its own hex digit: top in 0x1–0x4, middle in 0x10–0x40,
        /// bottom in 0x100–0x400.
        /// </summary>
        MiddleLeft = 0x10,
        MiddleCenter = 0x20,
        MiddleRight = 0x40,
        BottomLeft = 0x100,
        BottomCenter = 0x200,
        BottomRight = 0x400
    }
    public enum RTFFont
    {
        Arial,
        ArialBlack,
        BookmanOldStyle,
        Broadway,
        CenturyGothic,
        Consolas,
        CordiaNew,
        CourierNew,
        FontTimesNewRoman,
        Garamond,
        Georgia,
        Impact,
        LucidaConsole,
        Symbol,
        WingDings,
        MSSansSerif,
    }
}
