namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The kind of a stored position.
    /// </summary>
    public enum PositionType
    {
        /// <summary>
        /// A start position.
        /// </summary>
        Initial,

        /// <summary>
        /// A safety position other positions are reached over.
        /// </summary>
        Safety,

        /// <summary>
        /// A plain position.
        /// </summary>
        Regular,

        /// <summary>
        /// A position between two others.
        /// </summary>
        Intermediate,

        /// <summary>
        /// A position between a safety position and another.
        /// </summary>
        IntermediateFromSafety
    }
}
