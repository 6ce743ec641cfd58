using System.Collections.Generic;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// Runs its commands in order and fails at the first one that fails. Its Result is the
    /// Result of the last command that ran.
    /// </summary>
    public class AggregateCommand : ARobotCommand
    {
        private readonly List<ARobotCommand> m_Commands = new List<ARobotCommand>();

        public AggregateCommand(int commandId)
            : base(commandId, false, false)
        {
        }

        public void Push(ARobotCommand command)
        {
            m_Commands.Add(command);
        }

        public override void Cancel()
        {
            base.Cancel();
            foreach (ARobotCommand command in m_Commands)
            {
                command.Cancel();
            }
        }

        public override bool Execute(RobotStatusUpdater statusUpdater, IRobotConnection connection)
        {
            foreach (ARobotCommand command in m_Commands)
            {
                if (CancellationRequested)
                {
                    return false;
                }
                command.RobotID = RobotID;
                bool succeeded = command.Execute(statusUpdater, connection);
                Result = command.Result;
                if (!succeeded)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
