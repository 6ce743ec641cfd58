namespace NcRoboDirector2.Core
{
    /// <summary>
    /// Describes the robot type a module serves.
    /// </summary>
    public interface IRobotTypeDescription
    {
        /// <summary>
        /// ID of the robot type; the number of its RobotType.
        /// </summary>
        int TypeID { get; }

        string TypeName { get; }

        string Producer { get; }

        /// <summary>
        /// Names of the joints in the order of the joint indices.
        /// </summary>
        string[] JointNames { get; }
    }
}
