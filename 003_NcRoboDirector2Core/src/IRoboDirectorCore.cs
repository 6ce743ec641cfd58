using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using NcRoboDirector2.Core.RoutePlanning.Definition;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The robot director: stores the robots with their positions, groups and routes, the regions,
    /// and runs the robots' operations.
    /// Unknown robots, positions, groups and regions throw the matching *DoesNotExistException;
    /// unknown routes and bad input throw <see cref="ArgumentException"/>.
    /// </summary>
    public interface IRoboDirectorCore
    {
        #region Events

        /// <summary>
        /// Raised when a robot's intercom server connection opens (true) or closes (false).
        /// </summary>
        event EventHandler<RobotEventArgs<bool>> IntercomConnectionStatusChanged;

        /// <summary>
        /// Raised when a robot's location changes.
        /// </summary>
        event EventHandler<RobotEventArgs<Location>> RobotLocationChanged;

        /// <summary>
        /// Raised when the state of a robot's last command changes.
        /// </summary>
        event EventHandler<RobotEventArgs<UserTaskStatus>> UserTaskStatusChanged;

        /// <summary>
        /// Raised when a robot's connection status changes.
        /// </summary>
        event EventHandler<RobotEventArgs<ConnectionStatus>> RobotConnectionStatusChanged;

        /// <summary>
        /// Raised per checked position with the position ID and whether it is reachable.
        /// </summary>
        event EventHandler<RobotEventArgs<int, bool>> ReachabilityRequestResult;

        /// <summary>
        /// Raised when a robot's status changes.
        /// </summary>
        event EventHandler<RobotEventArgs<RobotStatus>> RobotStatusChanged;

        /// <summary>
        /// Raised when a robot's control state changes.
        /// </summary>
        event EventHandler<RobotEventArgs<RobotControlState>> RobotControlStateChanged;

        /// <summary>
        /// Raised when the number of a robot's intercom clients changes.
        /// </summary>
        event EventHandler<RobotEventArgs<int>> ClientCountChanged;

        /// <summary>
        /// Raised when the user interface is to be locked (true) or unlocked (false).
        /// </summary>
        event EventHandler<bool> UILockChanged;

        /// <summary>
        /// Raised when a robot takes (true) or frees (false) a region; Value1 is the region ID.
        /// </summary>
        event EventHandler<RobotEventArgs<int, bool>> RobotRegionLockStateChanged;

        #endregion

        #region Configuration and licence

        /// <summary>
        /// Whether a valid licence is present.
        /// </summary>
        bool IsLicenseValid { get; }

        /// <summary>
        /// Writes everything the core stores to a JSON file in the temp folder.
        /// </summary>
        /// <returns>The path of the file.</returns>
        Task<string> SaveConfiguration();

        /// <summary>
        /// Loads a configuration file written by <see cref="SaveConfiguration"/>.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <param name="append">False: replace everything; true: add the file's robots and regions as new items.</param>
        Task LoadConfiguration(string path, bool append);

        #endregion

        #region Robots

        /// <summary>
        /// Creates a robot.
        /// </summary>
        /// <param name="type">The robot type.</param>
        /// <param name="parameter">The connection parameter; no other robot may have its host.</param>
        /// <param name="description">The description.</param>
        /// <returns>The new robot's ID.</returns>
        Task<int> RobotCreate(RobotType type, TCPConnectionParameter parameter, string description);

        /// <summary>
        /// Deletes a robot, disconnecting it first.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        Task RobotDelete(int id);

        /// <summary>
        /// Gets the IDs of all robots in ascending order.
        /// </summary>
        int[] GetRobotIDs();

        /// <summary>
        /// Gets a robot's type.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        RobotType GetRobotType(int id);

        /// <summary>
        /// Gets the description of a robot type from the module that serves it, or null when no module does.
        /// </summary>
        /// <param name="type">The robot type.</param>
        IRobotTypeDescription GetRobotTypeDescription(RobotType type);

        /// <summary>
        /// Gets a robot's description.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        string GetRobotDescription(int id);

        /// <summary>
        /// Sets a robot's description.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        /// <param name="description">The description.</param>
        void SetDescription(int id, string description);

        /// <summary>
        /// Gets a robot's connection parameter: its host name.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        string GetConnectionParameter(int id);

        /// <summary>
        /// Sets a robot's connection parameter; no other robot may have its host.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        /// <param name="parameter">The connection parameter.</param>
        Task SetConnectionParameter(int id, TCPConnectionParameter parameter);

        /// <summary>
        /// Gets a copy of a robot's movement settings.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        RobotMovementSettings GetMovementSettings(int robotID);

        /// <summary>
        /// Sets a robot's movement settings.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="settings">The settings; ToolOffset must hold six values.</param>
        void SetMovementSettings(int robotID, RobotMovementSettings settings);

        #endregion

        #region Intercom

        /// <summary>
        /// Gets a robot's intercom server settings.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        IntercomSettings GetIntercomSettings(int robotID);

        /// <summary>
        /// Sets a robot's intercom server settings.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="settings">The settings.</param>
        Task SetIntercomSettings(int robotID, IntercomSettings settings);

        /// <summary>
        /// Starts a robot's intercom server; needs a valid licence (else <see cref="InvalidLicenseException"/>).
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        Task StartIntercomServer(int robotID);

        /// <summary>
        /// Stops a robot's intercom server.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        Task StopIntercomServer(int robotID);

        /// <summary>
        /// Whether a robot's intercom server has an open connection.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        bool IsIntercomServerConnectionOpen(int robotID);

        /// <summary>
        /// Gets the number of a robot's intercom clients.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        int GetClientCount(int robotID);

        /// <summary>
        /// Gets the names of a robot's intercom clients.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        IEnumerable<string> GetIntercomClientNames(int robotID);

        #endregion

        #region Positions

        /// <summary>
        /// Creates a position; its ID is the next free one unless it sets a free one.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="position">The position.</param>
        /// <returns>The new position's ID.</returns>
        Task<int> CreatePosition(int robotID, Position position);

        /// <summary>
        /// Gets a copy of a position.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="positionID">The position ID.</param>
        Position GetPosition(int robotID, int positionID);

        /// <summary>
        /// Gets copies of all positions of a robot, ordered by ID.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        ICollection<Position> GetPositions(int robotID);

        /// <summary>
        /// Updates the position with the given position's ID.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="position">The position.</param>
        Task UpdatePosition(int robotID, Position position);

        /// <summary>
        /// Changes a position's ID and every reference to it (safety positions and route nodes).
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="oldID">The current ID.</param>
        /// <param name="newID">The new, free ID.</param>
        Task UpdatePositionID(int robotID, int oldID, int newID);

        /// <summary>
        /// Deletes a position; one used in a route or as a safety position is refused.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="positionID">The position ID.</param>
        Task DeletePosition(int robotID, int positionID);

        #endregion

        #region Groups

        /// <summary>
        /// Creates a group; its ID is the next free one unless it sets a free one.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="group">The group.</param>
        /// <returns>The new group's ID.</returns>
        Task<int> CreateGroup(int robotID, Group group);

        /// <summary>
        /// Gets a copy of a group.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="id">The group ID.</param>
        Group GetGroup(int robotID, int id);

        /// <summary>
        /// Gets copies of all groups of a robot, ordered by ID.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        ICollection<Group> GetGroups(int robotID);

        /// <summary>
        /// Updates name and description of the group with the given group's ID.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="group">The group.</param>
        void UpdateGroup(int robotID, Group group);

        /// <summary>
        /// Deletes a group; its positions are left without a group.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="id">The group ID.</param>
        Task DeleteGroup(int robotID, int id);

        #endregion

        #region Regions

        /// <summary>
        /// Creates a free region with the next free ID.
        /// </summary>
        /// <param name="name">The region name.</param>
        /// <returns>The new region's ID.</returns>
        Task<int> CreateRegion(string name);

        /// <summary>
        /// Gets a copy of a region.
        /// </summary>
        /// <param name="id">The region ID.</param>
        Region GetRegion(int id);

        /// <summary>
        /// Gets copies of all regions, ordered by ID.
        /// </summary>
        ICollection<Region> GetRegions();

        /// <summary>
        /// Renames a region.
        /// </summary>
        /// <param name="id">The region ID.</param>
        /// <param name="name">The new name.</param>
        Task UpdateRegionName(int id, string name);

        /// <summary>
        /// Deletes a region and drops it from every route node.
        /// </summary>
        /// <param name="id">The region ID.</param>
        Task DeleteRegion(int id);

        #endregion

        #region Routes

        /// <summary>
        /// Creates an empty route with the given route's name and description; its ID is the
        /// next free one unless it sets a free one.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="route">The route.</param>
        /// <returns>The new route's ID.</returns>
        Task<int> CreateRoute(int robotID, Route route);

        /// <summary>
        /// Gets a copy of a route.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="id">The route ID.</param>
        Route GetRoute(int robotID, int id);

        /// <summary>
        /// Gets copies of all routes of a robot, ordered by ID.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        ICollection<Route> GetRoutes(int robotID);

        /// <summary>
        /// Sets a route's name and description; a null argument leaves its value unchanged.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="routeID">The route ID.</param>
        /// <param name="name">The new name.</param>
        /// <param name="description">The new description.</param>
        Task UpdateRouteDescription(int robotID, int routeID, string name, string description);

        /// <summary>
        /// Changes a route's ID.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="oldID">The current ID.</param>
        /// <param name="newID">The new, free ID.</param>
        Task UpdateRouteID(int robotID, int oldID, int newID);

        /// <summary>
        /// Copies a route under the next free ID.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="routeID">The route ID.</param>
        /// <returns>The copy's ID.</returns>
        Task<int> DuplicateRoute(int robotID, int routeID);

        /// <summary>
        /// Deletes a route.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="routeID">The route ID.</param>
        Task DeleteRoute(int robotID, int routeID);

        /// <summary>
        /// Inserts a position into a route at the given key (0 to the node count) and renumbers the keys.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="routeID">The route ID.</param>
        /// <param name="positionID">The position ID.</param>
        /// <param name="nodeKey">The key the new node gets.</param>
        /// <param name="generateIntermediates">Also put the position's safety position (if it has one) before and after it.</param>
        /// <returns>The key of the node of the requested position.</returns>
        Task<int> AddPositionToRoute(int robotID, int routeID, int positionID, int nodeKey, bool generateIntermediates);

        /// <summary>
        /// Removes a node from a route and renumbers the keys.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="routeID">The route ID.</param>
        /// <param name="nodeKey">The node key.</param>
        Task RemovePositionFromRoute(int robotID, int routeID, int nodeKey);

        /// <summary>
        /// Sets the path parameter of a route node.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="routeID">The route ID.</param>
        /// <param name="nodeKey">The node key.</param>
        /// <param name="pathParameter">The path parameter.</param>
        Task UpdateRoutePathParameter(int robotID, int routeID, int nodeKey, PathParameter pathParameter);

        /// <summary>
        /// Adds a region to route nodes that do not have it yet.
        /// </summary>
        /// <param name="regionID">The region ID.</param>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="routeID">The route ID.</param>
        /// <param name="nodeKeys">The node keys.</param>
        Task AssignRegionToRouteNodes(int regionID, int robotID, int routeID, int[] nodeKeys);

        /// <summary>
        /// Removes a region from route nodes.
        /// </summary>
        /// <param name="regionID">The region ID.</param>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="routeID">The route ID.</param>
        /// <param name="nodeKeys">The node keys.</param>
        Task WithdrawRegionFromRouteNodes(int regionID, int robotID, int routeID, int[] nodeKeys);

        #endregion

        #region Robot operations

        /// <summary>
        /// Connects a robot through its type's module.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        Task RobotConnect(int id);

        /// <summary>
        /// Disconnects a robot.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        Task RobotDisconnect(int id);

        /// <summary>
        /// Gets a robot's connection status.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        ConnectionStatus GetRobotConnectionStatus(int id);

        /// <summary>
        /// Gets a robot's last status.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        RobotStatus GetRobotStatus(int id);

        /// <summary>
        /// Gets who controls a robot.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        RobotControlState GetRobotControlState(int id);

        /// <summary>
        /// Gets the state of a robot's last command.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        UserTaskStatus GetUserTaskStatus(int id);

        /// <summary>
        /// Gets where a robot is.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        Location GetRobotLocation(int id);

        /// <summary>
        /// Powers a robot on and releases its brakes.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        Task RobotPowerOn(int id);

        /// <summary>
        /// Stops a robot's motion.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        Task RobotStop(int id);

        /// <summary>
        /// Sets a robot's relative speed in percent.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        /// <param name="value">The relative speed.</param>
        Task SetRelativeSpeed(int id, int value);

        /// <summary>
        /// Jogs a robot along or about a tool axis.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        /// <param name="movementInfo">The axis and direction.</param>
        Task MoveInToolCoordinates(int id, ToolMovementInfo movementInfo);

        /// <summary>
        /// Jogs one joint of a robot.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        /// <param name="movementInfo">The joint and direction.</param>
        Task MoveInJointCoordinates(int id, JointMovementInfo movementInfo);

        /// <summary>
        /// Moves a robot to a stored position.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        /// <param name="positionID">The position ID.</param>
        /// <param name="useSafetyPositions">Move over the safety positions.</param>
        Task MoveToPosition(int id, int positionID, bool useSafetyPositions);

        /// <summary>
        /// Checks whether a robot can reach positions; each result raises <see cref="ReachabilityRequestResult"/>.
        /// </summary>
        /// <param name="id">The robot ID.</param>
        /// <param name="positionIDs">The position IDs.</param>
        Task CheckPositionsReachable(int id, int[] positionIDs);

        /// <summary>
        /// Stores a robot's live position into a position, optionally tied to a route node (-1 for none).
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="positionID">The position ID.</param>
        /// <param name="routeID">The route ID or -1.</param>
        /// <param name="nodeKey">The node key or -1.</param>
        Task AssignRobotLocation(int robotID, int positionID, int routeID, int nodeKey);

        /// <summary>
        /// Moves a robot along a route from the node it is at to another node.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="routeID">The route ID.</param>
        /// <param name="nodeKey">The target node key.</param>
        Task MoveRouteToPosition(int robotID, int routeID, int nodeKey);

        /// <summary>
        /// Moves a robot straight to a route node.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="routeID">The route ID.</param>
        /// <param name="nodeKey">The target node key.</param>
        /// <param name="useSafetyPositions">Move over the safety positions.</param>
        Task MoveRouteDirectlyToPosition(int robotID, int routeID, int nodeKey, bool useSafetyPositions);

        #endregion
    }
}
