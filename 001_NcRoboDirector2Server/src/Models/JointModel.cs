namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// The state and limits of a joint.
    /// </summary>
    public class JointModel
    {
        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        public double? Position { get; set; }

        /// <summary>
        /// Gets or sets the speed.
        /// </summary>
        public double? Speed { get; set; }

        /// <summary>
        /// Gets or sets the lower limit.
        /// </summary>
        public double? LowerLimit { get; set; }

        /// <summary>
        /// Gets or sets the upper limit.
        /// </summary>
        public double? UpperLimit { get; set; }

        /// <summary>
        /// Gets or sets the maximum speed.
        /// </summary>
        public double? MaxSpeed { get; set; }

        /// <summary>
        /// Gets or sets the maximum acceleration.
        /// </summary>
        public double? MaxAcceleration { get; set; }
    }
}
