/*
 * Adapts the untyped ARobotCommand.Execute to a typed ExecuteCommand, so a module's command casts
 * the shared status updater and connection to its own types in one place.
 */
namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A command of a robot module that works with the module's status updater and connection.
    /// </summary>
    public abstract class SimpleRobotCommand<TStatus, TConnection> : ARobotCommand
        where TStatus : RobotStatusUpdater
        where TConnection : class, IRobotConnection
    {
        protected SimpleRobotCommand(int commandId, bool compress = false, bool immediate = false)
            : base(commandId, compress, immediate)
        {
        }

        /// <summary>
        /// Uses the enum's number as the ID: PowerOn becomes 5.
        /// </summary>
        protected SimpleRobotCommand(RobotCommandTypeInfo commandId, bool compress = false, bool immediate = false)
            : base((int)commandId, compress, immediate)
        {
        }

        public override bool Execute(RobotStatusUpdater statusUpdater, IRobotConnection connection)
        {
            // An argument of another type throws InvalidCastException; null passes through.
            return ExecuteCommand((TStatus)statusUpdater, (TConnection)connection);
        }

        protected abstract bool ExecuteCommand(TStatus status, TConnection connection);
    }
}
