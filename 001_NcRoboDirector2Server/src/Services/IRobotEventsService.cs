using System;
using NcRoboDirector2.Core;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Provides an interface for all actions a client can perform onto a robot.
    /// </summary>
    public interface IRobotEventsService
    {
        /// <summary>
        /// Fires when the RobotStatusChanged event is raised.
        /// </summary>
        event EventHandler<RobotEventArgs<RobotStatus>> RobotStatusChanged;

        /// <summary>
        /// Fires when the RobotLocationChanged event is raised.
        /// </summary>
        event EventHandler<RobotEventArgs<Location>> RobotLocationChanged;

        /// <summary>
        /// Fires when the ExecutionStatusChanged event is raised.
        /// </summary>
        event EventHandler<RobotEventArgs<UserTaskStatus>> ExecutionStatusChanged;

        /// <summary>
        /// Fires when the ConnectionStatusChanged event is raised.
        /// </summary>
        event EventHandler<RobotEventArgs<ConnectionStatus>> ConnectionStatusChanged;

        /// <summary>
        /// Fires when the IntercomConnectionStatusChanged event is raised.
        /// </summary>
        event EventHandler<RobotEventArgs<bool>> IntercomConnectionStatusChanged;
        
        /// <summary>
        /// Fires when the PositionCheckResult event is raised.
        /// </summary>
        event EventHandler<RobotEventArgs<int, bool>> PositionCheckResult;

        /// <summary>
        /// Fires when the IntercomClientCountChanged event is raised.
        /// </summary>
        event EventHandler<RobotEventArgs<int>> IntercomClientCountChanged;

        /// <summary>
        /// Fires when the RobotControlStateChanged event is raised.
        /// </summary>
        event EventHandler<RobotEventArgs<RobotControlState>> RobotControlStateChanged;

        /// <summary>
        /// Fires when the LockChangeRequested event is raised.
        /// </summary>
        event EventHandler<bool> LockChangeRequested;

        /// <summary>
        /// Fires when the RobotRegionLockStateChanged event is raised.
        /// </summary>
        event EventHandler<RobotEventArgs<int, bool>> RobotRegionLockStateChanged;
    }
}
