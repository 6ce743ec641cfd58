using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Filters;
using NcRoboDirector2.Server.Models;
using NcRoboDirector2.Server.Requests;
using NcRoboDirector2.Server.Services;

namespace NcRoboDirector2.Server.Controllers
{
    /// <summary>
    /// Rest API-Controller for Robot Specific Settings.
    /// </summary>
    [Route("api/robots/{id}/settings")]
    [ApiController]
    [Authorize]
    [RobotNotFoundExceptionFilter]
    public class RobotSettingsController : ControllerBase
    {
        #region private fields

        private IRobotSettingsService m_robotSettingsService;

        #endregion private fields

        #region constructor

        /// <summary>
        /// Constructor for RobotSettingsController.
        /// </summary>
        /// <param name="robotSettingsService">The robot settings service.</param>
        public RobotSettingsController(IRobotSettingsService robotSettingsService)
        {
            m_robotSettingsService = robotSettingsService;
        }

        #endregion constructor

        #region public methods

        /// <summary>
        /// Returns the current connection status of the intercom client.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>The <see cref="IntercomConnectionStatus"/>.</returns>
        [AllowAnonymous]
        [HttpGet("intercomconnectionstatus")]
        public IActionResult GetIntercomConnectionStatus(int id)
        {
            // The route segment here is named id, not robotID, because the class route uses {id}
            // for the robot.
            return Ok(m_robotSettingsService.GetIntercomConnectionStatus(id));
        }

        /// <summary>
        /// Starts the intercom server.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost("intercomstart")]
        public async Task<IActionResult> IntercomServerStart(int id)
        {
            try
            {
                // Return sits outside the try so only a successful start reaches Ok.
                await m_robotSettingsService.StartIntercomServer(id);
            }
            catch (Exception err) when (err is UserOperationNotAllowedException
                                         or InvalidLicenseException)
            {
                return new BadRequestObjectResult(new ExceptionResponse(err));
            }
            return Ok();
        }

        /// <summary>
        /// Stops the intercom server.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost("intercomstop")]
        public async Task<IActionResult> IntercomServerStop(int id)
        {
            // Stopping maps no exceptions, unlike starting.
            await m_robotSettingsService.StopIntercomServer(id);
            return Ok();
        }

        /// <summary>
        /// Returns the intercom server settings.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>The <see cref="IntercomServerSettings"/>.</returns>
        [AllowAnonymous]
        [HttpGet("intercom")]
        public IActionResult GetIntercomSettings(int id)
        {
            return Ok(m_robotSettingsService.GetIntercomServerSettings(id));
        }

        /// <summary>
        /// Sets the intercom server settings.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <param name="parameter">The <see cref="IntercomServerRequest"/>.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPut("intercom")]
        public async Task<IActionResult> SetIntercomSettings(int id, [FromBody] IntercomServerRequest parameter)
        {
            // Returns the settings as stored after the write, which may differ from the request.
            await m_robotSettingsService.SetIntercomServerSettings(id, parameter);
            return Ok(m_robotSettingsService.GetIntercomServerSettings(id));
        }

        /// <summary>
        /// Gets the intercom client count.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>The client count.</returns>
        [AllowAnonymous]
        [HttpGet("intercomclientcount")]
        public IActionResult GetIntercomClientCount(int id)
        {
            return Ok(m_robotSettingsService.GetIntercomClientCount(id));
        }

        /// <summary>
        /// Gets the intercom clients.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>The Intercom client IDs.</returns>
        [AllowAnonymous]
        [HttpGet("intercomclients")]
        public IActionResult GetIntercomClients(int id)
        {
            return Ok(m_robotSettingsService.GetIntercomClients(id));
        }

        /// <summary>
        /// Gets the movement settings.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>The <see cref="MovementSettings"/>.</returns>
        [AllowAnonymous]
        [HttpGet("movement")]
        public IActionResult GetMovementSettings(int id)
        {
            return Ok(m_robotSettingsService.GetMovementSettings(id));
        }

        /// <summary>
        /// Sets the movement settings.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <param name="movementSettings">The <see cref="MovementSettings"/>.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPut("movement")]
        public IActionResult SetMovementSettings(int id, [FromBody] MovementSettings movementSettings)
        {
            // Unlike the intercom setter, this call is synchronous; the read-back returns what the
            // service kept.
            m_robotSettingsService.SetMovementSettings(id, movementSettings);
            return Ok(m_robotSettingsService.GetMovementSettings(id));
        }

        #endregion public methods
    }
}
