using System.Collections.Generic;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The JSON layout of a configuration file written by <see cref="RoboDirectorCore.SaveConfiguration"/>.
    /// </summary>
    internal class ConfigurationFile
    {
        /// <summary>
        /// The robots with their stored data.
        /// </summary>
        public List<RobotData> Robots { get; set; } = new List<RobotData>();

        /// <summary>
        /// The regions (global).
        /// </summary>
        public List<RegionData> Regions { get; set; } = new List<RegionData>();

        /// <summary>
        /// A robot.
        /// </summary>
        internal class RobotData
        {
            public int ID { get; set; }
            public RobotType Type { get; set; }
            public string HostName { get; set; }
            public string Description { get; set; }
            public RobotMovementSettings MovementSettings { get; set; }
            public IntercomData IntercomSettings { get; set; }
            public List<PositionData> Positions { get; set; } = new List<PositionData>();
            public List<GroupData> Groups { get; set; } = new List<GroupData>();
            public List<RouteData> Routes { get; set; } = new List<RouteData>();
        }

        /// <summary>
        /// A robot's intercom server settings.
        /// </summary>
        internal class IntercomData
        {
            public string Name { get; set; }
            public int Port { get; set; }
        }

        /// <summary>
        /// A stored position.
        /// </summary>
        internal class PositionData
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public int GroupID { get; set; } = Configuration.ID_NOT_SET;
            public int SafetyID { get; set; } = Configuration.ID_NOT_SET;
            public PositionType PositionType { get; set; } = PositionType.Regular;
            public PositionInfoData PositionInfo { get; set; }
        }

        /// <summary>
        /// The coordinates of a stored position.
        /// </summary>
        internal class PositionInfoData
        {
            public double[] CoordinatesToolSpace { get; set; }
            public double[] CoordinatesJointSpace { get; set; }
            public PositionInfo.Comparison PreferredComparison { get; set; }
        }

        /// <summary>
        /// A group.
        /// </summary>
        internal class GroupData
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// A route; its nodes in their order.
        /// </summary>
        internal class RouteData
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public List<RouteNodeData> Nodes { get; set; } = new List<RouteNodeData>();
        }

        /// <summary>
        /// A route node; its key is its index in the route.
        /// </summary>
        internal class RouteNodeData
        {
            public int PositionID { get; set; }
            public PathParameter PathParameter { get; set; }
            public List<int> Regions { get; set; } = new List<int>();
        }

        /// <summary>
        /// A region.
        /// </summary>
        internal class RegionData
        {
            public int ID { get; set; }
            public string Name { get; set; }
        }
    }
}
