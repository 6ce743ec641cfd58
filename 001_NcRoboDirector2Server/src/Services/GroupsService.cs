/*
 * Passes group requests for one robot to the injected IRoboDirectorCore, converting between the
 * server's GroupModel and the core Group type. Incoming models go through ConvertToGroup, which
 * puts defaults in place of a missing ID, Name or Description. Outgoing core groups go through
 * ConvertToGroupModel. The service keeps no state besides the core reference, so its calls can
 * come in any order.
 */
using NcRoboDirector2.Core;
using NcRoboDirector2.Core.RoutePlanning.Definition;
using NcRoboDirector2.Server.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Class that provides functionality to host groups. 
    /// Meant for usecase of Server controller communication with user.
    /// </summary>
    public class GroupsService : IGroupsService

    {
        /// <summary>
        /// This is the only state, and every method forwards through it, so a null core makes every
        /// call throw NullReferenceException.
        /// </summary>
        private IRoboDirectorCore m_roboDirectorCore;
        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="roboDirectorCore"></param>
        public GroupsService(IRoboDirectorCore roboDirectorCore)
        {
            m_roboDirectorCore = roboDirectorCore;
        }
        /// <inheritdoc/>
        public async Task<int> CreateGroup(int robotID, GroupModel groupModel)
        {
            Group group = ConvertToGroup(groupModel);
            // The ID is forced to ID_NOT_SET after conversion, so any ID the caller put in the
            // model is ignored on create. The int the core returns is passed back unchanged.
            group.ID = Configuration.ID_NOT_SET;
            return await m_roboDirectorCore.CreateGroup(robotID, group);
        }
        /// <inheritdoc/>
        public async Task DeleteGroup(int robotID, int id)
        {
            await m_roboDirectorCore.DeleteGroup(robotID, id);
        }
        /// <inheritdoc/>
        public ICollection<GroupModel> GetGroups(int robotID)
        {
            ICollection<Group> groups = m_roboDirectorCore.GetGroups(robotID);

            // A null from the core is treated as no groups, so the caller gets an empty collection
            // instead of null.
            if (groups == null)
            {
                groups = new List<Group>();
            }

            ICollection<GroupModel> groupModels = new Collection<GroupModel>();

            foreach (Group group in groups)
            {
                groupModels.Add(ConvertToGroupModel(group));
            }

            return groupModels;
        }
        /// <inheritdoc/>
        public GroupModel GetGroup(int robotID, int id)
        {
            return ConvertToGroupModel(m_roboDirectorCore.GetGroup(robotID, id));
        }
        /// <inheritdoc/>
        public void UpdateGroup(int robotID, int id, GroupModel groupModel)
        {
            // The ID from the argument replaces whatever ID the body carried, and it is written
            // into the caller's own model object.
            groupModel.ID = id;
            Group newGroup = ConvertToGroup(groupModel);
            m_roboDirectorCore.UpdateGroup(robotID, newGroup);
        }
        /// <summary>
        /// Rejects a null model with ArgumentNullException. A null ID becomes ID_NOT_SET, and a
        /// null Name or Description becomes an empty string, so the core gets no null text from
        /// here.
        /// </summary>
        private Group ConvertToGroup(GroupModel groupModel)
        {
            if (groupModel == null)
            {
                throw new ArgumentNullException();
            }

            Group group = new Group
            {
                ID = groupModel.ID ?? Configuration.ID_NOT_SET,
                Description = groupModel.Description ?? string.Empty,
                Name = groupModel.Name ?? string.Empty
            };

            return group;
        }
        /// <summary>
        /// Copies the three fields one to one and fills in no defaults, so nulls from the core pass
        /// through.
        /// </summary>
        private GroupModel ConvertToGroupModel(Group group)
        {
            return new GroupModel
            {
                ID = group.ID,
                Name = group.Name,
                Description = group.Description
            };
        }
    }
}
