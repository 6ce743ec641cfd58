using System;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// Turns what a robot's connection receives into its status. The module decodes into
    /// TempStatus and publishes a copy of it with TriggerStatusUpdate.
    /// </summary>
    public abstract class RobotStatusUpdater
    {
        private readonly object m_StatusLock = new object();
        private RobotStatus m_Status = new RobotStatus();

        /// <summary>
        /// Raised with the new copy at every published update.
        /// </summary>
        public event EventHandler<RobotStatus> StatusChanged;

        public event EventHandler<IRobotData> RobotDataChanged;

        public event EventHandler<ConnectionStatus> ConnectionStatusChanged;

        /// <summary>
        /// The status being decoded.
        /// </summary>
        public RobotStatus TempStatus { get; } = new RobotStatus();

        /// <summary>
        /// The last published status.
        /// </summary>
        public RobotStatus Status
        {
            get
            {
                lock (m_StatusLock)
                {
                    return m_Status;
                }
            }
        }

        public void TriggerStatusUpdate()
        {
            RobotStatus status = (RobotStatus)TempStatus.Clone();
            lock (m_StatusLock)
            {
                m_Status = status;
            }
            StatusChanged?.Invoke(this, status);
        }

        public void TriggerRobotDataUpdate(IRobotData data)
        {
            RobotDataChanged?.Invoke(this, data);
        }

        public abstract void SubscribeConnection(IRobotConnection connection);

        public abstract void UnsubscribeConnection(IRobotConnection connection);

        protected virtual void OnConnectionStatusChanged(object sender, ConnectionStatus e)
        {
            ConnectionStatusChanged?.Invoke(this, e);
        }
    }

    /// <summary>
    /// The status updater of a module whose connections implement TConnection.
    /// </summary>
    public abstract class RobotStatusUpdater<TConnection> : RobotStatusUpdater
        where TConnection : IRobotConnection
    {
        public virtual void SubscribeConnectionEventHandlers(TConnection connection)
        {
            connection.ConnectionStatusChanged += OnConnectionStatusChanged;
        }

        public virtual void UnsubscribeConnectionEventHandlers(TConnection connection)
        {
            connection.ConnectionStatusChanged -= OnConnectionStatusChanged;
        }

        public override void SubscribeConnection(IRobotConnection connection)
        {
            SubscribeConnectionEventHandlers((TConnection)connection);
        }

        public override void UnsubscribeConnection(IRobotConnection connection)
        {
            UnsubscribeConnectionEventHandlers((TConnection)connection);
        }
    }
}
