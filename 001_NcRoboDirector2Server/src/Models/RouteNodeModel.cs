using System.Collections.Generic;

namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// A node of a route.
    /// </summary>
    public class RouteNodeModel
    {
        /// <summary>
        /// Gets or sets the key, the index of the node in the route.
        /// </summary>
        public int Key { get; set; }

        /// <summary>
        /// Gets or sets the path to the node.
        /// </summary>
        public PathModel Path { get; set; }

        /// <summary>
        /// Gets or sets the position of the node.
        /// </summary>
        public PositionModel Position { get; set; }

        /// <summary>
        /// Gets or sets the regions of the node.
        /// </summary>
        public List<RegionModel> Regions { get; set; }
    }
}
