using System;

using NcRoboDirector2.Core;

namespace NcRoboDirector2.URApi
{
    /// <summary>
    /// The connection to a UR robot: the primary interface, which streams the robot's state and
    /// runs URScript programs, and the dashboard, which answers text commands.
    /// </summary>
    internal interface IURRobotConnection : IRobotConnection
    {
        event EventHandler<URConnectionStatus> URConnectionStatusChanged;

        event EventHandler<string> NewDashboardMessageReceived;

        /// <summary>
        /// Raised with each whole message of the primary interface.
        /// </summary>
        event EventHandler<byte[]> NewProtocolMessageReceived;

        event EventHandler<Tuple<string, object>> NewRTDEDataReceived;

        URConnectionStatus URConnectionStatus { get; }

        string LastDashboardMessage { get; }

        void SendMessageToDashboard(string message);

        void SendMessageToProtocol(string message);
    }
}
