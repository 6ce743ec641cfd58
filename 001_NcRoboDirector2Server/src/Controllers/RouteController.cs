using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Filters;
using NcRoboDirector2.Server.Models;
using NcRoboDirector2.Server.Requests;
using NcRoboDirector2.Server.Services;

namespace NcRoboDirector2.Server.Controllers
{
    /// <summary>
    /// The controller for a robot's routes.
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.ControllerBase" />
    [Route("api/robots/{robotID}/routes")]
    [ApiController]
    [Authorize]
    [RobotNotFoundExceptionFilter]
    [ArgumentExceptionFilter]
    public class RouteController : ControllerBase
    {
        private IRouteService m_routeService;

        /// <summary>
        /// Initializes a new instance of the <see cref="RouteController"/> class.
        /// </summary>
        /// <param name="routeService">The route service.</param>
        public RouteController(IRouteService routeService)
        {
            this.m_routeService = routeService;
        }

        /// <summary>
        /// Gets the routes of the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <returns>The routes of the robot.</returns>
        [HttpGet]
        [AllowAnonymous]
        public IActionResult GetRoutes(int robotID)
        {
            // Reads are open to anonymous callers. Unknown robots and invalid arguments are turned
            // into responses by the filters on the class, not here.
            return new OkObjectResult(m_routeService.GetRoutes(robotID));
        }

        /// <summary>
        /// Gets the route of the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="id">The route identifier.</param>
        /// <returns>The route with the specified identifier of the specified robot.</returns>
        [HttpGet("{id}", Name = "Route_Model")]
        [AllowAnonymous]
        public IActionResult GetRoute(int robotID, int id)
        {
            return new OkObjectResult(m_routeService.GetRoute(robotID, id));
        }

        /// <summary>
        /// Creates a new route on the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="routeModel">The route model.</param>
        /// <returns>The created route.</returns>
        [HttpPost()]
        public async Task<IActionResult> CreateRoute(int robotID, RouteModel routeModel)
        {
            try {
                int routeID = await m_routeService.CreateRoute(robotID, routeModel);
                // The route is re-read after creation so the body carries it as stored, including
                // its assigned ID.
                var route = m_routeService.GetRoute(robotID, routeID);
                // The route name must match Name on GetRoute, and routeValues must fill both
                // {robotID} and {id} of its template, or building the Location header fails.
                return new CreatedAtRouteResult(routeName: "Route_Model", routeValues:
                    new
                    {
                        id = routeID,
                        robotID = robotID,
                    }, value: route);
            } catch (UserOperationNotAllowedException ex) {
                // Only a refused user operation becomes 400 here. Every other exception reaches
                // the class filters.
                return new BadRequestObjectResult(new ExceptionResponse(ex));
            }
        }

        /// <summary>
        /// Duplicates the route with the specified identifier 
        /// on the specified robot as a new route.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="id">The route identifier.</param>
        /// <returns>The duplicated route.</returns>
        [HttpPost("{id}/duplicate")]
        public async Task<IActionResult> DuplicateRoute(int robotID, int id)
        {
            // Unlike CreateRoute, a refused operation is not caught here.
            int routeID = await m_routeService.DuplicateRoute(robotID, id);
            var route = m_routeService.GetRoute(robotID, routeID);
            return new CreatedAtRouteResult(routeName: "Route_Model", routeValues:
                    new
                    {
                        id = routeID,
                        robotID = robotID,
                    }, value: route);
        }

        /// <summary>
        /// Deletes the route with the specified identifier on the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="id">The route identifier.</param>
        /// <returns>Whether the operation was successful.</returns>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteRoute(int robotID, int id)
        {
            await m_routeService.DeleteRoute(robotID, id);
            return Ok();
        }

        /// <summary>
        /// Updates the route with the specified identifier on the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="id">The route identifier.</param>
        /// <param name="route">The route model.</param>
        /// <returns>The updated route.</returns>
        [HttpPatch("{id}")]
        public async Task<IActionResult> UpdateRoute(int robotID, int id, RouteModel route)
        {
            // Name and description are written under the old ID first. The ID change, if any,
            // comes afterwards, so both calls target an existing route.
            await m_routeService.UpdateRoute(robotID, id, route.Name, route.Description);
            // An absent ID, or one equal to the URL ID, leaves the ID unchanged.
            if (route.ID.HasValue && id != route.ID.Value) {
                await m_routeService.UpdateRouteID(robotID, id, route.ID.Value);
                // Reassigned so the final read finds the route under its new ID. For example, a
                // PATCH on route 3 with ID 7 returns route 7.
                id = route.ID.Value;
            }
            return new OkObjectResult(m_routeService.GetRoute(robotID, id));
        }

        /// <summary>
        /// Adds a new position to the specified route.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="id">The route identifier.</param>
        /// <param name="parameter">The parameter.</param>
        /// <returns>The new route node.</returns>
        [HttpPost("{id}/nodes")]
        public async Task<IActionResult> CreateRouteNode(int robotID, int id, [FromBody] RouteNodeRequest parameter)
        {
            // PositionID and Key must be present, since .Value throws InvalidOperationException on
            // null. A missing GenerateIntermediates counts as false.
            int newKey = await m_routeService.AddPositionToRoute(robotID, id, parameter.PositionID.Value, parameter.Key.Value, parameter.GenerateIntermediates.GetValueOrDefault());
            // The node key only exists after the insert, so the optional path is set in a second
            // call. A failure there leaves the node added without its path.
            if (parameter.Path != null) {
                await m_routeService.UpdateRouteNode(robotID, id, newKey, new RouteNodeModel() { Key = newKey, Path = parameter.Path });
            }
            // SingleOrDefault returns null if no node has the new key and throws if several do.
            return new OkObjectResult(
                m_routeService.GetRoute(robotID, id).Nodes.SingleOrDefault(node => node.Key == newKey)
            );
        }

        /// <summary>
        /// Updates the regions associated with the specified nodes of the specified route.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="id">The route identifier.</param>
        /// <param name="parameter">The parameter.</param>
        /// <returns>The updated route.</returns>
        [HttpPut("{id}/nodes/regions")]
        public async Task<IActionResult> UpdateRouteNodeRegions(int robotID, int id, [FromBody] UpdateRouteNodeRegionsRequest parameter)
        {
            // RegionId is nullable and passed through unchanged. The whole route is returned so
            // the client sees every node's region.
            await m_routeService.UpdateRouteNodeRegions(robotID, id, parameter.RegionId, parameter.RouteNodeKeys);
            return new OkObjectResult(m_routeService.GetRoute(robotID, id));
        }

        /// <summary>
        /// Removes the position from the specified route.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="id">The route identifier.</param>
        /// <param name="key">The key.</param>
        /// <returns>The updated route.</returns>
        [HttpDelete("{id}/nodes/{key}")]
        public async Task<IActionResult> DeleteRouteNode(int robotID, int id, int key)
        {
            await m_routeService.RemovePosition(robotID, id, key);
            return new OkObjectResult(m_routeService.GetRoute(robotID, id));
        }

        /// <summary>
        /// Updates the route node intermediate path.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="id">The route identifier.</param>
        /// <param name="key">The key.</param>
        /// <param name="routeNodeModel">The route node model.</param>
        /// <returns></returns>
        [HttpPatch("{id}/nodes/{key}")]
        public async Task<IActionResult> UpdateRouteNode(int robotID, int id, int key, [FromBody]RouteNodeModel routeNodeModel)
        {
            // The key in the body must equal the key in the URL, and a path is required. Otherwise
            // the response is 400 with no body.
            if (routeNodeModel.Key != key || routeNodeModel.Path == null) {
                return BadRequest();
            }

            await m_routeService.UpdateRouteNode(robotID, id, key, routeNodeModel);
            return Ok();
        }

        /// <summary>
        /// Moves to route node.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="id">The route identifier.</param>
        /// <param name="key">The key.</param>
        /// <param name="parameter">The parameter.</param>
        /// <returns>Whether the operation was successful.</returns>
        [HttpPost("{id}/nodes/{key}/move")]
        public async Task<IActionResult> MoveToRouteNode(int robotID, int id, int key, [FromBody] MoveToNodeRequest parameter)
        {
            try {
                // Directly must be present. UseSafetyPositions is read, and so required, only for
                // a direct move.
                if (parameter.Directly.Value) {
                    await m_routeService.MoveDirectlyToPosition(
                        robotID,
                        id,
                        key,
                        parameter.UseSafetyPositions.Value
                    );
                } else {
                    await m_routeService.MoveToPosition(robotID, id, key);
                }
            } catch (RobotException ex) when (ex is RobotNotConnectedException || ex is UserOperationNotAllowedException) {
                // Only a disconnected robot or a refused operation becomes 405 here, unlike the
                // 400 CreateRoute uses for a refusal. Other exceptions propagate.
                return StatusCode(405, new ExceptionResponse(ex));
            }
            return Ok();
        }

        /// <summary>
        /// Assigns a position (and route node) to the robot's current location.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="id">The route identifier.</param>
        /// <param name="parameter">The parameter.</param>
        /// <returns>Whether the operation was successful.</returns>
        [HttpPost("{id}/assignrobotlocation")]
        public async Task<IActionResult> AssignRobotLocation(int robotID, int id, [FromBody] Models.Requests.AssignRobotLocationRequest parameter)
        {
            // The service takes the position ID before the route ID, the reverse of this method's
            // parameter order.
            await m_routeService.AssignRobotLocation(robotID, parameter.PositionID, id, parameter.Key);
            return Ok();
        }
    }
}
