using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NcRoboDirector2.Core;
using NcRoboDirector2.Launcher;
using NcRoboDirector2.Server.Filters;
using NcRoboDirector2.Server.Models;
using NcRoboDirector2.Server.Models.Requests;
using NcRoboDirector2.Server.Requests;
using NcRoboDirector2.Server.Services;

namespace NcRoboDirector2.Server.Controllers
{
    /// <summary>
    /// Rest API-Controller for Robots.
    /// </summary>
    [Route("api/robots")]
    [ApiController]
    [Authorize]
    [RobotNotFoundExceptionFilter]
    public class RobotController : ControllerBase
    {
        #region private fields

        private IRobotService m_robotService;

        #endregion private fields

        #region constructor

        /// <summary>
        /// Constructor for Robot Controller.
        /// </summary>
        /// <param name="robotService">The robot service.</param>
        public RobotController(IRobotService robotService)
        {
            m_robotService = robotService;
        }

        #endregion constructor

        #region public method

        /// <summary>
        /// Creates a robot.
        /// </summary>
        /// <param name="parameter">The <see cref="RobotConnectionParameter"/> for this robot.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost]
        public async Task<IActionResult> CreateRobot([FromBody] RobotConnectionParameter parameter)
        {
            try
            {
                // Creation and read-back share one try, but only an occupied connection maps to
                // 400; other exceptions go to the filters.
                var id = await m_robotService.CreateRobot(parameter);
                var singleRobot = m_robotService.GetRobot(id);
                return CreatedAtRoute("Robot_Model", new { id }, singleRobot);
            }
            catch (RobotConnectionOccupiedException err)
            {
                return BadRequest(new ExceptionResponse(err));
            }
        }

        /// <summary>
        /// Gets all robots.
        /// </summary>
        /// <returns>Http statuscode.</returns>
        [HttpGet("")]
        [AllowAnonymous]
        public IActionResult GetRobots()
        {
            // Each robot is fetched one by one, so a robot removed between the ID list and its
            // fetch can make the whole request fail through the not-found filter.
            List<RobotModel> models = new List<RobotModel>() { };
            var ids = m_robotService.GetRobotIDs();
            foreach (var id in ids)
            {
                models.Add(m_robotService.GetRobot(id));
            }
            // With no robots, this returns an empty array, not 404.
            return Ok(models.ToArray());
        }

        /// <summary>
        /// Gets a single robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpGet("{id}", Name = "Robot_Model")]
        [AllowAnonymous]
        public IActionResult GetRobot(int id)
        {
            return Ok(m_robotService.GetRobot(id));
        }

        /// <summary>
        /// Gets all properties from a single robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpGet("{id}/properties")]
        [AllowAnonymous]
        public IActionResult GetRobotProperties(int id)
        {
            return Ok(m_robotService.GetRobotProperties(id));
        }

        /// <summary>
        /// Gets combined status from a single robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>The <see cref="RobotStatus"/>.</returns>
        [HttpGet("{id}/status")]
        [AllowAnonymous]
        public IActionResult GetStatus(int id)
        {
            return Ok(m_robotService.GetRobotStatus(id));
        }

        /// <summary>
        /// Gets control state from a single robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpGet("{id}/controlstate")]
        [AllowAnonymous]
        public IActionResult GetControlState(int id)
        {
            return Ok(m_robotService.GetRobotControlState(id));
        }

        /// <summary>
        /// Gets connection status from a single robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>The <see cref="ConnectionStatus"/>.</returns>
        [HttpGet("{id}/connectionstatus")]
        [AllowAnonymous]
        public IActionResult GetConnectionStatus(int id)
        {
            // The status is sent as its enum name string, not as a number, whatever the JSON enum
            // settings are.
            return Ok(m_robotService.GetConnectionStatus(id).ToString());
        }

        /// <summary>
        /// Gets execution status from a single robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpGet("{id}/executionstatus")]
        [AllowAnonymous]
        public IActionResult GetExecutionStatus(int id)
        {
            return Ok(m_robotService.GetExecutionStatus(id));
        }

        /// <summary>
        /// Gets the custom description from a single robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>A <see cref="DescriptionRequest"/> with the custom description.</returns>
        [HttpGet("{id}/description")]
        [AllowAnonymous]
        public IActionResult GetDescription(int id)
        {
            // The description is wrapped in the same request type used for setting it, so reading
            // and writing share one JSON shape.
            return Ok(new DescriptionRequest() { Description = m_robotService.GetRobotDescription(id)});
        }

        /// <summary>
        /// Sets the custom description for single robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <param name="descriptionParameter">A <see cref="DescriptionRequest"/> with the new descritpion.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost("{id}/description")]
        public IActionResult SetDescription(int id, [FromBody] DescriptionRequest descriptionParameter)
        {
            m_robotService.SetRobotDescription(id, descriptionParameter.Description);
            return Ok();
        }

        /// <summary>
        /// Deletes a robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteRobot(int id)
        {
            await m_robotService.DeleteRobot(id);
            return Ok();
        }

        /// <summary>
        /// Starts the connection process for a robot. Robot only shows connected after the process has been completed.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost("{id}/connect")]
        public async Task<IActionResult> ConnectRobot(int id)
        {
            try
            {
                // Per the summary, completing this call does not mean the robot is connected yet;
                // the returned model can still show the state before the connection.
                await m_robotService.ConnectRobot(id);
                return Ok(m_robotService.GetRobot(id));
            }
            catch (Exception e) when (e is RobotConnectionOccupiedException or RobotConnectionException)
            { 
                return StatusCode(StatusCodes.Status400BadRequest, new ExceptionResponse(e));
            }
        }

        /// <summary>
        /// Disconnects a robot. Robot process will be deleted and tried to shutdown gracfully, if possible.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost("{id}/disconnect")]
        public async Task<IActionResult> DisconnectRobot(int id)
        {
            try
            {
                await m_robotService.DisconnectRobot(id);
                return Ok(m_robotService.GetRobot(id));
            }
            catch (Exception e) when (e is InvalidConnectionException or RobotConnectionException)
            {
                return StatusCode(StatusCodes.Status400BadRequest, new ExceptionResponse(e));
            }
        }


        /// <summary>
        /// Starts a robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost("{id}/start")]
        public async Task<IActionResult> StartRobot(int id)
        {
            try
            { 
                await m_robotService.StartRobot(id);
                return Ok();
            }
            catch(RobotNotConnectedException ex)
            {
                // 405 here means "not allowed in the robot's current state", namely not connected,
                // and not an HTTP verb mismatch.
                return StatusCode(StatusCodes.Status405MethodNotAllowed, new ExceptionResponse(ex));
            }
        }

        /// <summary>
        /// Stops a robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost("{id}/stop")]
        public async Task<IActionResult> StopRobot(int id)
        {
            try
            {
                await m_robotService.StopRobot(id);
                return Ok();
            }
            catch (RobotNotConnectedException ex)
            {
                return StatusCode(StatusCodes.Status405MethodNotAllowed, new ExceptionResponse(ex));
            }
        }

        /// <summary>
        /// Return current Location of the robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpGet("{id}/location")]
        [AllowAnonymous]
        public IActionResult GetCurrentLocation(int id)
        {
            return Ok(m_robotService.GetCurrentLocation(id));
        }

        /// <summary>
        /// Moves a robot to a defined position. Movement has to be started by robot manually. 
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <param name="moveToPositionParameter">The <see cref="MoveToPositionRequest"/>.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost("{id}/move")]
        public async Task<IActionResult> MoveToPosition(int id, [FromBody] MoveToPositionRequest moveToPositionParameter)
        {
            try
            {
                // The nullable PositionID is cast straight to int, so a body without it throws
                // InvalidOperationException instead of giving 400. Returns 202 because movement
                // still has to be started on the robot itself.
                await m_robotService.MoveToPosition(id, (int)moveToPositionParameter.PositionID, moveToPositionParameter.UseSafetyPosition);
                return Accepted();
            }
            catch (Exception err) when (err is RobotNotConnectedException or UserOperationNotAllowedException)
            {
                return StatusCode(StatusCodes.Status405MethodNotAllowed, new ExceptionResponse(err));
            }
        }

        /// <summary>
        /// Move a single TCP-Axis on robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <param name="jogRobotParameter">The <see cref="JogTcpParameter"/>.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost("{id}/jogtcp")]
        public async Task<IActionResult> JogTcp(int id, [FromBody] JogTcpParameter jogRobotParameter)
        {
            try
            {
                // The raw request values are cast to the enums without a range check, so
                // out-of-range numbers reach the service unchanged.
                await m_robotService.JogTcp(id, (TcpAxis)jogRobotParameter.Axis, (Direction)jogRobotParameter.Direction);
                return Accepted();
            }
            catch (Exception err) when (err is RobotNotConnectedException or UserOperationNotAllowedException)
            {
                return StatusCode(StatusCodes.Status405MethodNotAllowed, new ExceptionResponse(err));
            }
        }

        /// <summary>
        /// Move a single joint on robot.
        /// </summary>
        /// <remarks>
        /// Using a SCARA Robot: Joint 1, 2 and 4 are available.
        /// </remarks>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <param name="jogRobotParameter">The <see cref="JogJointParameter"/>.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost]
        [Route("{id}/jogjoint")]
        public async Task<IActionResult> JogJoint(int id, [FromBody] JogJointParameter jogRobotParameter)
        {
            try
            {
                // Which joints are valid depends on the robot type, for example joints 1, 2 and 4
                // on a SCARA robot; the index is not checked here.
                await m_robotService.JogJoint(id, (int)jogRobotParameter.JointIndex, (Direction)jogRobotParameter.Direction);
                return Accepted();
            }
            catch (Exception err) when (err is RobotNotConnectedException or UserOperationNotAllowedException)
            {
                return StatusCode(StatusCodes.Status405MethodNotAllowed, new ExceptionResponse(err));
            }
        }

        /// <summary>
        /// Sets the relative speed of a single robot. Can be overwritten by the robot manually.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <param name="parameter">The <see cref="RelativeSpeedRequest"/>.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost()]
        [Route("{id}/relativespeed")]
        public async Task<IActionResult> SetRelativeSpeed(int id, [FromBody] RelativeSpeedRequest parameter)
        {
            try
            {
                // The robot can later override this speed manually, so a later read may not show
                // the value set here.
                await m_robotService.SetRelativeSpeed(id, (int)parameter.RelativeSpeed);
                return Ok();
            }
            catch (RobotNotConnectedException ex)
            {
                return StatusCode(StatusCodes.Status405MethodNotAllowed, new ExceptionResponse(ex));
            }
        }

        /// <summary>
        /// Sets the connection paramters for a single robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <param name="robotConnectionParameter">The <see cref="RobotConnectionParameter"/>.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost()]
        [Route("{id}/connection")]
        public async Task<IActionResult> SetConnection(int id, [FromBody] RobotConnectionParameter robotConnectionParameter)
        {
            // No exception is mapped here, so failures reach the filters or the framework.
            await m_robotService.SetConnectionParameter(id, robotConnectionParameter);
            return Ok();
        }

        /// <summary>
        /// Gets the connection paramters for a single robot.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <returns>The <see cref="RobotConnectionParameter"/>.</returns>
        [HttpGet]
        [AllowAnonymous]
        [Route("{id}/connection")]
        public IActionResult GetConnection(int id)
        {
            return Ok(m_robotService.GetConnectionParameter(id));
        }

        /// <summary>
        /// Starts a check if the robot is at list of given positions.
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <param name="positionIDs">A list if position IDs.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost()]
        [Route("{id}/startpositionscheck")]
        public async Task<IActionResult> StartPostitionsCheck(int id, [FromBody] int[] positionIDs)
        {
            // Returns 202 because this only starts the check; an empty array is passed on
            // unchanged.
            await m_robotService.StartPositionsCheck(id, positionIDs);
            return Accepted();
        }

        /// <summary>
        /// Assigns the robots current position to a teached position. 
        /// </summary>
        /// <param name="id">The <see cref="RobotModel"/> ID.</param>
        /// <param name="parameter">The <see cref="AssignRobotLocationRequest"/>.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost]
        [Route("{id}/assignrobotlocation")]
        public async Task<IActionResult> AssignRobotLocation(int id, [FromBody] AssignRobotLocationRequest parameter)
        {
            // Stores the robot's present location into the given taught position.
            await m_robotService.AssignRobotLocation(id, parameter.PositionID);
            return Ok();
        }
        #endregion public method
    }
}
