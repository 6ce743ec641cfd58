using System.IO;
using System.Threading.Tasks;

namespace NcRoboDirector2.Server.Services
{
    /// <summary>
    /// Provides facilities to manage the general settings of the software.
    /// </summary>
    public interface IGeneralSettingsService
    {
        /// <summary>
        /// Gets the configuration content.
        /// </summary>
        Task<Stream> GetConfigurationContent();

        /// <summary>
        /// Saves the configuration content.
        /// </summary>
        /// <param name="configContent">The configuration content.</param>
        /// <param name="append">If true the given content is only added
        /// to the existing configuration. Otherwise it replaces
        /// the existing configuration file.</param>
        Task SaveConfigurationContent(Stream configContent, bool append);

        /// <summary>
        /// Gets a value indicating whether the license is valid.
        /// </summary>
        bool IsLicenseValid { get; }
    }
}
