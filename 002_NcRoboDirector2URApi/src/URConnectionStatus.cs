namespace NcRoboDirector2.URApi
{
    /// <summary>
    /// The internal state of the connection to a UR robot.
    /// </summary>
    public enum URConnectionStatus
    {
        NOT_CONNECTED,
        CONNECTING,
        CONNECTED
    }
}
