/*
 * Makes one GET to the user store URL and logs its status code. It then registers a status logger
 * and watches process starts, giving each started name to a new SSOProcessHandler until standard
 * input yields a line or closes.
 */
using System;
using Common.Logging;
using RestSharp;

namespace ThickSSO
{
	internal class Program
	{
		private static ILog log = LogManager.GetCurrentClassLogger();

		static void Main(string[] args)
		{
			// The empty resource sends the request to the base URL itself, which the tests see as
			// "GET /".
			IRestResponse response = RestClientHelper.Execute(new RestClient(Config.UserStoreRestUrl), RestClientHelper.CreateRequest("", Method.GET));
			log.Info("UserStore " + Config.UserStoreRestUrl + ": " + response.StatusCode);

			SSOProcessHandler.Attach(processName => log.Info("Status update: " + processName));
			using (ProcessorWatcher2 watcher = new ProcessorWatcher2())
			{
				watcher.AddEventArrived((sender, e) => {
					SSOProcessHandler handler = new SSOProcessHandler();
					handler.setProcessName((string)e.NewEvent.Properties["ProcessName"].Value);
					handler.process();
				});
				watcher.Start();
				// The tests close standard input here, which ends ReadLine and disposes the
				// watcher.
				Console.ReadLine();
			}
		}
	}
}
