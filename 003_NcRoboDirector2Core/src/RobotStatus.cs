using System;
using System.Collections.Generic;
using System.Linq;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The status a robot reports; a value the robot has not reported yet is null.
    /// </summary>
    public class RobotStatus : ICloneable
    {
        public RobotMode? RobotMode { get; set; }

        public SafetyMode? SafetyMode { get; set; }

        /// <summary>
        /// The speed override in percent.
        /// </summary>
        public int? RelativeSpeed { get; set; }

        public List<JointData> JointsData { get; set; }

        public PositionInfo PositionInfo { get; set; }

        public Version ControllerVersion { get; set; }

        /// <summary>
        /// A deep copy, so that later updates do not change it.
        /// </summary>
        public object Clone()
        {
            RobotStatus copy = (RobotStatus)MemberwiseClone();
            copy.JointsData = JointsData?.Select(j => (JointData)j.Clone()).ToList();
            copy.PositionInfo = (PositionInfo)PositionInfo?.Clone();
            return copy;
        }
    }
}
