namespace NcRoboDirector2.URApi
{
    /// <summary>
    /// The safety modes of a UR controller, with their numbers in the masterboard data.
    /// </summary>
    public enum URSafetyMode
    {
        SAFETY_MODE_NORMAL = 1,
        SAFETY_MODE_REDUCED = 2,
        SAFETY_MODE_PROTECTIVE_STOP = 3,
        SAFETY_MODE_RECOVERY = 4,
        SAFETY_MODE_SAFEGUARD_STOP = 5,
        SAFETY_MODE_SYSTEM_EMERGENCY_STOP = 6,
        SAFETY_MODE_ROBOT_EMERGENCY_STOP = 7,
        SAFETY_MODE_VIOLATION = 8,
        SAFETY_MODE_FAULT = 9,
        SAFETY_MODE_VALIDATE_JOINT_ID = 10,
        SAFETY_MODE_UNDEFINDE_SAFETY_MODE = 11
    }
}
