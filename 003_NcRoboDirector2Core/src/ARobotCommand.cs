namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A command that runs on a robot's command queue.
    /// </summary>
    public abstract class ARobotCommand
    {
        private volatile bool m_CancellationRequested;

        protected ARobotCommand(int commandId, bool compress, bool immediate)
        {
            CommandId = commandId;
            Compress = compress;
            Immediate = immediate;
        }

        public int RobotID { get; set; }

        /// <summary>
        /// What the command found out, if it reports more than success.
        /// </summary>
        public object Result { get; protected set; }

        public int CommandId { get; }

        /// <summary>
        /// A queued command of the same ID is replaced by this one.
        /// </summary>
        public bool Compress { get; }

        /// <summary>
        /// Cancels what runs and is queued, and runs at once.
        /// </summary>
        public bool Immediate { get; }

        public bool CancellationRequested
        {
            get { return m_CancellationRequested; }
        }

        public virtual void Cancel()
        {
            m_CancellationRequested = true;
        }

        /// <summary>
        /// Runs the command on the robot.
        /// </summary>
        /// <returns>True when the command succeeded.</returns>
        public abstract bool Execute(RobotStatusUpdater statusUpdater, IRobotConnection connection);
    }
}
