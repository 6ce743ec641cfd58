namespace NcRoboDirector2.URApi
{
    /// <summary>
    /// The sub-package types of a UR robot state message.
    /// </summary>
    public enum URRobotStateMessagePackageType
    {
        RobotModeData = 0,
        JointData = 1,
        MasterboardData = 3,
        CartesianInfo = 4,
        ConfigurationData = 6,
        ForceModeData = 7,
        AdditionalInfo = 8,
        CalibrationData = 9
    }
}
