using System.Collections.Generic;
using System.Threading.Tasks;
using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Provides facilities to access and manage the groups of a robot.
    /// </summary>
    public interface IGroupsService
    {
        /// <summary>
        /// Gets all groups of the robot with the given ID.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        ICollection<GroupModel> GetGroups(int robotID);

        /// <summary>
        /// Gets a specific group
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="id">The group's ID</param>
        ///<returns>The group</returns>
        GroupModel GetGroup(int robotID, int id);

        /// <summary>
        /// Creates a new group.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="group">The group.</param>
        Task<int> CreateGroup(int robotID, GroupModel group);

        /// <summary>
        /// Updates an existing group.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="id">The group ID</param>
        /// <param name="group">The group.</param>
        void UpdateGroup(int robotID, int id, GroupModel group);

        /// <summary>
        /// Deletes an existing group with the given ID.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="id">The group ID.</param>
        Task DeleteGroup(int robotID, int id);
    }
}
