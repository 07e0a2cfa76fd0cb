/*
 * Each instance holds a process name and reports it to every subscriber of a single static event
 * shared by all instances.
 */
namespace ThickSSO
{
	internal class SSOProcessHandler
	{
		public delegate void StatusUpdate(string processName);
		public static event StatusUpdate OnStatusUpdate;
		private string processName;

		public static void Attach(StatusUpdate su)
		{
			SSOProcessHandler.OnStatusUpdate += su;
		}

		public static void Detach(StatusUpdate su)
		{
			SSOProcessHandler.OnStatusUpdate -= su;
		}

		public void setProcessName(string processName)
		{
			this.processName = processName;
		}

		public void process()
		{
			// With no subscribers the event is null, so process does nothing.
			if (OnStatusUpdate != null)
			{
				OnStatusUpdate(processName);
			}
		}
	}
	
}
