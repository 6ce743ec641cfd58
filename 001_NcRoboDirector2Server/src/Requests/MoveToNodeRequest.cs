namespace NcRoboDirector2.Server.Requests
{
    /// <summary>
    /// The request to move a robot to a route node.
    /// </summary>
    public class MoveToNodeRequest
    {
        /// <summary>
        /// Gets or sets a value indicating whether the robot moves directly to the node.
        /// </summary>
        public bool? Directly { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a direct movement uses safety positions.
        /// </summary>
        public bool? UseSafetyPositions { get; set; }
    }
}
