using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Filters;
using NcRoboDirector2.Server.Models;
using NcRoboDirector2.Server.Services;

namespace NcRoboDirector2.Server.Controllers
{
    /// <summary>
    /// Rest API-Controller for Groups.
    /// </summary>
    [Route("api/robots/{robotID}/groups")]
    [ApiController]
    [Authorize]
    [GroupNotFoundExceptionFilter]
    [RobotNotFoundExceptionFilter]
    public class GroupsController : ControllerBase
    {
        #region private fields

        private IGroupsService m_groupsService;
        #endregion private fields

        #region constructor

        /// <summary>
        /// Constructor for GroupsController.
        /// </summary>
        /// <param name="groupsService">The groups service.</param>
        public GroupsController(IGroupsService groupsService)
        {
            m_groupsService = groupsService;
        }

        #endregion constructor 

        #region public method

        /// <summary>
        /// Gets all Groups.
        /// </summary>
        /// <param name="robotID">Current RobotID.</param>
        /// <returns>All <see cref="GroupModel"/>s.</returns>
        [HttpGet]
        [AllowAnonymous]
        public IActionResult GetGroups(int robotID)
        {
            // Open to anonymous callers, unlike the write endpoints, which need an authenticated
            // user through the class-level Authorize.
            return Ok(m_groupsService.GetGroups(robotID));
        }

        /// <summary>
        /// Creates a new Group.
        /// </summary>
        /// <param name="robotID">Current RobotID.</param>
        /// <param name="group">The <see cref="GroupModel"/>.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost]
        public async Task<IActionResult> CreateGroup(int robotID, [FromBody] GroupModel group)
        {
            // The group is created before the try, so an exception from creation is not caught
            // here and reaches the class filters or the framework.
            var id = await m_groupsService.CreateGroup(robotID, group);

            try
            {
                // The created group is read back so the response carries its stored state; if this
                // read throws a RobotException the group still exists, and the client gets a 500
                // instead of the created model.
                var groupCreated = m_groupsService.GetGroup(robotID, id);
                // The route name must match the Name on GetGroup; the anonymous object supplies
                // both route values, id and robotID, that the template needs.
                return CreatedAtRoute("Group_Model", new { id, robotID }, groupCreated);
            }
            catch (RobotException errex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, new ExceptionResponse(errex));
            }
        }

        /// <summary>
        /// Gets a single Group.
        /// </summary>
        /// <param name="id">The <see cref="GroupModel"/> ID.</param>
        /// <param name="robotID">Current RobotID.</param>
        /// <returns>The <see cref="GroupModel"/>.</returns>
        [HttpGet("{id}", Name = "Group_Model")]
        [AllowAnonymous]
        public IActionResult GetGroup(int id, int robotID)
        {
            return Ok(m_groupsService.GetGroup(robotID, id));
        }

        /// <summary>
        /// Updates a Group.
        /// </summary>
        /// <param name="id">The <see cref="GroupModel"/> ID.</param>
        /// <param name="robotID">Current RobotID.</param>
        /// <param name="group">The new <see cref="GroupModel"/> .</param>
        /// <returns>Http statuscode.</returns>
        [HttpPut("{id}")]
        public IActionResult UpdateGroup(int id, int robotID, [FromBody] GroupModel group)
        {
            // The update runs outside the try, so only the read-back below can turn a
            // RobotException into a 500.
            m_groupsService.UpdateGroup(robotID, id, group);

            try
            {
                // Returns the stored group after the update, not the request body, so the client
                // sees the values the service actually kept.
                return Ok(m_groupsService.GetGroup(robotID, id));
            }
            catch (RobotException errex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, new ExceptionResponse(errex));
            }
        }

        /// <summary>
        /// Deletes a Group.
        /// </summary>
        /// <param name="id">The <see cref="GroupModel"/> ID.</param>
        /// <param name="robotID">Current RobotID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteGroup(int id, int robotID)
        {
            // Returns 200 with no body; a missing group or robot reaches the class exception
            // filters.
            await m_groupsService.DeleteGroup(robotID, id);
            return Ok();
        }

        #endregion public method
    }
}
