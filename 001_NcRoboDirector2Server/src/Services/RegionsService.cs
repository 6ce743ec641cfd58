/*
 * Passes region requests to the injected IRoboDirectorCore and turns core Region objects into
 * RegionModel. These calls take no robot ID. Only the name goes inward, plus the ID on update. On
 * the way out, RobotID is turned into a nullable value.
 */
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Class that provides functionality to host regions. 
    /// Meant for usecase of Server controller communication with user.
    /// </summary>
    public class RegionsService : IRegionsService
    {
        private readonly IRoboDirectorCore m_roboDirectorCore;

        /// <inheritdoc/>
        public RegionsService(IRoboDirectorCore roboDirectorCore)
        {
            m_roboDirectorCore = roboDirectorCore;
        }
        /// <inheritdoc/>
        public async Task<int> CreateRegion(Models.RegionModel region)
        {
            // Only Name is sent. Any ID or RobotID in the model is ignored, and the core's int
            // result is returned.
            return await m_roboDirectorCore.CreateRegion(region.Name);
        }

        /// <inheritdoc/>
        public async Task DeleteRegion(int id)
        {
            await m_roboDirectorCore.DeleteRegion(id);
        }

        /// <inheritdoc/>
        public RegionModel GetRegion(int id)
        {
            return ConvertToRegionModel(m_roboDirectorCore.GetRegion(id));
        }
        /// <inheritdoc/>
        public IList<RegionModel> GetRegions()
        {
            return m_roboDirectorCore.GetRegions().Select(region =>
            {
                return ConvertToRegionModel(region);
            }).ToList();
        }
        /// <inheritdoc/>
        public async Task UpdateRegion(Models.RegionModel region)
        {
            // ID must be set, because .Value on a null ID throws InvalidOperationException before
            // the core is called.
            await m_roboDirectorCore.UpdateRegionName(region.ID.Value, region.Name);
        }
        private RegionModel ConvertToRegionModel(Region region)
        {
            RegionModel regionModel = new RegionModel()
            {
                ID = region.ID,
                Name = region.Name
            };

            // A core RobotID equal to ID_NOT_SET becomes null, so clients see null instead of that
            // value.
            regionModel.RobotID = region.RobotID == Configuration.ID_NOT_SET ? (int?)null : region.RobotID;

            return regionModel;
        }
    }
}
