namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// The current location of a robot.
    /// </summary>
    public class LocationModel
    {
        /// <summary>
        /// Gets or sets the saved position the robot is at.
        /// </summary>
        public PositionModel Position { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the route the robot is on.
        /// </summary>
        public int? RouteID { get; set; }

        /// <summary>
        /// Gets or sets the key of the route node the robot is at.
        /// </summary>
        public int? RouteNodeKey { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the robot is at a safe location.
        /// </summary>
        public bool HasSafePath { get; set; }
    }
}
