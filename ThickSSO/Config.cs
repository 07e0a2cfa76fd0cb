/*
 * Reads the RestUrlConfig section once, when the class is first used, and serves its user store
 * URL, proxy host and port and proxy style. A missing section falls back to a default
 * RestUrlConfig.
 */
using System.Configuration;

namespace ThickSSO
{
	/// <summary>
	/// The RestUrlConfig section of ThickSSO.exe.config
	/// </summary>
	internal static class Config
	{
		private static RestUrlConfig section = (RestUrlConfig)ConfigurationManager.GetSection("RestUrlConfig") ?? new RestUrlConfig();

		public const int RequestTimeout = 30000;

		public static string UserStoreRestUrl
		{
			get { return section.UserStoreRestUrl; }
		}

		public static string HttpProxyHost
		{
			get { return section.HttpProxyHost; }
		}

		public static int HttpProxyPort
		{
			get { return section.HttpProxyPort; }
		}

		public static bool IsIEProxy()
		{
			// Style 1 selects the IE proxy and style 2 a custom proxy, so any other value selects
			// neither.
			return section.HttpProxyStyle == 1;
		}

		public static bool IsCustomProxy()
		{
			return section.HttpProxyStyle == 2;
		}
	}
}
