/*
 * Keeps one SignalR caller context per user name in a concurrent dictionary, so the server can
 * abort a user's connection, optionally sending a logout notification first.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using NcRoboDirector2.Server.Hubs;

namespace NcRoboDirector2.Server.Services
{
  public class UserEventsService : IUserEventsService
  {
    private readonly IHubContext<UserEventsHub> m_userEventsHub;

    private readonly ConcurrentDictionary<string, HubCallerContext> m_userConnections =
      new ConcurrentDictionary<string, HubCallerContext>();

    public UserEventsService(IHubContext<UserEventsHub> userEventsHub)
    {
      m_userEventsHub = userEventsHub;
    }

    public void AddConnection(string userName, HubCallerContext context)
    {
      // TryAdd keeps the first context for a name; a later connection under the same name is not
      // stored.
      m_userConnections.TryAdd(userName, context);
    }

    public void RemoveConnection(string name)
    {
      // An unknown name does nothing.
      if (m_userConnections.TryRemove(name, out var context))
      {
        // When you abort a connection, a 2nd disconnect request will be sent from the client.
        context.Abort();
      }
    }

    public async Task RemoveConnectionWithMessage(string userName, LogoutReason reason)
    {
      if (m_userConnections.TryRemove(userName, out var context))
      {
        // The reason's enum name is sent only to this user's connection, before it is aborted.
        await m_userEventsHub.Clients.Client(context.ConnectionId).SendAsync("LogoutNotification", reason.ToString());
        context.Abort();
      }
    }
  }
}
