using NcRoboDirector2.Core;

namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// A robot.
    /// </summary>
    public class RobotModel
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the connection parameter, the host name.
        /// </summary>
        public string ConnectionParameter { get; set; }

        /// <summary>
        /// Gets or sets the connection status.
        /// </summary>
        public string ConnectionStatus { get; set; }

        /// <summary>
        /// Gets or sets the control state.
        /// </summary>
        public string ControlState { get; set; }

        /// <summary>
        /// Gets or sets the status of the robot's last command.
        /// </summary>
        public UserTaskStatus ExecutionStatus { get; set; }

        /// <summary>
        /// Gets or sets the status; null while the robot is not connected.
        /// </summary>
        public RobotStatusModel Status { get; set; }

        /// <summary>
        /// Gets or sets the location; null while the robot is not connected.
        /// </summary>
        public LocationModel Location { get; set; }

        /// <summary>
        /// Gets or sets the properties.
        /// </summary>
        public RobotProperties Properties { get; set; }
    }
}
