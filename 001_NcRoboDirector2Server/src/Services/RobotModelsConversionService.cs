/*
 * Maps between core robot types and server models one call at a time, with no shared fields, so
 * its methods can be called in any order. Incoming jog requests become ToolMovementInfo or
 * JointMovementInfo. Outgoing position info, location, joint data, status and type description
 * become server models. ConvertToRobotStatus builds on ConvertToJointModel and
 * ConvertToCoordinateModel. Enum values outside the listed cases fall to defaults instead of
 * throwing, and location IDs equal to ID_NOT_SET become null.
 */
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Models;
using System;
using System.Linq;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Converts server-model classes to core model classes and vica versa.
    /// </summary>
    public class RobotModelsConversionService : IRobotModelsConversionService
    {

        /// <inheritdoc/>
        public CoordinateModel ConvertToCoordinateModel(PositionInfo positionInfo)
        {
            // TcpCoordinates is always allocated. With a null positionInfo the result still has a
            // TCP object whose six fields keep their defaults, and JointSpaceCoordinates stays
            // null.
            CoordinateModel coordinateModel = new CoordinateModel
            {
                TcpCoordinates = new TcpCoordinateModel()
            };

            if (positionInfo != null)
            {
                // The joint array is shared by reference with the core object, not copied.
                coordinateModel.JointSpaceCoordinates = positionInfo.CoordinatesJointSpace;

                // Tool-space indices 0 to 5 map to X, Y, Z, XRot, YRot, ZRot, so the array needs
                // at least six entries.
                coordinateModel.TcpCoordinates.X = positionInfo.CoordinatesToolSpace[0];
                coordinateModel.TcpCoordinates.Y = positionInfo.CoordinatesToolSpace[1];
                coordinateModel.TcpCoordinates.Z = positionInfo.CoordinatesToolSpace[2];
                coordinateModel.TcpCoordinates.XRot = positionInfo.CoordinatesToolSpace[3];
                coordinateModel.TcpCoordinates.YRot = positionInfo.CoordinatesToolSpace[4];
                coordinateModel.TcpCoordinates.ZRot = positionInfo.CoordinatesToolSpace[5];
            }

            return coordinateModel;
        }
        /// <inheritdoc/>
        public ToolMovementInfo ConvertToToolMovementInfo(TcpAxis axis, Direction direction)
        {
            // These starting values are the result for any axis or direction outside the listed
            // cases, because the default branches leave them unchanged.
            ToolMovement toolMovement = ToolMovement.TranslateX;
            ToolMovementInfo.ToolDirection toolDirection = ToolMovementInfo.ToolDirection.Positive;

            switch (axis)
            {
                case TcpAxis.X:
                    toolMovement = ToolMovement.TranslateX;
                    break;
                case TcpAxis.Y:
                    toolMovement = ToolMovement.TranslateY;
                    break;
                case TcpAxis.Z:
                    toolMovement = ToolMovement.TranslateZ;
                    break;
                case TcpAxis.RX:
                    toolMovement = ToolMovement.RotateX;
                    break;
                case TcpAxis.RY:
                    toolMovement = ToolMovement.RotateY;
                    break;
                case TcpAxis.RZ:
                    toolMovement = ToolMovement.RotateZ;
                    break;
                default:
                    break;
            }

            switch (direction)
            {
                case Direction.Positive:
                    toolDirection = ToolMovementInfo.ToolDirection.Positive;
                    break;
                case Direction.Negative:
                    toolDirection = ToolMovementInfo.ToolDirection.Negative;
                    break;
                default:
                    break;
            }

            return new ToolMovementInfo(toolMovement, toolDirection);
        }
        /// <inheritdoc/>
        public JointMovementInfo ConvertToJointMovementInfo(int jointIndex, Direction direction)
        {
            // Only Positive maps to Positive, and every other Direction value becomes Negative.
            // For example, an out-of-range direction gives Negative here, but stays Positive in
            // ConvertToToolMovementInfo.
            JointMovementInfo.JointDirection jointDirection = direction == Direction.Positive ?
                JointMovementInfo.JointDirection.Positive :
                JointMovementInfo.JointDirection.Negative;

            // jointIndex is passed through without any range check in this method.
            return new JointMovementInfo(jointIndex, jointDirection);
        }
        /// <inheritdoc/>
        public LocationModel ConvertToLocationModel(Location location, PositionModel position)
        {
            LocationModel locationModel = new LocationModel
            {
                Position = position
            };

            // ID_NOT_SET becomes null. A location with RouteID 3 and RouteNodeKey equal to
            // ID_NOT_SET gives RouteID 3 and a null RouteNodeKey.
            locationModel.RouteNodeKey = location.RouteNodeKey == Configuration.ID_NOT_SET ? (int?)null : location.RouteNodeKey;
            locationModel.RouteID = location.RouteID == Configuration.ID_NOT_SET ? (int?)null : location.RouteID;
            // The core's Safe flag is exposed as HasSafePath.
            locationModel.HasSafePath = location.Safe;
            return locationModel;
        }
        /// <inheritdoc/>
        public JointModel ConvertToJointModel(JointData joint)
        {
            // Renames MinLimit to LowerLimit and MaxLimit to UpperLimit. The other four fields
            // keep their names.
            return new JointModel()
            {
                LowerLimit = joint.MinLimit,
                UpperLimit = joint.MaxLimit,
                MaxAcceleration = joint.MaxAcceleration,
                MaxSpeed = joint.MaxSpeed,
                Position = joint.Position,
                Speed = joint.Speed
            };
        }
        /// <inheritdoc/>
        public RobotStatusModel ConvertToRobotStatus(RobotStatus robotStatus)
        {
            RobotStatusModel robotStatusModel = new RobotStatusModel();
            // Null modes stay null, and set modes are sent as their string form.
            robotStatusModel.RobotMode = robotStatus.RobotMode?.ToString();
            robotStatusModel.SafetyMode = robotStatus.SafetyMode?.ToString();
            robotStatusModel.RelativeSpeed = robotStatus.RelativeSpeed;
            // A null JointsData leaves Joints null, not an empty list. Otherwise each joint is
            // converted in order.
            robotStatusModel.Joints = robotStatus.JointsData?.Select(joint =>
            {
                JointModel jointModel = ConvertToJointModel(joint);
                return jointModel;
            }).ToList();
            // Position is never null, because ConvertToCoordinateModel always allocates a model,
            // even when PositionInfo is null.
            robotStatusModel.Position = ConvertToCoordinateModel(robotStatus.PositionInfo);
            robotStatusModel.ControllerVersion = robotStatus.ControllerVersion;
            return robotStatusModel;
        }
        /// <inheritdoc/>
        public RobotProperties ConvertToRobotProperties(IRobotTypeDescription robotTypeDescription)
        {
            // A null description gives a RobotProperties with all three properties null.
            return new RobotProperties
            {
                JointNames = robotTypeDescription?.JointNames,
                Type = robotTypeDescription?.TypeName.ToString(),
                Manufacturer = robotTypeDescription?.Producer
            };
        }

    }
}
