namespace NcRoboDirector2.Core.RoutePlanning.Definition
{
    /// <summary>
    /// A group of positions of a robot.
    /// </summary>
    public class Group
    {
        /// <summary>
        /// The group's ID (per robot), or <see cref="Configuration.ID_NOT_SET"/> for a new one.
        /// </summary>
        public int ID { get; set; } = Configuration.ID_NOT_SET;

        /// <summary>
        /// The group's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The group's description.
        /// </summary>
        public string Description { get; set; }
    }
}
