using System;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using NcRoboDirector2.Launcher;

namespace NcRoboDirector2.Tests
{
    /// <summary>
    /// The real server start with a user database of its own in a temporary directory.
    /// </summary>
    public class ServerFactory : WebApplicationFactory<Program>
    {
        private readonly string m_Directory = Path.Combine(Path.GetTempPath(), "NcRoboDirector2ServerTests_" + Guid.NewGuid().ToString("N"));

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            Directory.CreateDirectory(m_Directory);
            builder.UseSetting("ConnectionStrings:DefaultConnection", "Data Source=" + Path.Combine(m_Directory, "users.db"));
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The base class calls this more than once.
            if (Directory.Exists(m_Directory))
            {
                Directory.Delete(m_Directory, true);
            }
        }
    }
}
