/*
 * Lists the safety modes a robot can report; RobotStatus.SafetyMode holds one, or null before any
 * report.
 */
namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The robot's safety mode.
    /// </summary>
    public enum SafetyMode
    {
        NORMAL,
        REDUCED,
        PROTECTIVE_STOP,
        RECOVERY,
        SAFEGUARD_STOP,
        SYSTEM_EMERGENCY_STOP,
        ROBOT_EMERGENCY_STOP,
        VIOLATION,
        FAULT,
        INVALID
    }
}
