namespace NcRoboDirector2.Server.Models.Requests
{
    /// <summary>
    /// The request to jog the robot along a TCP axis.
    /// </summary>
    public class JogTcpParameter
    {
        /// <summary>
        /// Gets or sets the axis, a <see cref="TcpAxis"/> value.
        /// </summary>
        public int Axis { get; set; }

        /// <summary>
        /// Gets or sets the direction, a <see cref="Server.Direction"/> value.
        /// </summary>
        public int Direction { get; set; }
    }
}
