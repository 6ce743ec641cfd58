using Microsoft.AspNetCore.Identity;

namespace NcRoboDirector2.Server.Data
{
    /// <summary>
    /// A user of the server.
    /// </summary>
    public class User : IdentityUser
    {
    }
}
