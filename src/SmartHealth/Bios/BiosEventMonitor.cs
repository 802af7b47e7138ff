/*
 * Watches the local machine's root\WMI namespace for BIOS event instances and republishes each one
 * as a typed .NET event. The watcher exists only while someone is subscribed. The first add starts
 * it through InitializeWatcher, and the remove that leaves no subscribers tears it down through
 * StopWatcher. Both run under one static lock, so concurrent subscriptions cannot start or stop it
 * twice. WmiEventHandler parses each arrived WMI event into BiosWmiEventArgs and calls the current
 * subscribers on the watcher's callback thread.
 */
using System;
using System.Management;
using IXVEVO.SmartHealthLib.Enums;
using log4net;

namespace IXVEVO.SmartHealth.Bios
{
    public class BiosEventMonitor
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(BiosEventMonitor));
        /// <summary>
        /// Null whenever no watcher is running, which lets StopWatcher be called repeatedly without
        /// effect.
        /// </summary>
        private static ManagementEventWatcher Watcher = null;
        private const string WMI_QUERY = "select * from HPBIOS_BIOSEvent";
        /// <summary>
        /// Backing delegate for the public event; a null value is the signal that there are no
        /// subscribers.
        /// </summary>
        private static EventHandler<BiosWmiEventArgs> _BiosConfigurationChangeEvent = null;
        private static object lockObject = new object();

        // Public Property Event
        public static event EventHandler<BiosWmiEventArgs> BiosConfigurationChangeEvent
        {
            add
            {
                lock (lockObject)
                {
                    // Starting only when the list is empty means a second subscriber reuses the
                    // running watcher instead of opening another.
                    if (_BiosConfigurationChangeEvent == null)
                        InitializeWatcher();
                    _BiosConfigurationChangeEvent += value;
                }
            }
            remove
            {
                lock (lockObject)
                {
                    _BiosConfigurationChangeEvent -= value;
                    // Removing a handler that was never added leaves the list unchanged, so the
                    // watcher stops only after the last real subscriber leaves.
                    if (_BiosConfigurationChangeEvent == null)
                    {
                        StopWatcher();
                    }

                }

            }
        }
        private static void WmiEventHandler(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // Copying the delegate first means a remove on another thread between the check
                // and the call cannot null it mid-use.
                EventHandler<BiosWmiEventArgs> handler = _BiosConfigurationChangeEvent;

                if (handler != null)
                {
                    // If any of these properties is missing or null, the exception is caught
                    // below, logged, and the event is dropped without reaching subscribers.
                    string iname = e.NewEvent.Properties["InstanceName"].Value.ToString();
                    bool active = (bool)e.NewEvent.Properties["Active"].Value;
                    var eventName = e.NewEvent.Properties["Name"].Value.ToString();// Event name
                    var eventDescription = e.NewEvent.Properties["Description"].Value.ToString();

                    BiosEventCategory category = BiosEventCategory.Unknown;
                    BiosEventSeverity severity = BiosEventSeverity.Unknown;
                    BiosEventStatus status = BiosEventStatus.Unknown;
                    // TryParse accepts either a member name or its numeric text; anything else
                    // falls back to Unknown rather than failing the whole event.
                    if (!Enum.TryParse<BiosEventCategory>(e.NewEvent.Properties["Category"].Value.ToString(), out category))
                        category = BiosEventCategory.Unknown;
                    if (!Enum.TryParse<BiosEventSeverity>(e.NewEvent.Properties["Severity"].Value.ToString(), out severity))
                        severity = BiosEventSeverity.Unknown;
                    if (!Enum.TryParse<BiosEventStatus>(e.NewEvent.Properties["Status"].Value.ToString(), out status))
                        status = BiosEventStatus.Unknown;

                    BiosWmiEventArgs args = new BiosWmiEventArgs() { InstanceName = iname, Active=active, EventName = eventName, BiosSettingName = eventDescription, Category=category, Severity=severity, Status=status };

                    handler?.Invoke(sender, args);
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Exception: " + ex.Message);
            }
            finally
            {
                // Runs even when parsing throws, so each arrived WMI object is released here.
                e.NewEvent.Dispose();
            }

        }
        private static void InitializeWatcher()
        {

            try
            {

                ManagementScope scope = new ManagementScope(String.Format(@"\\{0}\root\WMI", "localhost"), null);
                scope.Connect();
                Watcher = new ManagementEventWatcher(scope, new EventQuery(WMI_QUERY));

                Watcher.EventArrived += new EventArrivedEventHandler(WmiEventHandler);
                Watcher.Start();
            }
            catch (Exception ex)
            {
                LOG.Error("Exception initializing HPBIOS_BIOSEvent watcher: " + ex.Message);
                // Releases a watcher that was created before a later step failed, leaving Watcher
                // null.
                StopWatcher();
            }


        }

        private static void StopWatcher()
        {
            if (Watcher != null)
            {
                Watcher.Stop();
                // Detaching with a fresh delegate works because delegates compare equal by target
                // and method.
                Watcher.EventArrived -= new EventArrivedEventHandler(WmiEventHandler);
                Watcher.Dispose();
                Watcher = null;
            }
        }
    }
}
