namespace NcRoboDirector2.Server.Requests
{
    /// <summary>
    /// The settings of the intercom server of a robot.
    /// </summary>
    public class IntercomServerRequest
    {
        /// <summary>
        /// Gets or sets the server name.
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        public int Port { get; set; }
    }
}
