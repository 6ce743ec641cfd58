namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A command of a robot module that only watches the status, e.g. until a motion has ended.
    /// </summary>
    public abstract class WaitingRobotCommand<TStatus, TConnection> : ARobotCommand
        where TStatus : RobotStatusUpdater
        where TConnection : class, IRobotConnection
    {
        protected WaitingRobotCommand(RobotCommandTypeInfo commandId, bool requiresLock)
            : base((int)commandId, false, false)
        {
            RequiresLock = requiresLock;
        }

        public bool RequiresLock { get; }

        public override bool Execute(RobotStatusUpdater statusUpdater, IRobotConnection connection)
        {
            return ExecuteCommand((TStatus)statusUpdater);
        }

        protected abstract bool ExecuteCommand(TStatus status);
    }
}
