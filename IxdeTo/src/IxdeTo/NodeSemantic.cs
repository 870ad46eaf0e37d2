using System.Linq;

namespace IxdeTo
{
    /// <summary>
    /// Defines semantic types for pattern nodes, used for filtering and categorizing nodes.
    /// These may be combined using bitwise OR for multiple semantic types.
    /// The semantic type is functional and can be used to determine commands enablement.
    /// </summary>
    public enum NodeSemantic : ulong
    {
        /// <summary>
        /// All sets every bit of the 64-bit value, so it matches any semantic including future
        /// ones.
        /// </summary>
        All = 0xffffffff_ffffffff,
        Invalid = 0,
        /// <summary>
        /// Each semantic uses its own bit, so a node mask can be tested with a bitwise AND against
        /// any flag.
        /// </summary>
        BaseCurve = 1 << 0,
        GradeCenter = 1 << 1,
        DependantLine = 1 << 2,
        CutBoundary = 1 << 3,
        Stab = 1 << 4,
        Marker = 1 << 5,
        VirtualView = 1 << 6,
        ChainCurve = 1 << 7,
        Margin = 1 << 8,
        Mirror = 1 << 9,
        Transform = 1 << 10,
        Construction = 1 << 11,
        AverageCurve = 1 << 12,
        Decoration = 1 << 13,
        Gimp = 1 << 14,
        Notch = 1 << 15,
        CornerSmooth = 1 << 16,
        Annotation = 1 << 17,
        PrintBox = 1 << 18,
        LegacyNode = 1 << 19,
        Allowance = 1 << 20,
        Hatch = 1 << 21,
        /// <summary>
        /// Bit 27 is the highest in use; shifts of 32 or more would need a long literal, since 1
        /// &lt;&lt; n is an int.
        /// </summary>
        SimpleCut = 1 << 22,
        SizeCode = 1 << 23,
        /// <summary>
        /// Semantics that callers test or lock but that no node reports.
        /// </summary>
        Cheek = 1 << 24,
        Intersection = 1 << 25,
        Constraint = 1 << 26,
        Temporary = 1 << 27
    }


    /// <summary>
    /// Defines the usage of geometry extracted from nodes.
    /// </summary>
    public enum GeometrySemantic
    {
        /// <summary>
        /// The outermost cut boundary.
        /// </summary>
        CutBoundary,
        /// <summary>
        /// The outermost cut boundary ignoring sizecodes.
        /// </summary>
        CutBoundaryNoSizeCodes,
        /// <summary>
        /// The outermost cut boundary ignoring sizecodes and not having any replacements in network.
        /// </summary>
        CutBoundaryPure,
        /// <summary>
        /// A marker for cut, but not a solid cut boundary.
        /// </summary>
        CutMarker,
        /// <summary>
        /// A marker supposed to be used as pen markers.
        /// </summary>
        PenMarker,
        /// <summary>
        /// A piece that is supposed to be attached to a cut boundary.
        /// </summary>
        Stab,
        /// <summary>
        /// Anything else.
        /// </summary>
        Generic
    }
}
