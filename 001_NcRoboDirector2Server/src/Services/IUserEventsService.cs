using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NcRoboDirector2.Launcher;
using NcRoboDirector2.Server.Hubs;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Provides an interface to manage user connections and disconnections.
    /// </summary>
    public interface IUserEventsService
    {
        /// <summary>
        /// Associates the specified user with the specified client context.
        /// </summary>
        /// <param name="userName">The identification of the user.</param>
        /// <param name="context">The client context.</param>
        void AddConnection(string userName, HubCallerContext context);

        /// <summary>
        /// Tells the hub to remove the hub connection of the specified 
        /// user that is associated with the client context.
        /// </summary>
        /// <param name="userName">The identification of the user.</param>
        void RemoveConnection(string userName);

        /// <summary>
        /// Removes the connection of the specified user and sends the provided
        /// logout reason to the client.
        /// </summary>
        /// <param name="userName">The identification of the user.</param>
        /// <param name="reason">The logout reason.</param>
        Task RemoveConnectionWithMessage(string userName, LogoutReason reason);
    }
}
