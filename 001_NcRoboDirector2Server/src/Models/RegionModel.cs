namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// A region that only one robot may occupy at a time.
    /// </summary>
    public class RegionModel
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public int? ID { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the robot that holds the region.
        /// </summary>
        public int? RobotID { get; set; }
    }
}
