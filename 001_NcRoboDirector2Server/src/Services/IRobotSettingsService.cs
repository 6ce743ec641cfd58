/*
 * Declares per-robot setup operations keyed by robot id: reading and changing intercom server
 * settings and its connected clients, starting and stopping that server, and reading and writing
 * movement settings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NcRoboDirector2.Server.Requests;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Provides facilities to manage the setup of the robot.
    /// </summary>
    public interface IRobotSettingsService
    {
        int GetIntercomClientCount(int robotID);

        IEnumerable<string> GetIntercomClients(int robotID);

        IntercomServerRequest GetIntercomServerSettings(int robotID);

        Task SetIntercomServerSettings(int robotID, IntercomServerRequest parameter);

        Task StartIntercomServer(int robotID);

        Task StopIntercomServer(int robotID);

        MovementSettings GetMovementSettings(int robotID);

        /// <summary>
        /// Returns void, unlike the Task-returning intercom setter, so it completes synchronously
        /// for callers.
        /// </summary>
        void SetMovementSettings(int robotID, MovementSettings parameter);

        bool GetIntercomConnectionStatus(int id);
    }
}
