namespace NcRoboDirector2.Server.Models.Requests
{
    /// <summary>
    /// The request to assign the robot's current location to a position.
    /// </summary>
    public class AssignRobotLocationRequest
    {
        /// <summary>
        /// Gets or sets the position identifier.
        /// </summary>
        public int PositionID { get; set; }

        /// <summary>
        /// Gets or sets the route node key.
        /// </summary>
        public int Key { get; set; }
    }
}
