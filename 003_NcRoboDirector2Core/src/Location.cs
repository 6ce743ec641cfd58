namespace NcRoboDirector2.Core
{
    /// <summary>
    /// Where a robot is: at which stored position and at which route node.
    /// </summary>
    public class Location
    {
        /// <summary>
        /// The stored position the robot is at, or <see cref="Configuration.ID_NOT_SET"/>.
        /// </summary>
        public int PositionID { get; set; } = Configuration.ID_NOT_SET;

        /// <summary>
        /// The route of the node the robot is at, or <see cref="Configuration.ID_NOT_SET"/>.
        /// </summary>
        public int RouteID { get; set; } = Configuration.ID_NOT_SET;

        /// <summary>
        /// The key of the route node the robot is at, or <see cref="Configuration.ID_NOT_SET"/>.
        /// </summary>
        public int RouteNodeKey { get; set; } = Configuration.ID_NOT_SET;

        /// <summary>
        /// True while the robot is at a stored position.
        /// </summary>
        public bool Safe { get; set; }
    }
}
