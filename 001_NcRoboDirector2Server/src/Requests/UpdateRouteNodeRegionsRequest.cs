using System.Collections.Generic;

namespace NcRoboDirector2.Server.Requests
{
    /// <summary>
    /// The request to set the region of route nodes.
    /// </summary>
    public class UpdateRouteNodeRegionsRequest
    {
        /// <summary>
        /// Gets or sets the region identifier; null removes the regions.
        /// </summary>
        public int? RegionId { get; set; }

        /// <summary>
        /// Gets or sets the keys of the route nodes.
        /// </summary>
        public List<int> RouteNodeKeys { get; set; }
    }
}
