// Stand-in for System.Management: WMI is a Windows service that does not exist here.
// Only what ThickSSO calls. Between Start and Stop the watcher looks at this machine's processes
// about twice a second and raises EventArrived once for each process that started since,
// its name under "ProcessName", as a Win32_ProcessStartTrace event would.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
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

	public class ManagementEventWatcher
	{
		private Timer timer;
		private HashSet<int> known;

		public event EventArrivedEventHandler EventArrived;

		public ManagementEventWatcher(WqlEventQuery query)
		{
		}

		public void Start()
		{
			known = new HashSet<int>(Process.GetProcesses().Select(p => p.Id));
			timer = new Timer(Poll, null, 500, 500);
		}

		public void Stop()
		{
			timer?.Dispose();
			timer = null;
		}

		private void Poll(object state)
		{
			lock (this)
			{
				HashSet<int> now = new HashSet<int>();
				foreach (Process p in Process.GetProcesses())
				{
					now.Add(p.Id);
					if (known.Contains(p.Id))
					{
						continue;
					}
					EventArrivedEventArgs e = new EventArrivedEventArgs();
					try
					{
						e.NewEvent.Properties["ProcessName"] = new PropertyData { Value = p.ProcessName };
					}
					catch (InvalidOperationException)
					{
						continue; // ended before its name could be read
					}
					EventArrived?.Invoke(this, e);
				}
				known = now;
			}
		}
	}
}
