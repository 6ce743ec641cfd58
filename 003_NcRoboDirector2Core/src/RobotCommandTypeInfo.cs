namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The commands a robot module builds with IRobotApi.GetCommand.
    /// </summary>
    public enum RobotCommandTypeInfo
    {
        None,
        MovePTP,
        MovePath,
        JoggingToolCoordinates,
        JoggingJointSpace,
        PowerOn,
        JoggingSetSpeed,
        MoveReset,
        CheckPositionReachable,
        MasterLockTeachPanel,
        SetGeneralPurposeDigitalOutputBit,
        SetConfigurableDigitalOutputBit
    }
}
