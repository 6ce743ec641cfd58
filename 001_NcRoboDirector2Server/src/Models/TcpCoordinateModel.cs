namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// The coordinates of the tool center point.
    /// </summary>
    public class TcpCoordinateModel
    {
        /// <summary>
        /// Gets or sets the X coordinate.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Gets or sets the Y coordinate.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Gets or sets the Z coordinate.
        /// </summary>
        public double Z { get; set; }

        /// <summary>
        /// Gets or sets the rotation around X.
        /// </summary>
        public double XRot { get; set; }

        /// <summary>
        /// Gets or sets the rotation around Y.
        /// </summary>
        public double YRot { get; set; }

        /// <summary>
        /// Gets or sets the rotation around Z.
        /// </summary>
        public double ZRot { get; set; }
    }
}
