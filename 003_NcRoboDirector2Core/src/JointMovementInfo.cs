namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A jog movement of one joint.
    /// </summary>
    public class JointMovementInfo
    {
        /// <summary>
        /// The direction of the movement.
        /// </summary>
        public enum JointDirection
        {
            Positive,
            Negative
        }

        public JointMovementInfo(int jointIndex, JointDirection direction)
        {
            JointIndex = jointIndex;
            Direction = direction;
        }

        public int JointIndex { get; }

        public JointDirection Direction { get; }
    }
}
