/*
 * Turns WMI creation and deletion events for Win32_PnPEntity into one parameterless DeviceChanges
 * event. Subscribers learn that the device set changed, but not which device changed or how. Start
 * creates and starts the two watchers. Stop detaches, stops and disposes them and clears the
 * fields so Start can run again, and Dispose simply calls Stop. Failures in Start or Stop are
 * logged rather than thrown.
 */
using IXVEVO.Vision.Utils.Logging;

using System.Management;

namespace CDXCore.HardwareDetection
{
    public class DeviceWatcher : IDisposable
    {
        private ManagementEventWatcher? _arrivalWatcher;
        private ManagementEventWatcher? _removalWatcher;

        private ILogger _logger;

        public event Action? DeviceChanges;

        public DeviceWatcher(ILogger logger)
        {
            _logger = logger;
        }

        public void Start()
        {
            // Either field being set counts as started, so repeated Start calls do nothing until
            // Stop has cleared both.
            if (_arrivalWatcher != null || _removalWatcher != null)
                return; // already started

            try
            {
                // Arrival
                var queryArrival = new WqlEventQuery(
                    "SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
                // WITHIN 2 makes WMI poll for new instances every 2 seconds, so a device can be
                // reported up to about that long after it appears.
                _arrivalWatcher = new ManagementEventWatcher(queryArrival);
                _arrivalWatcher.EventArrived += OnDeviceChanged;
                _arrivalWatcher.Start();
                _logger.Normal(0, "Arrival Device Changes Watcher started");

                // Removal
                var queryRemoval = new WqlEventQuery(
                    "SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
                _removalWatcher = new ManagementEventWatcher(queryRemoval);
                _removalWatcher.EventArrived += OnDeviceChanged;
                _removalWatcher.Start();
                _logger.Normal(0, "Removal Device Changes Watcher started");
            }
            catch (Exception ex)
            {
                _logger.Error(1,"[DeviceWatcher] Failed to start WMI watcher: " + ex.Message);
            }
        }

        /// <summary>
        /// Arrival and removal share this handler. It can run on a WMI thread rather than the
        /// caller's, so DeviceChanges subscribers handle their own threading.
        /// </summary>
        private void OnDeviceChanged(object? sender, EventArrivedEventArgs e)
        {         
            DeviceChanges?.Invoke();
        }

        public void Stop()
        {
            try
            {
                if (_arrivalWatcher != null)
                {
                    // The handler is detached before stopping, so events arriving from here on are
                    // not forwarded.
                    _arrivalWatcher.EventArrived -= OnDeviceChanged;
                    _arrivalWatcher.Stop();
                    _arrivalWatcher.Dispose();
                    _arrivalWatcher = null;
                }

                if (_removalWatcher != null)
                {
                    _removalWatcher.EventArrived -= OnDeviceChanged;
                    _removalWatcher.Stop();
                    _removalWatcher.Dispose();
                    _removalWatcher = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(1, "[DeviceWatcher] Failed to stop watcher: " + ex.Message);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
