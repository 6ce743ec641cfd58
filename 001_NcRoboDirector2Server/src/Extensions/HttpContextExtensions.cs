using System;
using Microsoft.AspNetCore.Http;

namespace NcRoboDirector2.Server.Extensions
{
    /// <summary>
    /// Extension methods for <see cref="HttpContext"/>.
    /// </summary>
    public static class HttpContextExtensions
    {
        /// <summary>
        /// Adds the response header that tells the client when its session expires, in UTC.
        /// </summary>
        /// <param name="context">The HTTP context.</param>
        /// <param name="expires">The time the session expires.</param>
        public static void AddSessionExpiresUtcHeaders(this HttpContext context, DateTimeOffset expires)
        {
            context.Response.Headers["Session-Expires-Utc"] = expires.UtcDateTime.ToString("o");
        }
    }
}
