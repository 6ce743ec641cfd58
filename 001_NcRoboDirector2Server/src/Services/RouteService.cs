/*
 * Wraps the core's route operations for one robot at a time and converts between core routes and
 * server route models. Reading a route converts every node, which calls the positions service once
 * per node and the regions service once per assigned region. Writes forward to the core after
 * light conversion or validation. UpdateRouteNodeRegions computes, from the current route, one
 * batched withdrawal per region and one assignment for the target region. It runs all withdrawals
 * before the assignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NcRoboDirector2.Core;
using Route = NcRoboDirector2.Core.Route;
using NcRoboDirector2.Server.Models;
using PathModel = NcRoboDirector2.Server.Models.PathModel;
using PathParameter = NcRoboDirector2.Core.PathParameter;

namespace NcRoboDirector2.Server.Services
{
  public class RouteService : IRouteService
  {
    private IRoboDirectorCore m_roboDirectorCore;
    private readonly IPositionsService m_positionService;
    private readonly IRegionsService m_regionsService;

    public RouteService(IRoboDirectorCore roboDirectorCore, IPositionsService positionsService,
      IRegionsService regionsService)
    {
      m_roboDirectorCore = roboDirectorCore;
      m_positionService = positionsService;
      m_regionsService = regionsService;
    }

    public async Task<int> CreateRoute(int robotID, RouteModel route)
    {
      // Only ID, name and description go to the core; any nodes in the model are not passed on.
      // The new route's ID comes from the core.
      var routeCore = ConvertFromRouteModel(route);
      return await m_roboDirectorCore.CreateRoute(robotID, routeCore);
    }

    public async Task DeleteRoute(int robotID, int routeID)
    {
      await m_roboDirectorCore.DeleteRoute(robotID, routeID);
    }

    public async Task UpdateRoute(int robotID, int routeID, string name, string description)
    {
      await m_roboDirectorCore.UpdateRouteDescription(robotID, routeID, name, description);
    }

    public async Task UpdateRouteID(int robotID, int oldID, int newID)
    {
      await m_roboDirectorCore.UpdateRouteID(robotID, oldID, newID);
    }

    public async Task<int> DuplicateRoute(int robotID, int routeID)
    {
      return await m_roboDirectorCore.DuplicateRoute(robotID, routeID);
    }

    public RouteModel GetRoute(int robotID, int id)
    {
      var route = m_roboDirectorCore.GetRoute(robotID, id);
      // The robot ID is needed because each node's position is looked up per robot.
      return ConvertToRouteModel(route, robotID);
    }

    public IEnumerable<RouteModel> GetRoutes(int robotID)
    {
      // Routes are converted eagerly into a list, so every node of every route triggers position
      // and region lookups here.
      var routes = m_roboDirectorCore.GetRoutes(robotID);
      var routeModels = new List<RouteModel>();
      foreach (var route in routes)
      {
        routeModels.Add(ConvertToRouteModel(route, robotID));
      }

      return routeModels;
    }

    public async Task<int> AddPositionToRoute(int robotID, int routeID, int positionID, int nodeKey,
      bool generateIntermediates)
    {
      return await m_roboDirectorCore.AddPositionToRoute(robotID, routeID, positionID, nodeKey, generateIntermediates);
    }

    public async Task RemovePosition(int robotID, int routeID, int nodeKey)
    {
      await m_roboDirectorCore.RemovePositionFromRoute(robotID, routeID, nodeKey);
    }

    public async Task UpdateRouteNode(int robotID, int routeID, int routeNodeKey, RouteNodeModel routeNode)
    {
      // Only Path is used from the node model. A null Path throws ArgumentNullException with the
      // parameter name "Path".
      if (routeNode.Path == null)
      {
        throw new ArgumentNullException(nameof(routeNode.Path));
      }

      await m_roboDirectorCore.UpdateRoutePathParameter(robotID, routeID, routeNodeKey,
        ConvertFromPathModel(routeNode.Path));
    }

    /// <summary>
    /// A null regionID strips every region from the given nodes. A non-null one leaves that region
    /// as the only one on them: a node's other regions are withdrawn, and the target is assigned
    /// where it is missing.
    /// </summary>
    public async Task UpdateRouteNodeRegions(int robotID, int routeID, int? regionID, IList<int> nodeKeys)
    {
      // The region must exist in the core's region list, which takes no robot ID; otherwise an
      // ArgumentException is thrown before anything changes.
      if (regionID != null && m_roboDirectorCore.GetRegions().Any(region => region.ID == regionID) == false)
      {
        throw new ArgumentException($"Unkown region '{regionID}'.");
      }

      var route = m_roboDirectorCore.GetRoute(robotID, routeID);
      // maps regionIDs to nodeKeys for batched withdrawal operation
      var nodesToWithdrawFromRegion = new Dictionary<int, List<int>>();
      var nodesToAssign = new List<int>();

      foreach (var key in nodeKeys)
      {
        // A missing key throws ArgumentException. Two nodes with one key would make
        // SingleOrDefault throw. A key listed twice in nodeKeys is processed twice.
        var node = route.SingleOrDefault(n => n.Key == key);
        if (node == null)
        {
          throw new ArgumentException($"Node '{key}' not in route '{route.ID}'!");
        }

        // distinguish node withdrawal from different regions for batched operation
        if ((regionID == null || node.Regions.Any(k => (k != regionID))))
        {
          // When regionID is null, r != regionID is true for every int, so all regions pass the
          // filter.
          foreach (var currentRegionID in node.Regions.Where(r => r != regionID))
          {
            if (nodesToWithdrawFromRegion.ContainsKey(currentRegionID))
            {
              nodesToWithdrawFromRegion[currentRegionID].Add(node.Key);
            }
            else
            {
              // The first node seen for a region starts that region's list.
              nodesToWithdrawFromRegion.Add(currentRegionID, new List<int>
              {
                key
              });
            }
          }
        }

        // assign region to node that does not have the region assigned
        if (regionID != null && !node.Regions.Contains(regionID.Value))
        {
          nodesToAssign.Add(node.Key);
        }
      }

      // withdraw all regions
      foreach (var nodeGroup in nodesToWithdrawFromRegion)
      {
        await m_roboDirectorCore.WithdrawRegionFromRouteNodes(nodeGroup.Key, robotID, routeID,
          nodeGroup.Value.ToArray());
      }

      // assign region if nodesToAssign has entries
      if (nodesToAssign.Count > 0)
      {
        await m_roboDirectorCore.AssignRegionToRouteNodes(regionID.Value, robotID, routeID, nodesToAssign.ToArray());
      }
    }

    public async Task MoveToPosition(int robotID, int routeID, int nodeKey)
    {
      // Moves along the route to the node, unlike MoveDirectlyToPosition, which takes the
      // safety-position flag.
      await m_roboDirectorCore.MoveRouteToPosition(robotID, routeID, nodeKey);
    }

    public async Task MoveDirectlyToPosition(int robotID, int routeID, int nodeKey, bool useSafetyPositions)
    {
      await m_roboDirectorCore.MoveRouteDirectlyToPosition(robotID, routeID, nodeKey, useSafetyPositions);
    }

    public async Task AssignRobotLocation(int robotID, int positionID, int routeID, int nodeKey)
    {
      // Unlike RobotService's version, this ties the location to a specific route and node.
      await m_roboDirectorCore.AssignRobotLocation(robotID, positionID, routeID, nodeKey);
    }

    private PathParameter ConvertFromPathModel(PathModel path)
    {
      // Any movement type other than Linear becomes HardMotion; for example, Fast maps to
      // HardMotion.
      var pathType = path.MovementType == MovementType.Linear
        ? RoutePathType.Linear
        : RoutePathType.HardMotion;
      return new PathParameter
      {
        Acceleration = path.Acceleration ?? PathParameter.DefaultPathAcceleration, 
        Radius = path.BlendRadius ?? PathParameter.DefaultRadius,
        Speed = path.Speed ?? PathParameter.DefaultPathSpeed, 
        PathType = pathType
      };
    }

    private RouteModel ConvertToRouteModel(Route route, int robotID)
    {
      var retVal = new RouteModel();
      retVal.Description = route.Description;
      retVal.ID = route.ID;
      retVal.Name = route.Name;
      // Nodes are added in the route's enumeration order.
      foreach (var node in route)
      {
        retVal.Nodes.Add(ConvertToRouteNodeModel(node, robotID));
      }

      return retVal;
    }

    private Route ConvertFromRouteModel(RouteModel routeModel)
    {
      if (routeModel == null)
      {
        // A null model throws without a parameter name.
        throw new ArgumentNullException();
      }

      // A missing ID becomes -1, and a null name or description becomes an empty string.
      var iD = routeModel.ID ?? -1;
      var name = routeModel.Name ?? string.Empty;
      var description = routeModel.Description ?? string.Empty;
      return new Route(iD, name, description);
    }

    private RouteNodeModel ConvertToRouteNodeModel(RouteNode routeNode, int robotID)
    {
      // Each node costs one position lookup, plus one region lookup per assigned region.
      return new RouteNodeModel
      {
        Key = routeNode.Key,
        Path = ConvertToPathModel(routeNode.PathParameter),
        Position = m_positionService.GetPosition(routeNode.PositionID, robotID),
        Regions = routeNode.Regions.Select(regionId => m_regionsService.GetRegion(regionId)).ToList()
      };
    }

    /// <summary>
    /// A null path parameter gives a null path model. Any type other than Linear maps to Fast, so a
    /// round trip through ConvertFromPathModel may change the type.
    /// </summary>
    private PathModel ConvertToPathModel(PathParameter path)
    {
      PathModel newPath = null;
      if (path != null)
      {
        newPath = new PathModel
        {
          Acceleration = path.Acceleration,
          BlendRadius = path.Radius,
          Speed = path.Speed,
          MovementType = path.PathType == RoutePathType.Linear ? MovementType.Linear : MovementType.Fast
        };
      }

      return newPath;
    }
  }
}
