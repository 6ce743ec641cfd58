namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A region of the work space that one robot at a time may hold.
    /// </summary>
    public class Region
    {
        /// <summary>
        /// The region's ID (global).
        /// </summary>
        public int ID { get; set; } = Configuration.ID_NOT_SET;

        /// <summary>
        /// The region's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The robot that holds the region, or <see cref="Configuration.ID_NOT_SET"/> when it is free.
        /// </summary>
        public int RobotID { get; set; } = Configuration.ID_NOT_SET;
    }
}
