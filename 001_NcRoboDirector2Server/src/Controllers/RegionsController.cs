using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NcRoboDirector2.Server.Filters;
using NcRoboDirector2.Server.Models;
using NcRoboDirector2.Server.Services;

namespace NcRoboDirector2.Server.Controllers
{
    /// <summary>
    /// Rest API-Controller for Regions.
    /// </summary>
    [Route("api/regions")]
    [ApiController]
    [Authorize]
    [ArgumentExceptionFilter]
    [RegionNotFoundExceptionFilter]
    public class RegionsController : ControllerBase
    {
        #region private fields

        private readonly IRegionsService m_regionsService;

        #endregion private fields

        #region constructors

        /// <summary>
        /// Constructor for RegionsController.
        /// </summary>
        /// <param name="regionsService">The regions service.</param>
        public RegionsController(IRegionsService regionsService)
        {
            m_regionsService = regionsService;
        }

        #endregion constructor

        #region public method

        /// <summary>
        /// Returns all Regions.
        /// </summary>
        /// <returns>All <see cref="RegionModel"/>.</returns>
        [HttpGet]
        [AllowAnonymous]
        public IActionResult GetRegions()
        {
            return Ok(m_regionsService.GetRegions());
        }

        /// <summary>
        /// Returns a Region.
        /// </summary>
        /// <param name="id">The <see cref="RegionModel"/> ID.</param>
        /// <returns><see cref="RegionModel"/>.</returns>
        [HttpGet("{id}", Name = "Region_Model")]
        [AllowAnonymous]
        public IActionResult GetRegion(int id)
        {
            return Ok(m_regionsService.GetRegion(id));
        }


        /// <summary>
        /// Creates a Region.
        /// </summary>
        /// <param name="regionModel">The <see cref="RegionModel"/>.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPost]
        public async Task<IActionResult> CreateRegion([FromBody] RegionModel regionModel)
        {
            // New regions get their ID from the service, so a request that already carries one is
            // rejected before anything is stored.
            if (regionModel.ID != null)
                // Regions must not have an ID!
                return BadRequest();

            var id = await m_regionsService.CreateRegion(regionModel);
            // The new region is read back right away; unlike the other controllers, an error here
            // is not turned into a 500 but is left to the class filters.
            return CreatedAtRoute("Region_Model", new { id }, m_regionsService.GetRegion(id));
        }

        /// <summary>
        /// Updates a Region
        /// </summary>
        /// <param name="id">The <see cref="RegionModel"/> ID.</param>
        /// <param name="regionModel">The <see cref="RegionModel"/>.</param>
        /// <returns>Http statuscode.</returns>
        [HttpPatch("{id}")]
        public async Task<IActionResult> UpdateRegion(int id, [FromBody] RegionModel regionModel)
        {
            // The body ID must equal the route ID, because the service updates by the model alone;
            // a null body ID never equals an int, so it is also rejected.
            if (id != regionModel.ID)
                return BadRequest();

            await m_regionsService.UpdateRegion(regionModel);
            // The update is read back by the route ID, which the check above has proved equal to
            // the body ID.
            return Ok(m_regionsService.GetRegion(id));
        }

        /// <summary>
        /// Deletes a Region.
        /// </summary>
        /// <param name="id">The <see cref="RegionModel"/> ID.</param>
        /// <returns>Http statuscode.</returns>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteRegion(int id)
        {
            await m_regionsService.DeleteRegion(id);
            return Ok();
        }

        #endregion public method
    }
}
