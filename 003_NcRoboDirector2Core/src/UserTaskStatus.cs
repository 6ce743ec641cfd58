namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The state of the robot's last command.
    /// </summary>
    public enum UserTaskStatus
    {
        /// <summary>
        /// No command has run yet.
        /// </summary>
        Idle,

        /// <summary>
        /// The command is running.
        /// </summary>
        Running,

        /// <summary>
        /// The command has finished successfully.
        /// </summary>
        Finished,

        /// <summary>
        /// The command has failed.
        /// </summary>
        Failed,

        /// <summary>
        /// The command was cancelled.
        /// </summary>
        Cancelled
    }
}
