namespace IxdeTo
{
    /// <summary>
    /// Tolerances shared by the node computations.
    /// </summary>
    public static class NodeConstants
    {
        /// <summary>
        /// Tolerance of joining and blending the pieces of a computed curve; also compared with
        /// normalized parameters and percentages along a curve.
        /// </summary>
        public const double CurveBlendTolerance = 0.01;
    }

    /// <summary>
    /// Keys of a node's cached curves (the targetSize argument of GetCachedCurve and EvaluateNode).
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The node's curve as it stands in the document: after its trimming (partialization),
        /// before any grading, i.e. the empty size key.
        /// </summary>
        public const string TrimmedWholeCacheKey = "";

        /// <summary>
        /// The node's curve as it stands in the document after its transformation; the empty size
        /// key.
        /// </summary>
        public const string TransformedCacheKey = "";
    }
}
