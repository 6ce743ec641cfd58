namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// A group of positions of a robot.
    /// </summary>
    public class GroupModel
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
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }
    }
}
