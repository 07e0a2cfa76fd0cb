/*
 * Binds a configuration section that holds the REST base URLs, the proxy settings and a Windows
 * authentication server endpoint. Each value is read and written through the section's property
 * bag by its attribute name.
 */
using Common.Logging;
using System.Configuration;

namespace ThickSSO
{
	internal class RestUrlConfig : ConfigurationSection
	{
		public RestUrlConfig()
		{
			
		}


		/// <summary>
		/// When the attribute is absent, this falls back to the URL shown. UserStoreRestUrl below
		/// uses the same default.
		/// </summary>
		[ConfigurationProperty("SSOProfileStoreRestUrl", DefaultValue = "https://app.fluigidentity.com")]
		public string SSOProfileStoreRestUrl
		{
			get
			{
				return (string)this["SSOProfileStoreRestUrl"];
			}
			set
			{
				this["SSOProfileStoreRestUrl"] = value;
			}
		}

		[ConfigurationProperty("UserStoreRestUrl", DefaultValue = "https://app.fluigidentity.com")]
		public string UserStoreRestUrl
		{
			get
			{
				return (string)this["UserStoreRestUrl"];
			}
			set
			{
				this["UserStoreRestUrl"] = value;
			}
		}

		/// <summary>
		/// The proxy attributes are optional and declare no default value.
		/// </summary>
		[ConfigurationProperty("HttpProxyStyle", IsRequired = false)]
		public int HttpProxyStyle
		{
			get { return (int)this["HttpProxyStyle"]; }
			set { this["HttpProxyStyle"] = value; }
		}

		[ConfigurationProperty("HttpProxyHost", IsRequired = false)]
		public string HttpProxyHost
		{
			get { return (string)this["HttpProxyHost"]; }
			set { this["HttpProxyHost"] = value; }
		}

		[ConfigurationProperty("HttpProxyPort", IsRequired = false)]
		public int HttpProxyPort
		{
			get { return (int)this["HttpProxyPort"]; }
			set { this["HttpProxyPort"] = value; }
		}

		/// <summary>
		/// When the attributes are absent, these default to the loopback address and, below, port
		/// 9991.
		/// </summary>
		[ConfigurationProperty("WindowsAuthenticationServerHost", IsRequired = false, DefaultValue = "127.0.0.1")]
		public string WindowsAuthenticationServerHost
		{
			get
			{
				return (string)this["WindowsAuthenticationServerHost"];
			}
			set
			{
				this["WindowsAuthenticationServerHost"] = value;
			}
		}

		[ConfigurationProperty("WindowsAuthenticationServerPort", IsRequired = false, DefaultValue = 9991)]
		public int WindowsAuthenticationServerPort
		{
			get
			{
				return (int)this["WindowsAuthenticationServerPort"];
			}
			set
			{
				this["WindowsAuthenticationServerPort"] = value;
			}
		}
	}
}
