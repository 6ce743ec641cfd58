using System;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Follows the lock requests of the robot events and keeps the global lock state.
    /// </summary>
    public class LockStateService : ILockStateService
    {
        private bool m_locked;

        /// <summary>
        /// Creates the service and subscribes to the lock requests.
        /// </summary>
        /// <param name="robotEventsService">The robot events service.</param>
        public LockStateService(IRobotEventsService robotEventsService)
        {
            robotEventsService.LockChangeRequested += OnLockChangeRequested;
        }

        /// <inheritdoc/>
        public event EventHandler<bool> LockStateChanged;

        /// <inheritdoc/>
        public bool Locked => m_locked;

        private void OnLockChangeRequested(object sender, bool locked)
        {
            if (m_locked != locked)
            {
                m_locked = locked;
                LockStateChanged?.Invoke(this, locked);
            }
        }
    }
}
