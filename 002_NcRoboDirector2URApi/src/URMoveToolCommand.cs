/*
 * Wraps one tool-coordinate movement as a robot command; execution translates it to a script,
 * sends it on the protocol channel and returns true without waiting for the robot.
 */
using NcRoboDirector2.Core;

namespace NcRoboDirector2.URApi
{
    internal class URMoveToolCommand : SimpleRobotCommand<URRobotStatusUpdater, IURRobotConnection>
    {
        private ToolMovementInfo m_ToolMovement;

        public URMoveToolCommand(ToolMovementInfo toolMovement)
            : base(2)
        {
            m_ToolMovement = toolMovement;
        }


        protected override bool ExecuteCommand(URRobotStatusUpdater urStatus, IURRobotConnection urConnection)
        {
            // A null RelativeSpeed in the current status falls back to 100.
            string urScript = URCommandTranslator.MoveInToolCoordinates(m_ToolMovement, urStatus.Status.RelativeSpeed ?? 100);
            urConnection.SendMessageToProtocol(urScript);
            return true;
        }
    }
}
