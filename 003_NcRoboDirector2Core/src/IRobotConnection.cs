using System;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The connection to one robot.
    /// </summary>
    public interface IRobotConnection : IDisposable
    {
        event EventHandler<ConnectionStatus> ConnectionStatusChanged;

        ConnectionStatus ConnectionStatus { get; }

        ConnectionParameter Parameter { get; }

        /// <summary>
        /// Starts connecting; the status tells when the robot is connected.
        /// </summary>
        void Connect();

        void Disconnect();
    }
}
