/*
 * Exposes the core's robot events to server code without keeping any handlers itself. The add and
 * remove accessors of each event attach or detach the subscriber directly on the matching event of
 * the injected IRoboDirectorCore. No wrapper delegate is made, so removing the same handler
 * detaches it from the core, and handlers get the sender and arguments exactly as the core raises
 * them. Several events have different names here than the core events they forward to. Nothing is
 * buffered, so a subscriber only sees what the core raises after it attaches.
 */
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Models;
using System;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Provides Event delegate objects for robot connection related stuff.
    /// </summary>
    public class RobotEventsService : IRobotEventsService
    {
        /// <summary>
        /// The subscriptions are stored in this core object's events, so it is the core that holds
        /// the handler references, not this service.
        /// </summary>
        private IRoboDirectorCore m_roboDirectorCore;

        /// <inheritdoc/>
        public RobotEventsService(IRoboDirectorCore roboDirectorCore)
        {
            m_roboDirectorCore = roboDirectorCore;
        }

        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<bool>> IntercomConnectionStatusChanged
        {
            add
            {
                m_roboDirectorCore.IntercomConnectionStatusChanged += value;
            }

            remove
            {
                m_roboDirectorCore.IntercomConnectionStatusChanged -= value;
            }
        }
        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<Location>> RobotLocationChanged
        {
            add
            {
                m_roboDirectorCore.RobotLocationChanged += value;
            }

            remove
            {
                m_roboDirectorCore.RobotLocationChanged -= value;
            }
        }
        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<UserTaskStatus>> ExecutionStatusChanged
        {
            add
            {
                // ExecutionStatusChanged forwards to the core's UserTaskStatusChanged.
                m_roboDirectorCore.UserTaskStatusChanged += value;
            }

            remove
            {
                m_roboDirectorCore.UserTaskStatusChanged -= value;
            }
        }
        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<ConnectionStatus>> ConnectionStatusChanged
        {
            add
            {
                // ConnectionStatusChanged forwards to RobotConnectionStatusChanged. The intercom
                // connection status above is a separate core event.
                m_roboDirectorCore.RobotConnectionStatusChanged += value;
            }

            remove
            {
                m_roboDirectorCore.RobotConnectionStatusChanged -= value;
            }
        }
        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<int, bool>> PositionCheckResult
        {
            add
            {
                // PositionCheckResult forwards to ReachabilityRequestResult, and the int and bool
                // pair arrives as the core sends it.
                m_roboDirectorCore.ReachabilityRequestResult += value;
            }

            remove
            {
                m_roboDirectorCore.ReachabilityRequestResult -= value;
            }
        }
        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<RobotStatus>> RobotStatusChanged
        {
            add
            {
                m_roboDirectorCore.RobotStatusChanged += value;
            }

            remove
            {
                m_roboDirectorCore.RobotStatusChanged -= value;
            }
        }
        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<RobotControlState>> RobotControlStateChanged
        {
            add
            {
                m_roboDirectorCore.RobotControlStateChanged += value;
            }

            remove
            {
                m_roboDirectorCore.RobotControlStateChanged -= value;
            }
        }
        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<int>> IntercomClientCountChanged
        {
            add
            {
                // IntercomClientCountChanged forwards to the core's ClientCountChanged.
                m_roboDirectorCore.ClientCountChanged += value;
            }

            remove
            {
                m_roboDirectorCore.ClientCountChanged -= value;
            }
        }
        /// <inheritdoc/>
        public event EventHandler<bool> LockChangeRequested
        {
            add
            {
                // LockChangeRequested forwards to UILockChanged. That event carries a plain bool
                // and not RobotEventArgs, so its handlers get no robot-specific arguments.
                m_roboDirectorCore.UILockChanged += value;
            }

            remove
            {
                m_roboDirectorCore.UILockChanged -= value;
            }
        }
        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<int, bool>> RobotRegionLockStateChanged
        {
            add
            {
                // RobotRegionLockStateChanged keeps the same name as the core event it forwards
                // to.
                m_roboDirectorCore.RobotRegionLockStateChanged += value;
            }

            remove
            {
                m_roboDirectorCore.RobotRegionLockStateChanged -= value;
            }
        }
    }
}
