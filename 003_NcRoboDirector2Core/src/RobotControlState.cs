namespace NcRoboDirector2.Core
{
    /// <summary>
    /// Who controls the robot.
    /// </summary>
    public enum RobotControlState
    {
        /// <summary>
        /// The director may move the robot.
        /// </summary>
        Remote,

        /// <summary>
        /// The robot is controlled at its teach panel (its RobotMode is LOCKED).
        /// </summary>
        Local
    }
}
