namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// The path parameters of a movement to a route node.
    /// </summary>
    public class PathModel
    {
        /// <summary>
        /// Gets or sets the kind of movement.
        /// </summary>
        public MovementType MovementType { get; set; }

        /// <summary>
        /// Gets or sets the speed.
        /// </summary>
        public double? Speed { get; set; }

        /// <summary>
        /// Gets or sets the acceleration.
        /// </summary>
        public double? Acceleration { get; set; }

        /// <summary>
        /// Gets or sets the blend radius.
        /// </summary>
        public double? BlendRadius { get; set; }
    }
}
