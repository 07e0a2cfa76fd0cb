// Stand-in for System.Management: WMI is a Windows service that does not exist here.
// Only what ThickSSO calls. Between Start and Stop the watcher looks at this machine's processes
// about twice a second and raises EventArrived once for each process that started since,
// its name under "ProcessName", as a Win32_ProcessStartTrace event would. A process that was new
// at the last look and has another name now (a child seen between fork and exec) counts again.
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace System.Management
{
	public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

	public class WqlEventQuery
	{
		public WqlEventQuery(string queryOrEventClassName)
		{
		}
	}

	public class PropertyData
	{
		public object Value { get; internal set; }
	}

	public class ManagementBaseObject
	{
		public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();
	}

	public class EventArrivedEventArgs : EventArgs
	{
		public ManagementBaseObject NewEvent { get; } = new ManagementBaseObject();
	}

	public class ManagementEventWatcher : IDisposable
	{
		private Timer timer;
		private Dictionary<int, string> known;
		private HashSet<int> fresh;

		public event EventArrivedEventHandler EventArrived;

		public ManagementEventWatcher(WqlEventQuery query)
		{
		}

		public void Start()
		{
			known = null;
			Poll(null);
			timer = new Timer(Poll, null, 500, 500);
		}

		public void Stop()
		{
			timer?.Dispose();
			timer = null;
		}

		public void Dispose()
		{
			Stop();
		}

		private void Poll(object state)
		{
			lock (this)
			{
				Dictionary<int, string> now = new Dictionary<int, string>();
				HashSet<int> started = new HashSet<int>();
				foreach (Process p in Process.GetProcesses())
				{
					string name, before;
					try
					{
						name = p.ProcessName;
					}
					catch (InvalidOperationException)
					{
						continue; // ended before its name could be read
					}
					now[p.Id] = name;
					if (known == null || (known.TryGetValue(p.Id, out before) && (before == name || !fresh.Contains(p.Id))))
					{
						continue;
					}
					if (!known.ContainsKey(p.Id))
					{
						started.Add(p.Id);
					}
					EventArrivedEventArgs e = new EventArrivedEventArgs();
					e.NewEvent.Properties["ProcessName"] = new PropertyData { Value = name };
					EventArrived?.Invoke(this, e);
				}
				known = now;
				fresh = started;
			}
		}
	}
}
