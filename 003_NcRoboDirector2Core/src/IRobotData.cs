namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A named value a robot reports beside its status.
    /// </summary>
    public interface IRobotData
    {
        string DataType { get; }

        string DataName { get; }

        object Data { get; }
    }
}
