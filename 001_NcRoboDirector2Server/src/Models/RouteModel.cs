using System.Collections.Generic;

namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// A route of a robot.
    /// </summary>
    public class RouteModel
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public int? ID { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the nodes of the route.
        /// </summary>
        public List<RouteNodeModel> Nodes { get; set; } = new List<RouteNodeModel>();
    }
}
