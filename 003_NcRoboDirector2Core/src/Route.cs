using System.Collections;
using System.Collections.Generic;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A route of a robot: an ordered list of route nodes.
    /// </summary>
    public class Route : IEnumerable<RouteNode>
    {
        /// <summary>
        /// Creates a route without nodes.
        /// </summary>
        /// <param name="id">The route ID, or <see cref="Configuration.ID_NOT_SET"/> for the next free one.</param>
        /// <param name="name">The route name.</param>
        /// <param name="description">The route description.</param>
        public Route(int id, string name, string description)
        {
            ID = id;
            Name = name;
            Description = description;
        }

        /// <summary>
        /// The route's ID (per robot).
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// The route's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The route's description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The nodes in their order; a node's key is its index.
        /// </summary>
        internal List<RouteNode> Nodes { get; } = new List<RouteNode>();

        /// <inheritdoc/>
        public IEnumerator<RouteNode> GetEnumerator()
        {
            return Nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
