namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// The parameter to connect to a robot.
    /// </summary>
    public class RobotConnectionParameter
    {
        /// <summary>
        /// Gets or sets the host name.
        /// </summary>
        public string HostName { get; set; }
    }
}
