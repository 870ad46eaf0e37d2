namespace CostingPersistency
{
    /// <summary>
    /// How a placed item is transformed.
    /// </summary>
    public enum PlacementMode
    {
        /// <summary>
        /// Powers of two, so Rotated and Mirrored can be combined as 6.
        /// </summary>
        NoTransform = 1,
        Rotated = 2,
        Mirrored = 4
    }
}
