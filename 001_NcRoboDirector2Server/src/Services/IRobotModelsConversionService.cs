using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Provides facilities to convert robot core models to server models.
    /// </summary>
    public interface IRobotModelsConversionService
    {
        /// <summary>
        /// Converts the given position information to a coordinate model.
        /// </summary>
        /// <param name="positionInfo">The position information.</param>
        /// <returns>The coordinate model.</returns>
        CoordinateModel ConvertToCoordinateModel(PositionInfo positionInfo);

        /// <summary>
        /// Converts the given TCP axis and the given direction.
        /// </summary>
        /// <param name="axis">The axis.</param>
        /// <param name="direction">The direction.</param>
        ToolMovementInfo ConvertToToolMovementInfo(TcpAxis axis, Direction direction);

        /// <summary>
        /// Converts the given joint index and the given direction.
        /// </summary>
        /// <param name="jointIndex">The joint index.</param>
        /// <param name="direction">The direction.</param>
        JointMovementInfo ConvertToJointMovementInfo(int jointIndex, Direction direction);

        /// <summary>
        /// Converts the given location info.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <param name="position">The position.</param>
        LocationModel ConvertToLocationModel(Location location, PositionModel position);

        /// <summary>
        /// Converts the given joint.
        /// </summary>
        /// <param name="joint">The joint.</param>
        JointModel ConvertToJointModel(JointData joint);

        /// <summary>
        /// Converts the given robot status.
        /// </summary>
        /// <param name="robotStatus">The robot status.</param>
        RobotStatusModel ConvertToRobotStatus(RobotStatus robotStatus);

        /// <summary>
        /// Converts the given robot type description.
        /// </summary>
        /// <param name="robotTypeDescription">The robot type description.</param>
        RobotProperties ConvertToRobotProperties(IRobotTypeDescription robotTypeDescription);
    }
}
