/*
 * Passes position requests for a robot to the injected IRoboDirectorCore, converting between the
 * server's PositionModel and the core Position. Incoming models go through
 * ConvertFromPositionModel, which maps nullable IDs to ID_NOT_SET, a missing type to Regular, and
 * the flat TCP fields into a six-element tool-space array. Outgoing positions go through
 * ConvertToPositionModel, which reverses that mapping and adds the route and safety reference
 * lists. Where a public method takes positionID before robotID, the core call puts robotID first,
 * so the order is swapped when forwarding.
 */
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Class that provides functionality to host positions. 
    /// <para>
    /// Meant for usecase of Server controller communication with user.
    /// </para>
    /// </summary>
    public class PositionsService : IPositionsService
    {
        /// <summary>
        /// The only state. Every method forwards through this core reference.
        /// </summary>
        private IRoboDirectorCore m_roboDirectorCore;

        /// <inheritdoc/>
        public PositionsService(IRoboDirectorCore roboDirectorCore)
        {
            m_roboDirectorCore = roboDirectorCore;
        }
        /// <inheritdoc/>
        public async Task<int> CreatePosition(int robotID, PositionModel position)
        {
            // The ID in the model is kept, so a create carries whatever ID the caller sent, or
            // ID_NOT_SET when it was null.
            Position positionObject = ConvertFromPositionModel(position);

            return await m_roboDirectorCore.CreatePosition(robotID, positionObject);
        }
        /// <inheritdoc/>
        public async Task DeletePosition(int positionID, int robotID)
        {
            // The public order (positionID, robotID) is swapped here to the core's order (robotID,
            // positionID).
            await m_roboDirectorCore.DeletePosition(robotID, positionID);
        }
        /// <inheritdoc/>
        public PositionModel GetPosition(int positionID, int robotID)
        {
            Position newPos = m_roboDirectorCore.GetPosition(robotID, positionID);
            return ConvertToPositionModel(newPos);
        }
        /// <inheritdoc/>
        public IEnumerable<PositionModel> GetPositions(int robotID)
        {
            // Each core position is converted in the order the core returns it. The result is a
            // List even though the signature exposes only IEnumerable.
            ICollection<Position> allPositions = m_roboDirectorCore.GetPositions(robotID);
            ICollection<PositionModel> allPositionModels = new List<PositionModel>();

            foreach (Position position in allPositions)
            {
                allPositionModels.Add(ConvertToPositionModel(position));
            }

            return allPositionModels;
        }
        /// <inheritdoc/>
        public async Task UpdatePosition(int positionID, int robotID, PositionModel positionModel)
        {
            Position position = ConvertFromPositionModel(positionModel);
            // Set after conversion so that the argument ID overrides whatever
            // ConvertFromPositionModel took from the body, including ID_NOT_SET.
            position.ID = positionID;
            await m_roboDirectorCore.UpdatePosition(robotID, position);
        }
        /// <inheritdoc/>
        public async Task UpdatePositionID(int robotID, int oldID, int newID)
        {
            // Renumbering needs no model conversion, so the three IDs go straight to the core.
            await m_roboDirectorCore.UpdatePositionID(robotID, oldID, newID);
        }


        /// <summary>
        /// Core position types with no case here give the model a null Type instead of throwing.
        /// </summary>
        private PositionModel ConvertToPositionModel(Position position)
        {
            PositionType? convertedPoseType;

            switch (position.PositionType)
            {
                case Core.PositionType.Initial:
                    convertedPoseType = PositionType.Initial;
                    break;
                case Core.PositionType.Intermediate:
                    convertedPoseType = PositionType.Intermediate;
                    break;
                case Core.PositionType.IntermediateFromSafety:
                    convertedPoseType = PositionType.IntermediateFromSafety;
                    break;
                case Core.PositionType.Regular:
                    convertedPoseType = PositionType.Regular;
                    break;
                case Core.PositionType.Safety:
                    convertedPoseType = PositionType.Safety;
                    break;
                default:
                    convertedPoseType = null;
                    break;
            }

            // Coordinates stay null when the core has no PositionInfo. Otherwise tool-space
            // indices 0 to 2 become X, Y, Z and 3 to 5 become XRot, YRot, ZRot, so that array must
            // hold at least six values or IndexOutOfRangeException is thrown.
            CoordinateModel coordinates = null;
            if (position.PositionInfo != null)
            {
                coordinates = new CoordinateModel();
                coordinates.TcpCoordinates = new TcpCoordinateModel
                {
                    X = position.PositionInfo.CoordinatesToolSpace[0],
                    Y = position.PositionInfo.CoordinatesToolSpace[1],
                    Z = position.PositionInfo.CoordinatesToolSpace[2],
                    XRot = position.PositionInfo.CoordinatesToolSpace[3],
                    YRot = position.PositionInfo.CoordinatesToolSpace[4],
                    ZRot = position.PositionInfo.CoordinatesToolSpace[5]
                };
                // The joint array is assigned by reference, so the model and the core object share
                // the same array.
                coordinates.JointSpaceCoordinates = position.PositionInfo.CoordinatesJointSpace;
            }

            // SafetyID is exposed as SafetyPositionID, UsedInRouteIDs as RouteReferenceIDs and
            // UsedAsSafetyPositionIDs as SafetyReferenceIDs. The two reference lists only flow
            // outward, because ConvertFromPositionModel does not read them.
            PositionModel positionModel = new PositionModel
            {
                ID = position.ID,
                Coordinates = coordinates,
                GroupID = position.GroupID,
                Name = position.Name,
                Type = convertedPoseType,
                SafetyPositionID = position.SafetyID,
                RouteReferenceIDs = position.UsedInRouteIDs,
                SafetyReferenceIDs = position.UsedAsSafetyPositionIDs
            };
            
            return positionModel;
        }
        /// <summary>
        /// Throws ArgumentNullException for a null model. Each null ID maps to ID_NOT_SET: a model
        /// with ID 5 and null GroupID and SafetyPositionID yields ID 5 with GroupID and SafetyID
        /// both ID_NOT_SET.
        /// </summary>
        private Position ConvertFromPositionModel(PositionModel positionModel)
        {
            if (positionModel == null)
            {
                throw new ArgumentNullException();
            }

            int safetyPositionID = positionModel.SafetyPositionID ?? Configuration.ID_NOT_SET;
            int id = positionModel.ID ?? Configuration.ID_NOT_SET;
            int groupID = positionModel.GroupID ?? Configuration.ID_NOT_SET;

            Core.PositionType convertedPositionType;
            // A missing Type falls to Regular.
            switch (positionModel.Type)
            {
                case PositionType.Initial:
                    convertedPositionType = Core.PositionType.Initial;
                    break;
                case PositionType.Intermediate:
                    convertedPositionType = Core.PositionType.Intermediate;
                    break;
                case PositionType.IntermediateFromSafety:
                    convertedPositionType = Core.PositionType.IntermediateFromSafety;
                    break;
                case PositionType.Regular:
                    convertedPositionType = Core.PositionType.Regular;
                    break;
                case PositionType.Safety:
                    convertedPositionType = Core.PositionType.Safety;
                    break;
                default:
                    // Besides a null Type, any value outside the five listed cases also ends up as
                    // Regular here.
                    convertedPositionType = Core.PositionType.Regular;
                    break;
            }


            PositionInfo positionInfo = null;

            if (positionModel.Coordinates != null)
            {
                // A PositionInfo using LowestTcpDistance comparison is created whenever
                // Coordinates is present, even if both parts are null. A missing part leaves that
                // array as the PositionInfo constructor set it.
                positionInfo = new PositionInfo(PositionInfo.Comparison.LowestTcpDistance);

                if (positionModel.Coordinates.TcpCoordinates != null)
                {
                    // The order X, Y, Z, XRot, YRot, ZRot matches the indices read in
                    // ConvertToPositionModel, so a round trip keeps each value in its place.
                    positionInfo.CoordinatesToolSpace = new double[]
                    {
                        positionModel.Coordinates.TcpCoordinates.X,
                        positionModel.Coordinates.TcpCoordinates.Y,
                        positionModel.Coordinates.TcpCoordinates.Z,
                        positionModel.Coordinates.TcpCoordinates.XRot,
                        positionModel.Coordinates.TcpCoordinates.YRot,
                        positionModel.Coordinates.TcpCoordinates.ZRot
                    };
                }

                if (positionModel.Coordinates.JointSpaceCoordinates != null)
                {
                    positionInfo.CoordinatesJointSpace = positionModel.Coordinates.JointSpaceCoordinates;
                }
            }

            // Name goes through as it is, possibly null, unlike group names, which default to an
            // empty string.
            Position positionObject = new Position
            {
                ID = id,
                Name = positionModel.Name,
                GroupID = groupID,
                SafetyID = safetyPositionID,
                PositionInfo = positionInfo,
                PositionType = convertedPositionType
            };

            return positionObject;
        }
    }

}
