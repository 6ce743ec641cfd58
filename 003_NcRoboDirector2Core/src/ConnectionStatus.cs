namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The state of the connection to a robot.
    /// </summary>
    public enum ConnectionStatus
    {
        NOT_CONNECTED,
        CONNECTING,
        CONNECTED
    }
}
