/*
 * Wraps one joint movement as a robot command; execution turns it into a script with
 * URCommandTranslator, sends it on the protocol channel and reports success without waiting for
 * the robot.
 */
using NcRoboDirector2.Core;

namespace NcRoboDirector2.URApi
{
    internal class URMoveJointCommand : SimpleRobotCommand<URRobotStatusUpdater, IURRobotConnection>
    {
        private JointMovementInfo m_JointMovement;

        public URMoveJointCommand(JointMovementInfo jointMovement)
            : base(2)
        {
            m_JointMovement = jointMovement;
        }


        protected override bool ExecuteCommand(URRobotStatusUpdater urStatus, IURRobotConnection urConnection)
        {
            // A null RelativeSpeed in the current status falls back to 100.
            string urScript = URCommandTranslator.MoveInJointCoordinates(m_JointMovement, urStatus.Status.RelativeSpeed ?? 100);
            urConnection.SendMessageToProtocol(urScript);
            return true;
        }
    }
}
