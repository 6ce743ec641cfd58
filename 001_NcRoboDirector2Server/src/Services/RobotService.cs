/*
 * Exposes robot operations by forwarding each call to the core director with the robot ID. Results
 * are mapped into server models through the conversion service. Location lookups also resolve the
 * stored position through the positions service. GetRobot assembles a full model from many
 * separate core reads. Async methods await the core task, so core exceptions reach the caller
 * directly.
 */
using System;
using System.Threading.Tasks;
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Services
{
  public class RobotService : IRobotService
  {
    private readonly IRoboDirectorCore m_roboDirector;

    private readonly IRobotModelsConversionService m_conversionService;

    private readonly IPositionsService m_positionsService;

    public RobotService(IRoboDirectorCore roboDirector, IRobotModelsConversionService conversionService,
      IPositionsService positionsService)
    {
      m_roboDirector = roboDirector;
      m_conversionService = conversionService;
      m_positionsService = positionsService;
    }

    public int[] GetRobotIDs()
    {
      return m_roboDirector.GetRobotIDs();
    }

    /// <summary>
    /// The status object is whatever the core's user task status returns; no conversion is applied.
    /// </summary>
    public object GetExecutionStatus(int id)
    {
      return m_roboDirector.GetUserTaskStatus(id);
    }

    public ConnectionStatus GetConnectionStatus(int id)
    {
      return m_roboDirector.GetRobotConnectionStatus(id);
    }

    /// <summary>
    /// The returned model is built only from the core's status value, passed through the conversion
    /// service.
    /// </summary>
    public RobotStatusModel GetRobotStatus(int id)
    {
      var robotType = m_roboDirector.GetRobotType(id);
      var robotTypeDescription = m_roboDirector.GetRobotTypeDescription(robotType);
      var status = m_roboDirector.GetRobotStatus(id);
      return m_conversionService.ConvertToRobotStatus(status);
    }

    /// <summary>
    /// Returns the enum member's name as text, not its numeric value.
    /// </summary>
    public string GetRobotControlState(int id)
    {
      return m_roboDirector.GetRobotControlState(id).ToString();
    }

    /// <summary>
    /// Location and status are read only while the connection is CONNECTED and stay null otherwise, so
    /// callers must accept null for both on a closed connection.
    /// </summary>
    public RobotModel GetRobot(int id)
    {
      // Read first because it decides whether the connected-only reads below run.
      var connectionStatus = GetConnectionStatus(id);
      LocationModel locationModel = null;
      RobotStatusModel robotStatusModel = null;

      if (connectionStatus == ConnectionStatus.CONNECTED)
      {
        locationModel = GetCurrentLocation(id);
        robotStatusModel = GetRobotStatus(id);
      }

      // Every field here is read whether or not the robot is connected. ConnectionStatus holds the
      // enum name, and Properties comes from a type-description lookup.
      return new RobotModel
      {
        ExecutionStatus = m_roboDirector.GetUserTaskStatus(id),
        ConnectionStatus = connectionStatus.ToString(),
        Status = robotStatusModel,
        ControlState = m_roboDirector.GetRobotControlState(id).ToString(),
        Description = m_roboDirector.GetRobotDescription(id),
        Properties = GetRobotProperties(id),
        ConnectionParameter = m_roboDirector.GetConnectionParameter(id),
        Location = locationModel,
        ID = id
      };
    }

    public async Task MoveToPosition(int id, int positionID, bool useSafetyPositions)
    {
      await m_roboDirector.MoveToPosition(id, positionID, useSafetyPositions);
    }

    public LocationModel GetCurrentLocation(int id)
    {
      var location = m_roboDirector.GetRobotLocation(id);
      // A PositionID of -1 means the location matches no stored position; the conversion then gets
      // null. For example, PositionID 5 looks up position 5 for this robot.
      var doesPositionExist = location.PositionID != -1;
      return m_conversionService.ConvertToLocationModel(location,
        doesPositionExist ? m_positionsService.GetPosition(location.PositionID, id) : null);
    }

    public async Task JogTcp(int id, TcpAxis axis, Direction direction)
    {
      // The conversion service turns the axis and direction into a movement description; the core
      // then moves in tool coordinates.
      var movementInfo = m_conversionService.ConvertToToolMovementInfo(axis, direction);
      await m_roboDirector.MoveInToolCoordinates(id, movementInfo);
    }

    public async Task JogJoint(int id, int jointIndex, Direction direction)
    {
      // Same pattern as JogTcp, but the joint index and direction drive a joint-space move.
      var movementInfo = m_conversionService.ConvertToJointMovementInfo(jointIndex, direction);
      await m_roboDirector.MoveInJointCoordinates(id, movementInfo);
    }

    public async Task ConnectRobot(int id)
    {
      await m_roboDirector.RobotConnect(id);
    }

    public async Task DisconnectRobot(int id)
    {
      await m_roboDirector.RobotDisconnect(id);
    }

    public async Task<int> CreateRobot(RobotConnectionParameter connectionParameter)
    {
      // Only HostName from the request is used, wrapped in a TCP parameter. The robot type is
      // fixed and the third argument is an empty string. The new robot's ID comes from the core.
      return await m_roboDirector.RobotCreate(RobotType.PreciseProducs, new TCPConnectionParameter(connectionParameter.HostName), "");
    }

    public async Task DeleteRobot(int id)
    {
      await m_roboDirector.RobotDelete(id);
    }

    public async Task StartRobot(int id)
    {
      await m_roboDirector.RobotPowerOn(id);
    }

    public async Task StopRobot(int id)
    {
      await m_roboDirector.RobotStop(id);
    }

    public async Task SetRelativeSpeed(int id, int value)
    {
      await m_roboDirector.SetRelativeSpeed(id, value);
    }

    public async Task SetConnectionParameter(int id, RobotConnectionParameter robotConnectionParameter)
    {
      // As in CreateRobot, only HostName is taken from the request.
      await m_roboDirector.SetConnectionParameter(id, new TCPConnectionParameter(robotConnectionParameter.HostName));
    }

    public RobotConnectionParameter GetConnectionParameter(int id)
    {
      // The core's connection parameter is placed in HostName, mirroring what
      // SetConnectionParameter wraps.
      return new RobotConnectionParameter
      {
        HostName = m_roboDirector.GetConnectionParameter(id)
      };
    }

    public RobotProperties GetRobotProperties(int id)
    {
      // Properties come from the description of the robot's type, not of the robot itself, so it
      // takes two core lookups.
      var robotType = m_roboDirector.GetRobotType(id);
      var robotTypeDescription = m_roboDirector.GetRobotTypeDescription(robotType);
      return m_conversionService.ConvertToRobotProperties(robotTypeDescription);
    }

    public string GetRobotDescription(int id)
    {
      return m_roboDirector.GetRobotDescription(id);
    }

    public void SetRobotDescription(int id, string description)
    {
      // Synchronous, unlike most setters here.
      m_roboDirector.SetDescription(id, description);
    }

    public async Task StartPositionsCheck(int id, int[] positionIDs)
    {
      await m_roboDirector.CheckPositionsReachable(id, positionIDs);
    }

    public async Task AssignRobotLocation(int id, int positionId)
    {
      // Passes -1 for both route ID and node key; RouteService.AssignRobotLocation passes real
      // values for them.
      await m_roboDirector.AssignRobotLocation(id, positionId, -1, -1);
    }
  }
}
