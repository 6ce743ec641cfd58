using System.Collections.Generic;
using System.Threading.Tasks;
using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Provides facililites to access and manage the 
    /// routes of the robots.
    /// </summary>
    public interface IRouteService
    {
        /// <summary>
        /// Gets the routes of the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <returns>The routes of the robot.</returns>
        IEnumerable<RouteModel> GetRoutes(int robotID);

        /// <summary>
        /// Gets the route with the specified identifier on the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="id">The route identifier.</param>
        /// <returns>The route with the specified identifier on the specified robot.</returns>
        RouteModel GetRoute(int robotID, int id);

        /// <summary>
        /// Creates a new route on the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="route">The route.</param>
        /// <returns>The identifier of the created route.</returns>
        Task<int> CreateRoute(int robotID, RouteModel route);

        /// <summary>
        /// Duplicates the route with the specified identifier 
        /// on the specified robot as a new route.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="routeID">The route identifier.</param>
        /// <returns>The identifier of the new route.</returns>
        Task<int> DuplicateRoute(int robotID, int routeID);

        /// <summary>
        /// Deletes the route with the specified identifier on the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="routeID">The route identifier.</param>
        Task DeleteRoute(int robotID, int routeID);

        /// <summary>
        /// Updates the route with the specified identifier of the specified robot
        /// with the details provided by the given route.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="routeID">The route identifier.</param>
        /// <param name="name">The name of the route.</param>
        /// <param name="description">The description of the route.</param>
        Task UpdateRoute(int robotID, int routeID, string name, string description);

        /// <summary>
        /// Updates the ID of the route with the specified old identifier
        /// of the specified robot to the new ID.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="oldID">The old identifier.</param>
        /// <param name="newID">The new identifier.</param>
        Task UpdateRouteID(int robotID, int oldID, int newID);

        /// <summary>
        /// Adds a position to the route with the specified identifier 
        /// of the specified robot at the specified position in the route.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="routeID">The route identifier.</param>
        /// <param name="positionID">The position identifier.</param>
        /// <param name="nodeKey">The position of the position in the route.</param>
        /// <param name="generateIntermediates">if set to <c>true</c> intermediate positions from/to
        /// safety positions are generated.</param>
        /// <returns>The key of the created route node.</returns>
        Task<int> AddPositionToRoute(int robotID, int routeID, int positionID, int nodeKey, bool generateIntermediates);

        /// <summary>
        /// Removes the position at the specified position from the specified route of the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="routeID">The route identifier.</param>
        /// <param name="nodeKey">The position of the position in the route.</param>
        Task RemovePosition(int robotID, int routeID, int nodeKey);

        /// <summary>
        /// Updates the path of the specified route node of the specified route of the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="routeID">The route identifier.</param>
        /// <param name="nodeKey">The node key.</param>
        /// <param name="path">The route node containing the path.</param>
        Task UpdateRouteNode(int robotID, int routeID, int nodeKey, RouteNodeModel path);

        /// <summary>
        /// Moves the robot to the position at the specified position in the specified route
        /// of the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="routeID">The route identifier.</param>
        /// <param name="nodeKey">The position of the position in the route.</param>
        Task MoveToPosition(int robotID, int routeID, int nodeKey);

        /// <summary>
        /// Moves the robot directly to the position at the specified position in the specified route
        /// on the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="routeID">The route identifier.</param>
        /// <param name="nodeKey">The position of the position in the route.</param>
        /// <param name="useSafetyPositions">if set to <c>true</c> the robot will also use safety positions to reach the position.</param>
        Task MoveDirectlyToPosition(int robotID, int routeID, int nodeKey, bool useSafetyPositions);

        /// <summary>
        /// Updates the region of the given route nodes of the given robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="routeID">The route identifier.</param>
        /// <param name="regionID">The region identifier.</param>
        /// <param name="nodeKeys">The route node keys.</param>
        Task UpdateRouteNodeRegions(int robotID, int routeID, int? regionID, IList<int> nodeKeys);

        /// <summary>
        /// Assigns the robot's current location to a position on a route node.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="positionID">The position identifier.</param>
        /// <param name="routeID">The route identifier.</param>
        /// <param name="nodeKey">The route node key.</param>
        Task AssignRobotLocation(int robotID, int positionID, int routeID, int nodeKey);
    }
}
