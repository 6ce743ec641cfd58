/*
 * Receives log messages posted by the UI and writes them to one shared logger category, so that
 * client-side events end up in the server's log output. Each message has its line breaks escaped
 * before it is logged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NcRoboDirector2.Server.Models;
using NcRoboDirector2.Server.Services;

namespace NcRoboDirector2.Server.Controllers
{
    /// <summary>
    /// Rest API-Controller for Request specific Logging.
    /// </summary>
    [Route("api/logging")]
    [ApiController]
    [Authorize]
    public class LoggingController : ControllerBase
    {
        #region private fields

        private ILogger m_frontendLogger;

        #endregion private fields

        #region constructor

        /// <summary>
        /// Constructor for LoggingController
        /// </summary>
        /// <param name="loggerFactory">The <see cref="ILoggerFactory"/>.</param>
        public LoggingController(ILoggerFactory loggerFactory)
        {
            m_frontendLogger = loggerFactory.CreateLogger("NcRoboDirector2.UI");
        }

        #endregion constructor

        #region public methods

        /// <summary>
        /// Log a UI Message.
        /// </summary>
        /// <param name="logMessage">The <see cref="LogMessageModel"/>.</param>
        /// <returns>Http statuscode.</returns>
        [AllowAnonymous]
        [HttpPost()]
        public IActionResult LogMessage([FromBody] LogMessageModel logMessage)
        {
            // The text goes in as an argument to the fixed "{Message}" template, not as the
            // template itself, so braces in client text are not read as placeholders.
            m_frontendLogger.Log(logMessage.LogLevel, "{Message}", EscapeLineBreaks(logMessage.Message));
            return Ok();
        }


        #endregion public methods

        #region private methods

        private static string EscapeLineBreaks(string message)
        {
            // A null message stays null. Otherwise "a\r\nb" becomes the single line a\r\nb, with
            // literal backslash sequences in place of the breaks.
            return message?.Replace("\r", "\\r").Replace("\n", "\\n");
        }

        #endregion private methods
    }
}
