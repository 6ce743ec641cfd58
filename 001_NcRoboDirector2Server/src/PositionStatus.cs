namespace NcRoboDirector2.Server
{
    /// <summary>
    /// The validity of a position.
    /// </summary>
    public enum PositionStatus
    {
        /// <summary>
        /// The position is invalid.
        /// </summary>
        Invalid,
        /// <summary>
        /// The position is valid.
        /// </summary>
        Valid,
    }
}
