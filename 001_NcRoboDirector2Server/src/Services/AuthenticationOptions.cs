/*
 * Authentication settings with defaults: an empty white-list, expiration 30, and fixed names for
 * key storage, application and cookie.
 */
namespace NcRoboDirector2.Server.Services
{
	public class AuthenticationOptions
	{
		public string[] WhiteListIPs { get; set; } = new string[] { };

		public int LoginExpiration { get; set; } = 30;

		public string KeyStorageDirectory { get; set; } = "KeyStorage";
		
		public string ApplicationName { get; set; } = "LanteRaShared";

		public string CookieName { get; set; } =".LanteRa.SharedCookie";
	}
}
