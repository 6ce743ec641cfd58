namespace NcRoboDirector2.Server
{
    /// <summary>
    /// The kind of a position.
    /// </summary>
    public enum PositionType
    {
        /// <summary>
        /// The initial position.
        /// </summary>
        Initial,
        /// <summary>
        /// A safety position.
        /// </summary>
        Safety,
        /// <summary>
        /// A regular position.
        /// </summary>
        Regular,
        /// <summary>
        /// An intermediate position.
        /// </summary>
        Intermediate,
        /// <summary>
        /// An intermediate position coming from a safety position.
        /// </summary>
        IntermediateFromSafety,
    }
}
