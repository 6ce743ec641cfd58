namespace NcRoboDirector2.Server.Models.Requests
{
    /// <summary>
    /// The request to jog a single joint of the robot.
    /// </summary>
    public class JogJointParameter
    {
        /// <summary>
        /// Gets or sets the joint index.
        /// </summary>
        public int JointIndex { get; set; }

        /// <summary>
        /// Gets or sets the direction, a <see cref="Server.Direction"/> value.
        /// </summary>
        public int Direction { get; set; }
    }
}
