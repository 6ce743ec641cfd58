using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using NcRoboDirector2.Server.Services;

namespace NcRoboDirector2.Server.Hubs
{
    /// <summary>
    /// The hub that holds the connection of each signed-in user.
    /// </summary>
    [Authorize("WithoutChangedPassword")]
    public class UserEventsHub : Hub
    {
        #region private fields

        private readonly IUserEventsService m_userEventsService;

        #endregion private fields

        #region constructor

        /// <summary>
        /// Creates the hub.
        /// </summary>
        /// <param name="userEventsService">The user events service.</param>
        public UserEventsHub(IUserEventsService userEventsService)
        {
            m_userEventsService = userEventsService;
        }

        #endregion constructor

        #region public methods

        /// <summary>
        /// Registers the connection of the signed-in user.
        /// </summary>
        public override async Task OnConnectedAsync()
        {
            m_userEventsService.AddConnection(Context.User.Identity.Name, Context);
            await base.OnConnectedAsync();
        }

        /// <summary>
        /// Removes the connection of the signed-in user.
        /// </summary>
        /// <param name="exception">The exception that ended the connection, if any.</param>
        public override async Task OnDisconnectedAsync(Exception exception)
        {
            m_userEventsService.RemoveConnection(Context.User.Identity.Name);
            await base.OnDisconnectedAsync(exception);
        }

        #endregion public methods
    }
}
