namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// The properties of a robot type.
    /// </summary>
    public class RobotProperties
    {
        /// <summary>
        /// Gets or sets the type name.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the manufacturer.
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// Gets or sets the names of the joints.
        /// </summary>
        public string[] JointNames { get; set; }
    }
}
