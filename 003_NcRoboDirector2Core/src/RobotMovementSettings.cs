using System;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The movement settings of one robot.
    /// </summary>
    public class RobotMovementSettings : ICloneable
    {
        /// <summary>
        /// Offset of the tool in the tool frame: x, y, z [m] and a rotation vector [rad].
        /// </summary>
        public double[] ToolOffset { get; set; } = new double[6];

        public bool UseOffset { get; set; }

        public bool UseToolSpaceCoordinates { get; set; }

        public double SpeedLinear { get; set; } = 0.25;

        public double SpeedRad { get; set; } = 1.0;

        public double AccelerationLinear { get; set; } = 1.2;

        public double AccelerationRad { get; set; } = 1.4;

        /// <summary>
        /// Largest joint difference [rad] at which two positions count as equal.
        /// </summary>
        public double ToleranceJointRad { get; set; } = 0.01;

        /// <summary>
        /// Largest tool distance [m] at which two positions count as equal.
        /// </summary>
        public double ToleranceTool { get; set; } = 0.002;

        public object Clone()
        {
            RobotMovementSettings copy = (RobotMovementSettings)MemberwiseClone();
            copy.ToolOffset = (double[])ToolOffset?.Clone();
            return copy;
        }
    }
}
