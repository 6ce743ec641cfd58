/*
 * Sends one fixed message unchanged, either to the dashboard or to the protocol channel, and
 * reports success without waiting for any reply.
 */
using NcRoboDirector2.Core;

namespace NcRoboDirector2.URApi
{
    internal class URSimpleCommand : SimpleRobotCommand<URRobotStatusUpdater, IURRobotConnection>
    {
        private string m_Message;
        private bool m_Dashboard;
        /// <summary>
        /// Command type, compress and immediate go only to the base class. The dashboard flag picks
        /// the channel, and the protocol channel is the default.
        /// </summary>
        public URSimpleCommand(string message, bool compress = false, RobotCommandTypeInfo commandId = RobotCommandTypeInfo.None, bool immediate = false, bool dashboard = false)
            : base(commandId, compress, immediate)
        {
            m_Message = message;
            m_Dashboard = dashboard;
        }


        protected override bool ExecuteCommand(URRobotStatusUpdater urStatus, IURRobotConnection urConnection)
        {
            if (m_Dashboard)
                urConnection.SendMessageToDashboard(m_Message);
            else
                urConnection.SendMessageToProtocol(m_Message);
            return true;
        }
    }
}
