/*
 * Declares the client-facing robot operations, each keyed by an integer robot id: synchronous
 * reads of status, location, connection parameters and properties, and Task-returning commands to
 * create, connect, start, stop, move and jog a robot, which callers must await to observe
 * completion or failure.
 */
using System.Threading.Tasks;
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Provides all client facing operations regarding
    /// the peripherals and capabilities of the robot.
    /// </summary>
    public interface IRobotService
    {
        int[] GetRobotIDs();

        RobotStatusModel GetRobotStatus(int id);

        string GetRobotControlState(int id);

        ConnectionStatus GetConnectionStatus(int id);

        /// <summary>
        /// Typed as object, so callers get no compile-time type for the execution status.
        /// </summary>
        object GetExecutionStatus(int id);

        RobotModel GetRobot(int id);

        /// <summary>
        /// The int result becomes available only once the returned task completes.
        /// </summary>
        Task<int> CreateRobot(RobotConnectionParameter connectionParameter);

        Task DeleteRobot(int id);

        Task ConnectRobot(int id);

        Task DisconnectRobot(int id);

        Task StartRobot(int id);

        Task StopRobot(int id);

        Task SetRelativeSpeed(int id, int value);

        Task MoveToPosition(int id, int positionID, bool useSafetyPositions);

        Task JogTcp(int id, TcpAxis tcpAxis, Direction direction);

        Task JogJoint(int id, int jointIndex, Direction direction);

        LocationModel GetCurrentLocation(int id);

        Task SetConnectionParameter(int id, RobotConnectionParameter robotConnectionParameter);

        RobotConnectionParameter GetConnectionParameter(int id);

        void SetRobotDescription(int id, string description);

        string GetRobotDescription(int id);

        Task StartPositionsCheck(int id, int[] positionIDs);

        Task AssignRobotLocation(int robotID, int positionID);

        RobotProperties GetRobotProperties(int id);
    }
}
