namespace NcRoboDirector2.URApi
{
    /// <summary>
    /// The control modes of a UR controller, with their numbers in the robot mode data.
    /// </summary>
    public enum URControlMode
    {
        POSITION_CONTROL = 0,
        TEACH = 1,
        FORCE = 2,
        TORQUE = 3
    }
}
