// Stand-in for WMI events: see DeviceData.cs. Each "<class>*.json" file dropped in the
// ZALLERIA_WMI_EVENTS folder is raised once as an event of that class, then deleted.
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public class ManagementEventWatcher : IDisposable
    {
        private const int PollIntervalMs = 200;
        private readonly EventQuery _query;
        private Timer _timer;

        /// <summary>
        /// The scope is ignored here, unlike System.Management, which watches in that scope's
        /// namespace. This stub instead polls its event folder every 200 ms after Start.
        /// </summary>
        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            _timer = new Timer(_ => RaiseDroppedEvents(), null, 0, PollIntervalMs);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void RaiseDroppedEvents()
        {
            var folder = Environment.GetEnvironmentVariable(DeviceData.EventFolderVariable);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return;
            }

            lock (_query)
            {
                foreach (var file in Directory.GetFiles(folder, _query.ClassName + "*.json").OrderBy(name => name))
                {
                    var newEvent = new ManagementBaseObject(DeviceData.ToProperties(JObject.Parse(File.ReadAllText(file))));
                    File.Delete(file);
                    EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
