namespace NcRoboDirector2.Server.Requests
{
    /// <summary>
    /// The movement settings of a robot.
    /// </summary>
    public class MovementSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether the tool offset is used.
        /// </summary>
        public bool UseOffset { get; set; }

        /// <summary>
        /// Gets or sets the tool offset.
        /// </summary>
        public double[] ToolOffset { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether tool space coordinates are used.
        /// </summary>
        public bool UseToolSpaceCoordinates { get; set; }

        /// <summary>
        /// Gets or sets the default linear speed.
        /// </summary>
        public double DefaultSpeedLinear { get; set; }

        /// <summary>
        /// Gets or sets the default joint speed.
        /// </summary>
        public double DefaultSpeedRad { get; set; }

        /// <summary>
        /// Gets or sets the default linear acceleration.
        /// </summary>
        public double DefaultAccelerationLinear { get; set; }

        /// <summary>
        /// Gets or sets the default joint acceleration.
        /// </summary>
        public double DefaultAccelerationRad { get; set; }
    }
}
