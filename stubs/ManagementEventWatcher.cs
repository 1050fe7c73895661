// Stand-in for Windows' WMI watcher (System.Management), which this host does not have. While
// started, it raises EventArrived when the file named by FTDI_STUB_DEVICE is deleted: this host's
// "USB device removed". Nothing else.
namespace System.Management
{
	public class EventArrivedEventArgs : EventArgs { }

	public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

	public class ManagementEventWatcher
	{
		private readonly object _polling = new();
		private Threading.Timer _timer;
		private string _path;
		private bool _existed;

		public event EventArrivedEventHandler EventArrived;

		public ManagementEventWatcher(string query) { }

		public void Start()
		{
			lock (this)
			{
				if (_timer != null)
					return;
				Poll();
				_timer = new Threading.Timer(_ => Poll(), null, 100, 100);
			}
		}

		public void Stop()
		{
			lock (this)
			{
				_timer?.Dispose();
				_timer = null;
			}
		}

		private void Poll()
		{
			if (!Threading.Monitor.TryEnter(_polling))
				return;
			try
			{
				var path = Environment.GetEnvironmentVariable("FTDI_STUB_DEVICE");
				var exists = path != null && IO.File.Exists(path);
				var removed = path == _path && _existed && !exists;
				_path = path;
				_existed = exists;
				if (removed)
					EventArrived?.Invoke(this, new EventArrivedEventArgs());
			}
			finally
			{
				Threading.Monitor.Exit(_polling);
			}
		}
	}
}
