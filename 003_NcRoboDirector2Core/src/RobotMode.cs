namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The robot's operating mode as the core sees it.
    /// </summary>
    public enum RobotMode
    {
        /// <summary>
        /// The robot is not in remote control.
        /// </summary>
        LOCKED,
        /// <summary>
        /// A program runs or is paused.
        /// </summary>
        PLAYING,
        ERROR,
        READY,
        NOT_READY
    }
}
