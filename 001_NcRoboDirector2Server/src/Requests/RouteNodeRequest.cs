using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Requests
{
    /// <summary>
    /// The request to add a position to a route.
    /// </summary>
    public class RouteNodeRequest
    {
        /// <summary>
        /// Gets or sets the position identifier.
        /// </summary>
        public int? PositionID { get; set; }

        /// <summary>
        /// Gets or sets the key at which the node is inserted.
        /// </summary>
        public int? Key { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether intermediate positions from/to
        /// safety positions are generated.
        /// </summary>
        public bool? GenerateIntermediates { get; set; }

        /// <summary>
        /// Gets or sets the path to the node.
        /// </summary>
        public PathModel Path { get; set; }
    }
}
