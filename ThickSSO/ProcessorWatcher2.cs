/*
 * Watches WMI process-start traces and logs the name of each process that starts. Callers may add
 * their own handlers before calling Start, and Dispose stops the watcher and then releases it.
 */
using System;
using System.Linq;
using System.Management;
using Common.Logging;

namespace ThickSSO
{
	/// <summary>
	/// 監視程序啟動事件
	/// </summary>
	public class ProcessorWatcher2 : IDisposable
	{
		
		public delegate void Handler(object sender, EventArrivedEventArgs e);


		private ManagementEventWatcher startWatcher;
		private static ILog log = LogManager.GetCurrentClassLogger();

		public ProcessorWatcher2()
		{
			startWatcher = new ManagementEventWatcher(new WqlEventQuery("select * from Win32_ProcessStartTrace"));
			startWatcher.EventArrived += new EventArrivedEventHandler(StartWatch_EventArrived);
		}

		public void AddEventArrived(Handler handler)
		{
			// Added handlers run after the built-in logging handler, in the order they were added.
			startWatcher.EventArrived += new EventArrivedEventHandler(handler.Invoke);
		}

		public void Start()
		{
			startWatcher.Start();
		}

		public void Stop()
		{
			startWatcher.Stop();
		}

		public void Dispose()
		{
			Stop();
			startWatcher.Dispose();
		}

		public static void StartWatch_EventArrived(object sender, EventArrivedEventArgs e)
		{
			// The ProcessName property is read from the Win32_ProcessStartTrace event instance.
			log.Info("Process started: " + e.NewEvent.Properties["ProcessName"].Value);
		}
		
	}
}
