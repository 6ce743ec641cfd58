using System;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// State and limits of one joint; a value the robot has not reported yet is null.
    /// </summary>
    public class JointData : ICloneable
    {
        public JointData(double? position, double? speed, double? minLimit, double? maxLimit, double? maxSpeed, double? maxAcceleration)
        {
            Position = position;
            Speed = speed;
            MinLimit = minLimit;
            MaxLimit = maxLimit;
            MaxSpeed = maxSpeed;
            MaxAcceleration = maxAcceleration;
        }

        public double? Position { get; set; }

        public double? Speed { get; set; }

        public double? MinLimit { get; set; }

        public double? MaxLimit { get; set; }

        public double? MaxSpeed { get; set; }

        public double? MaxAcceleration { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
