using System;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Provides an interface for changing and receiving the global lock state.
    /// </summary>
    public interface ILockStateService
    {
        /// <summary>
        /// Fires when the LockStateChanged event is raised.
        /// </summary>
        event EventHandler<bool> LockStateChanged;

        /// <summary>
        /// Gets a value indicating whether the remote control is locked.
        /// </summary>
        bool Locked { get; }
    }
}
