using System.Collections.Generic;
using System.Threading.Tasks;
using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Provides facilities to access and manage a robot's saved positions.
    /// </summary>
    public interface IPositionsService
    {
        /// <summary>
        /// Gets the positions of the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <returns>The positions of the robot.</returns>
        IEnumerable<PositionModel> GetPositions(int robotID);

        /// <summary>
        /// Gets the position with the specified identifier of the specified robot.
        /// </summary>
        /// <param name="positionID">The position identifier.</param>
        /// <param name="robotID">The robot identifier.</param>
        /// <returns>The position.</returns>
        PositionModel GetPosition(int positionID, int robotID);

        /// <summary>
        /// Creates a position on the specified robot.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="position">The position.</param>
        Task<int> CreatePosition(int robotID, PositionModel position);

        /// <summary>
        /// Updates the position with the specified identifier of the 
        /// specified robot with the details given by the supplied
        /// position.
        /// </summary>
        /// <param name="positionID">The position identifier.</param>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="position">The position.</param>
        Task UpdatePosition(int positionID, int robotID, PositionModel position);

        /// <summary>
        /// Updates the ID of the position with the specified old identifier
        /// of the specified robot to the new ID.
        /// </summary>
        /// <param name="robotID">The robot identifier.</param>
        /// <param name="oldID">The old identifier.</param>
        /// <param name="newID">The new identifier.</param>
        Task UpdatePositionID(int robotID, int oldID, int newID);

        /// <summary>
        /// Deletes the position with the specified identifier of the specified robot.
        /// </summary>
        /// <param name="positionID">The position identifier.</param>
        /// <param name="robotID">The robot identifier.</param>
        Task DeletePosition(int positionID, int robotID);
    }
}
