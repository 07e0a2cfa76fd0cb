/*
 * Sends RestSharp requests through a proxy chosen from Config. If a request fails at the transport
 * level, it switches the process-wide TLS setting and retries once.
 */
using Common.Logging;
using RestSharp;
using System.Net;
using System.Threading;

namespace ThickSSO
{
	internal class RestClientHelper
	{
		private static ILog log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// These fields are shared by all calls: the protocol chosen last, and a cached custom
		/// proxy that is rebuilt only when the host or port changes.
		/// </summary>
		private static SecurityProtocolType last = SecurityProtocolType.SystemDefault;
		private static string lastHttpProxyHost = string.Empty;
		private static int lastHttpProxyPort = 0;
		private static WebProxy lastWebProxy = null;

		public static IRestResponse Execute(RestClient client, IRestRequest request) {
			if (Config.IsIEProxy()) {
				client.Proxy = WebRequest.GetSystemWebProxy();
			} else if (Config.IsCustomProxy()) {
				// For example, if the host and port are the same as on the previous call, the
				// cached WebProxy is reused. If the port changes to 8080, a new WebProxy is built.
				if (lastWebProxy == null || lastHttpProxyHost != Config.HttpProxyHost || lastHttpProxyPort != Config.HttpProxyPort) {
					lastHttpProxyHost = Config.HttpProxyHost;
					lastHttpProxyPort = Config.HttpProxyPort;
					lastWebProxy = new WebProxy(lastHttpProxyHost, lastHttpProxyPort);
				}
				client.Proxy = lastWebProxy;
			} else {
				client.Proxy = null;
			}
			if (client.Proxy != null) {
				client.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
			}
			IRestResponse response = client.Execute(request);
			if (response.ErrorException != null) {
				log.Warn("Using " + last + " access target url " + request.Resource + " failed, try to another SecurityProtocolType");
				// The protocol alternates between Tls12 and SystemDefault, so the first failure
				// moves from SystemDefault to Tls12. Because ServicePointManager is global, the
				// choice carries over to later requests.
				if (last == SecurityProtocolType.Tls12) {
					last = SecurityProtocolType.SystemDefault;
				} else {
					last = SecurityProtocolType.Tls12;
				}
				ServicePointManager.SecurityProtocol = last;
				response = client.Execute(request);
			}

			return response;
		}

		public static RestRequest CreateRequest(string resource, Method method) {
			return new RestRequest(resource, method) {
				Timeout = Config.RequestTimeout
			};
		}
	}
}
