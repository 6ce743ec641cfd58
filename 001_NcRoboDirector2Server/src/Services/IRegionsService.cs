using System.Collections.Generic;
using System.Threading.Tasks;
using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Provides facilities to access and manage the regions.
    /// </summary>
    public interface IRegionsService
    {
        /// <summary>
        /// Gets the regions.
        /// </summary>
        /// <returns>The list of regions.</returns>
        IList<RegionModel> GetRegions();

        /// <summary>
        /// Gets the region with the specified identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>The region.</returns>
        RegionModel GetRegion(int id);

        /// <summary>
        /// Creates the region with the specified name and description.
        /// </summary>
        /// <param name="region">The region.</param>
        Task<int> CreateRegion(RegionModel region);

        /// <summary>
        /// Updates the region with the specified identifier with 
        /// the details given by the provided region.
        /// </summary>
        /// <param name="region">The region.</param>
        Task UpdateRegion(RegionModel region);

        /// <summary>
        /// Deletes the region with the specified identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        Task DeleteRegion(int id);
    }
}
