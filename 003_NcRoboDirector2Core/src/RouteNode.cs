using System.Collections.Generic;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// One node of a route: a stored position with the path to reach it.
    /// </summary>
    public class RouteNode
    {
        /// <summary>
        /// The node's key: its index in the route.
        /// </summary>
        public int Key { get; set; }

        /// <summary>
        /// The stored position the node goes to.
        /// </summary>
        public int PositionID { get; set; }

        /// <summary>
        /// The path parameter used to reach the node.
        /// </summary>
        public PathParameter PathParameter { get; set; }

        /// <summary>
        /// The IDs of the regions the node lies in.
        /// </summary>
        public List<int> Regions { get; set; } = new List<int>();
    }
}
