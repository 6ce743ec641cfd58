namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// The coordinates of a position in tool space and in joint space.
    /// </summary>
    public class CoordinateModel
    {
        /// <summary>
        /// Gets or sets the coordinates of the tool center point.
        /// </summary>
        public TcpCoordinateModel TcpCoordinates { get; set; }

        /// <summary>
        /// Gets or sets the joint coordinates.
        /// </summary>
        public double[] JointSpaceCoordinates { get; set; }
    }
}
