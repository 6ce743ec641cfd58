using System;
using System.Collections.Generic;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A robot module: it describes its robot type and builds the connection, the status updater
    /// and the commands for it.
    /// </summary>
    public interface IRobotApi
    {
        IRobotTypeDescription GetRobotTypeDescription();

        /// <summary>
        /// Gets the IRobotConnection interface of the module's connections.
        /// </summary>
        Type GetRobotConnectionInterface();

        /// <summary>
        /// Gets the module's RobotStatusUpdater class; it has a parameterless constructor.
        /// </summary>
        Type GetRobotStatusUpdaterClass();

        IRobotConnection GetRobotConnectionObject(ConnectionParameter connectionParameter);

        ARobotCommand GetCommand(RobotCommandTypeInfo commandInfo, Dictionary<string, object> args);
    }
}
