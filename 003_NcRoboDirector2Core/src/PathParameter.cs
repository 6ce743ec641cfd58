using System;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// How a robot moves to a position: speed, acceleration, blend radius and path type.
    /// </summary>
    public class PathParameter : ICloneable
    {
        /// <summary>
        /// Joint speed [rad/s] of a path without own settings.
        /// </summary>
        public const double DefaultPathSpeed = 1.0;

        /// <summary>
        /// Joint acceleration [rad/s²] of a path without own settings.
        /// </summary>
        public const double DefaultPathAcceleration = 1.4;

        /// <summary>
        /// Blend radius [cm] of a path without own settings.
        /// </summary>
        public const double DefaultRadius = 0.0;

        public PathParameter()
            : this(DefaultPathSpeed, DefaultPathAcceleration, DefaultRadius, RoutePathType.HardMotion)
        {
        }

        public PathParameter(double speed, double acceleration, double radius, RoutePathType pathType)
        {
            Speed = speed;
            Acceleration = acceleration;
            Radius = radius;
            PathType = pathType;
        }

        public double Speed { get; set; }

        public double Acceleration { get; set; }

        public double Radius { get; set; }

        public RoutePathType PathType { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
