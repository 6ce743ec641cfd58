namespace NcRoboDirector2.Server
{
    /// <summary>
    /// The direction of a jog movement.
    /// </summary>
    public enum Direction
    {
        /// <summary>
        /// Moves in positive direction.
        /// </summary>
        Positive,
        /// <summary>
        /// Moves in negative direction.
        /// </summary>
        Negative,
    }
}
