using System;
using System.Collections.Generic;

namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// The status of a robot.
    /// </summary>
    public class RobotStatusModel
    {
        /// <summary>
        /// Gets or sets the robot mode.
        /// </summary>
        public string RobotMode { get; set; }

        /// <summary>
        /// Gets or sets the safety mode.
        /// </summary>
        public string SafetyMode { get; set; }

        /// <summary>
        /// Gets or sets the relative speed.
        /// </summary>
        public int? RelativeSpeed { get; set; }

        /// <summary>
        /// Gets or sets the joints.
        /// </summary>
        public List<JointModel> Joints { get; set; }

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        public CoordinateModel Position { get; set; }

        /// <summary>
        /// Gets or sets the version of the robot controller.
        /// </summary>
        public Version ControllerVersion { get; set; }
    }
}
