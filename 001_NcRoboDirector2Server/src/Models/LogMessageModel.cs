using Microsoft.Extensions.Logging;

namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// A log message sent by the user interface.
    /// </summary>
    public class LogMessageModel
    {
        /// <summary>
        /// Gets or sets the log level.
        /// </summary>
        public LogLevel LogLevel { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        public string Message { get; set; }
    }
}
