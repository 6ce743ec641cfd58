namespace NcRoboDirector2.Server
{
    /// <summary>
    /// The kind of movement of the robot.
    /// </summary>
    public enum MovementType
    {
        /// <summary>
        /// A fast movement.
        /// </summary>
        Fast,
        /// <summary>
        /// A linear movement.
        /// </summary>
        Linear,
    }
}
