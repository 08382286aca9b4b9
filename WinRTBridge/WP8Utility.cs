/*
 * Reports device and system details from the phone platform and performs UI-bound actions: message
 * boxes, idle-detection changes and the location consent prompt. The Control grid is assigned from
 * outside and is needed by CreateKeyboard and by the idle-detection setter. Message boxes and the
 * location flow post to the deployment dispatcher instead. Posted work runs later on the UI
 * thread, so these methods return before it finishes.
 */
namespace WinRTBridge
{
    using BridgeInterface;
    using System;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

    public sealed class WP8Utility : IWP8Utility
    {
        private const string hex = "0123456789abcdef";
        /// <summary>
        /// Cached copy of the platform's idle mode. It is volatile because a dispatched lambda
        /// writes it on the UI thread while other threads read it.
        /// </summary>
        private volatile bool enableUserIdleDetection;

        public System.Windows.Controls.DrawingSurfaceBackgroundGrid Control { get; set; }

        public bool EnableUserIdleDetection
        {
            get
            {
                return enableUserIdleDetection;
            }
            // Does nothing when Control is unset. Otherwise the change is posted, so a read right
            // after setting can still return the old value until the UI thread applies it. The
            // cache is then refreshed from the platform's actual mode, not from value.
            set
            {
                var control = Control;
                if (control != null)
                {
                    control.Dispatcher.BeginInvoke(() =>
                    {
                        Microsoft.Phone.Shell.PhoneApplicationService.Current.UserIdleDetectionMode = value ? Microsoft.Phone.Shell.IdleDetectionMode.Enabled : Microsoft.Phone.Shell.IdleDetectionMode.Disabled;
                        enableUserIdleDetection = Microsoft.Phone.Shell.PhoneApplicationService.Current.UserIdleDetectionMode == Microsoft.Phone.Shell.IdleDetectionMode.Enabled;
                    });
                }
            }
        }

        public WP8Utility()
        {
            enableUserIdleDetection = Microsoft.Phone.Shell.PhoneApplicationService.Current.UserIdleDetectionMode == Microsoft.Phone.Shell.IdleDetectionMode.Enabled;
        }

        public int GetOperatingSystemNumeric()
        {
            Version version = Environment.OSVersion.Version;
            // Major 8 with Minor 10 gives 810; Minor 0 gives 800.
            return version.Major * 100 + version.Minor;
        }

        public string GetOperatingSystem()
        {
            Version version = Environment.OSVersion.Version;
            StringBuilder sb = new StringBuilder();
            // Minor appears only when it is nonzero. Major 8 with Minor 0 gives "Windows Phone 8
            // (" followed by the full version string and ")".
            sb.AppendFormat("Windows Phone {0}", version.Major);
            if (version.Minor != 0)
                sb.AppendFormat(".{0}", version.Minor);
            sb.AppendFormat(" ({0})", version);
            return sb.ToString();
        }

        public long GetDeviceTotalMemory()
        {
            return Microsoft.Phone.Info.DeviceStatus.DeviceTotalMemory;
        }

        public long GetApplicationCurrentMemoryUsage()
        {
            return Microsoft.Phone.Info.DeviceStatus.ApplicationCurrentMemoryUsage;
        }

        public string GetDeviceUniqueId()
        {
            object value;
            // Returns an empty string when the property is missing. Otherwise each byte becomes
            // two lowercase hex digits, high nibble first; for example, 0x3F gives "3f".
            if (Microsoft.Phone.Info.DeviceExtendedProperties.TryGetValue("DeviceUniqueId", out value) == false)
                return string.Empty;
            var bytes = (byte[])value;
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                sb.Append(hex[b >> 4]);
                sb.Append(hex[b & 0xf]);
            }
            return sb.ToString();
        }

        public string GetDeviceName()
        {
            return Microsoft.Phone.Info.DeviceStatus.DeviceName;
        }

        public string GetDeviceManufacturer()
        {
            return Microsoft.Phone.Info.DeviceStatus.DeviceManufacturer;
        }

        public float GetDPI()
        {
            object value;
            // The value is stored as a boxed double, so it is unboxed as double before narrowing
            // to float. A result of 0 means the value was not available.
            if (Microsoft.Phone.Info.DeviceExtendedProperties.TryGetValue("RawDpiX", out value))
                return (float)(double)value;
            return 0f;
        }

        public IWP8Keyboard CreateKeyboard()
        {
            // Throws ArgumentNullException when Control has not been set.
            return new WP8Keyboard(Control);
        }

        public void DisplayMessageBox(string message, string caption)
        {
            // Posted, so this returns at once and the caller never learns when the box is
            // dismissed.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(message, caption, MessageBoxButton.OK);
            });
        }

        public void Quit()
        {
            System.Windows.Application.Current.Terminate();
        }

        public void SetupGCLatency()
        {
            // Switches only Batch to Interactive and leaves any other mode as it is.
            if (System.Runtime.GCSettings.LatencyMode == System.Runtime.GCLatencyMode.Batch)
                System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.Interactive;
        }

        public void SetupGeolocator(EnableLocationServiceCallback enableLocationServiceCallback, SetupGeolocatorCallback setupGeolocatorCallback)
        {
            // The prompt, storage access and request run on the UI thread, and the caller returns
            // immediately.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                bool value;
                // The user is asked once and the answer is saved straight away, so later calls
                // reuse it without prompting.
                if (!IsolatedStorageSettings.ApplicationSettings.TryGetValue("LocationConsent", out value))
                {
                    MessageBoxResult result = MessageBox.Show("Can this application use your location?", "Location Services", MessageBoxButton.OKCancel);
                    value = result == MessageBoxResult.OK;
                    IsolatedStorageSettings.ApplicationSettings["LocationConsent"] = value;
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }

                // A refusal stops here without invoking either callback.
                if (!value)
                    return;

                try
                {
                    enableLocationServiceCallback.Invoke(true);

                    Windows.Devices.Geolocation.Geolocator geolocator = new Windows.Devices.Geolocation.Geolocator();
                    // ReportInterval is in milliseconds, here 5 seconds; only a single position is
                    // requested below.
                    geolocator.ReportInterval = 5000;

                    var asyncOperation = geolocator.GetGeopositionAsync();
                    asyncOperation.Completed += (Windows.Foundation.IAsyncOperation<Windows.Devices.Geolocation.Geoposition> asyncInfo, Windows.Foundation.AsyncStatus asyncStatus) =>
                    {
                        // Any other status, such as Error or Canceled, reports nulls through the
                        // same callback.
                        if (asyncStatus == Windows.Foundation.AsyncStatus.Completed)
                        {
                            Windows.Devices.Geolocation.Geoposition geoposition = asyncInfo.GetResults();
                            setupGeolocatorCallback.Invoke(geolocator, geoposition);
                        }
                        else
                        {
                            setupGeolocatorCallback.Invoke(null, null);
                        }
                    };
                }
                catch (Exception)
                {
                    // Synchronous exceptions are also reported as a null geolocator and position.
                    // This covers the enable callback, creating the geolocator, and starting the
                    // request.
                    setupGeolocatorCallback.Invoke(null, null);
                }
            });
        }
    }
}
