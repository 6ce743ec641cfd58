namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The kind of path a robot takes to a position.
    /// </summary>
    public enum RoutePathType
    {
        Linear,
        HardMotion,
        Sliding
    }
}
