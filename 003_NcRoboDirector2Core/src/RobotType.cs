namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The robot types the core knows. A type's number is the <see cref="IRobotTypeDescription.TypeID"/>
    /// of the robot module that serves it.
    /// </summary>
    public enum RobotType
    {
        /// <summary>
        /// Universal Robots arms (served by the UR module, TypeID 1).
        /// </summary>
        PreciseProducs = 1
    }
}
