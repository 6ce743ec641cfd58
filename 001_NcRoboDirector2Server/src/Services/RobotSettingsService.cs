/*
 * Translates between the server's request and settings types and the core's intercom and movement
 * settings, forwarding each call to the core with the robot ID. Reads convert core values outward
 * and writes convert inward through private mappers. For movement, the server's Default-prefixed
 * fields map to the core's unprefixed ones. For the intercom server, ServerName maps to the core's
 * Name and Port maps to Port. Movement settings are read and written synchronously, while intercom
 * settings, start and stop are awaited.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Requests;
using RobotMovementSettings = NcRoboDirector2.Core.RobotMovementSettings;

namespace NcRoboDirector2.Server.Services
{
  public class RobotSettingsService : IRobotSettingsService
  {
    /// <summary>
    /// The only dependency; it is assigned solely in the constructor.
    /// </summary>
    private IRoboDirectorCore m_roboDirectorCore;

    public RobotSettingsService(IRoboDirectorCore roboDirectorCore)
    {
      m_roboDirectorCore = roboDirectorCore;
    }

    public bool GetIntercomConnectionStatus(int id)
    {
      // True while the robot's intercom server connection is open, as reported by the core.
      return m_roboDirectorCore.IsIntercomServerConnectionOpen(id);
    }

    public IntercomServerRequest GetIntercomServerSettings(int robotID)
    {
      return ConvertFromIntercomSettings(m_roboDirectorCore.GetIntercomSettings(robotID));
    }

    public async Task SetIntercomServerSettings(int robotID, IntercomServerRequest parameter)
    {
      await m_roboDirectorCore.SetIntercomSettings(robotID, ConvertToIntercomSettings(parameter));
    }

    public async Task StartIntercomServer(int robotID)
    {
      await m_roboDirectorCore.StartIntercomServer(robotID);
    }

    public async Task StopIntercomServer(int robotID)
    {
      await m_roboDirectorCore.StopIntercomServer(robotID);
    }

    public int GetIntercomClientCount(int robotID)
    {
      // Client count and client names come from separate core calls.
      return m_roboDirectorCore.GetClientCount(robotID);
    }

    public IEnumerable<string> GetIntercomClients(int robotID)
    {
      return m_roboDirectorCore.GetIntercomClientNames(robotID);
    }

    public MovementSettings GetMovementSettings(int robotID)
    {
      // The core settings are converted so callers see the Default-prefixed field names.
      var parameter = m_roboDirectorCore.GetMovementSettings(robotID);
      return ConvertFromUserSettings(parameter);
    }

    public void SetMovementSettings(int robotID, MovementSettings movementSettings)
    {
      // Applied synchronously, unlike SetIntercomServerSettings.
      m_roboDirectorCore.SetMovementSettings(robotID, ConvertToUserSettings(movementSettings));
    }

    private RobotMovementSettings ConvertToUserSettings(MovementSettings parameter)
    {
      // Exactly these seven fields are copied. ConvertFromUserSettings maps the same seven back,
      // so a round trip keeps them, while any other fields stay at their defaults.
      return new RobotMovementSettings
      {
        ToolOffset = parameter.ToolOffset,
        UseOffset = parameter.UseOffset,
        UseToolSpaceCoordinates = parameter.UseToolSpaceCoordinates,
        AccelerationLinear = parameter.DefaultAccelerationLinear,
        AccelerationRad = parameter.DefaultAccelerationRad,
        SpeedLinear = parameter.DefaultSpeedLinear,
        SpeedRad = parameter.DefaultSpeedRad
      };
    }

    private MovementSettings ConvertFromUserSettings(RobotMovementSettings parameter)
    {
      return new MovementSettings
      {
        UseOffset = parameter.UseOffset,
        ToolOffset = parameter.ToolOffset,
        UseToolSpaceCoordinates = parameter.UseToolSpaceCoordinates,
        DefaultAccelerationLinear = parameter.AccelerationLinear,
        DefaultAccelerationRad = parameter.AccelerationRad,
        DefaultSpeedLinear = parameter.SpeedLinear,
        DefaultSpeedRad = parameter.SpeedRad
      };
    }

    private IntercomSettings ConvertToIntercomSettings(IntercomServerRequest parameter)
    {
      // The constructor takes the name first and the port second.
      return new IntercomSettings(parameter.ServerName, parameter.Port);
    }

    private IntercomServerRequest ConvertFromIntercomSettings(IntercomSettings intercomSettings)
    {
      // The core's Name becomes ServerName, the inverse of ConvertToIntercomSettings.
      return new IntercomServerRequest
      {
        Port = intercomSettings.Port,
        ServerName = intercomSettings.Name
      };
    }
  }
}
