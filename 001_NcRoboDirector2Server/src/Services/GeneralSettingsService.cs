/*
 * Moves configuration between the core and streams through files: export opens the file the core
 * saves, and import copies the stream into a temporary file for the core to load.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using NcRoboDirector2.Core;

namespace NcRoboDirector2.Server.Services
{
	public class GeneralSettingsService : IGeneralSettingsService
	{
		private IRoboDirectorCore m_roboDirector;

		public GeneralSettingsService(IRoboDirectorCore roboDirectorCore)
		{
			m_roboDirector = roboDirectorCore;
		}

		public bool IsLicenseValid => m_roboDirector.IsLicenseValid;

		public async Task<Stream> GetConfigurationContent()
		{
			var strm = m_roboDirector.SaveConfiguration();
			var fileName = await strm;
			// The caller owns the returned stream and must dispose it to release the file.
			var stm = File.OpenRead(fileName);
			return stm;
		}

		public async Task SaveConfigurationContent(Stream configContent, bool append)
		{
			var filePath = System.IO.Path.GetTempFileName();
			using (Stream fileStream = new FileStream(filePath, FileMode.Create))
			{
				await configContent.CopyToAsync(fileStream);
			}
			// The file is closed before loading and deleted even when loading throws.
			try
			{
				await m_roboDirector.LoadConfiguration(filePath, append);
			}
			finally
			{
				File.Delete(filePath);
			}
		}
	}
}
