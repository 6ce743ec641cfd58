using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Filters;
using NcRoboDirector2.Server.Models;
using NcRoboDirector2.Server.Services;

namespace NcRoboDirector2.Server.Controllers
{
    /// <summary>
    /// Rest API-Controller for Positions.
    /// </summary>
    [Route("api/robots/{robotID}/positions")]
    [ApiController]
    [Authorize]
    [PositionNotFoundExceptionFilter]
    [RobotNotFoundExceptionFilter]
    [ArgumentExceptionFilter]
    public class PositionsController : ControllerBase
    {
        #region private fields

        private IPositionsService m_positionsService;

        #endregion private fields

        #region constructor

        /// <summary>
        /// Constructor for PositionsController.
        /// </summary>
        /// <param name="positionsService">The positions service.</param>
        public PositionsController(IPositionsService positionsService)
        {
            m_positionsService = positionsService;
        }

        #endregion constructor

        #region public method

        /// <summary>
        /// Gets all Positions.
        /// </summary>
        /// <param name="robotID">Current RobotID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpGet]
        [AllowAnonymous]
        public IActionResult GetPositions(int robotID)
        {
            return Ok(m_positionsService.GetPositions(robotID));
        }

        
        /// <summary>
        /// Gets a single Position.
        /// </summary>
        /// <param name="id">The <see cref="PositionModel"/> ID.</param>
        /// <param name="robotID">Current RobotID.</param>
        /// <returns>The <see cref="PositionModel"/>.</returns>
        [HttpGet("{id}", Name = "Position_Model")]
        [AllowAnonymous]
        public IActionResult GetPosition(int id, int robotID)
        {
            // The service takes the position ID first and the robot ID second, the reverse of the
            // groups service; keep this order when editing calls.
            return Ok(m_positionsService.GetPosition(id, robotID));
        }

        /// <summary>
        /// Creates a new Position.
        /// </summary>
        /// <param name="robotID">Current RobotID.</param>
        /// <param name="position">The <see cref="PositionModel"/> .</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost]
        public async Task<IActionResult> CreatePosition(int robotID, [FromBody] PositionModel position)
        {
            // Creation runs outside the try, so its exceptions are left to the class filters, such
            // as the argument filter.
            var id = await m_positionsService.CreatePosition(robotID, position);
            try
            { 
                var singleModel = m_positionsService.GetPosition(id, robotID);
                // Route values must match the template of the "Position_Model" route, which needs
                // both id and robotID.
                return CreatedAtRoute("Position_Model", new { id, robotID }, singleModel);
            }
            catch (RobotException errex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, new ExceptionResponse(errex));
            }
        }

        /// <summary>
        /// Updates a Position.
        /// </summary>
        /// <param name="id">The <see cref="PositionModel"/> ID.</param>
        /// <param name="robotID">Current RobotID.</param>
        /// <param name="position">The <see cref="PositionModel"/>.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPatch("{id}")]
        public async Task<IActionResult> UpdatePosition(int id, int robotID, [FromBody] PositionModel position)
        {
            // The other fields are updated under the old ID first; changing the ID afterwards
            // means the first call still finds the position by the ID in the route.
            await m_positionsService.UpdatePosition(id, robotID, position);

            //ID changed?
            if (position.ID != null && id != position.ID)
            {
                // After the ID changes, the local id is switched to the new value so the read-back
                // below finds the position under its new key. For example, route 5 and body ID 7
                // return position 7.
                await m_positionsService.UpdatePositionID(robotID, id, (int)position.ID);
                id = (int)position.ID;
            }

            try
            {
                // If the read-back throws a RobotException, the update and any ID change have
                // already been applied, and the client gets a 500.
                return Ok(m_positionsService.GetPosition(id, robotID));
            }
            catch (RobotException errex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, new ExceptionResponse(errex));
            }
        }

        /// <summary>
        /// Deletes a Position.
        /// </summary>
        /// <param name="id">The <see cref="PositionModel"/> ID.</param>
        /// <param name="robotID">Current RobotID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeletePosition(int id, int robotID)
        {
            await m_positionsService.DeletePosition(id, robotID);
            return Ok();
        }

        #endregion public method
    }
}
