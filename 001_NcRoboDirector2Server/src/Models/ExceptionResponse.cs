using System;

namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// The response body that describes an exception to the client.
    /// </summary>
    public class ExceptionResponse
    {
        /// <summary>
        /// Creates the response from the given exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public ExceptionResponse(Exception exception)
        {
            Message = exception.Message;
            ExceptionType = exception.GetType().Name;
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the type name of the exception.
        /// </summary>
        public string ExceptionType { get; set; }
    }
}
