/*
 * Plain stand-in for the phone OS and its UI framework, as far as the bridge touches them: the
 * device information and idle-detection services, the application settings store, the UI dispatcher
 * (which runs posted work at once, as there is no UI thread here), message boxes (answered with
 * their default button), the text controls behind the soft keyboard, and the geolocator (whose
 * request completes at once with an empty position). The Windows.Foundation types come from the
 * Uno.Foundation package.
 */
using System;
using System.Collections.Generic;

namespace Windows.Devices.Geolocation
{
    public sealed class Geoposition
    {
    }

    public sealed class Geolocator
    {
        public uint ReportInterval { get; set; }

        public Windows.Foundation.IAsyncOperation<Geoposition> GetGeopositionAsync()
        {
            return new CompletedGeopositionOperation();
        }
    }

    // A request that has already completed: a handler is called as soon as it is set.
    sealed class CompletedGeopositionOperation : Windows.Foundation.IAsyncOperation<Geoposition>
    {
        private Windows.Foundation.AsyncOperationCompletedHandler<Geoposition> completed;
        public uint Id { get { return 1; } }
        public Windows.Foundation.AsyncStatus Status { get { return Windows.Foundation.AsyncStatus.Completed; } }
        public Exception ErrorCode { get { return null; } }

        public Windows.Foundation.AsyncOperationCompletedHandler<Geoposition> Completed
        {
            get { return completed; }
            set
            {
                completed = value;
                value(this, Status);
            }
        }

        public Geoposition GetResults()
        {
            return new Geoposition();
        }

        public void Cancel()
        {
        }

        public void Close()
        {
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceStatus
    {
        /// <summary>
        /// These are the memory the garbage collector may use and the process working set, not the
        /// phone's total memory and the app's usage as the phone OS reports them; a memory limit on
        /// the process shrinks the first value.
        /// </summary>
        public static long DeviceTotalMemory { get { return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; } }
        public static long ApplicationCurrentMemoryUsage { get { return Environment.WorkingSet; } }
        public static string DeviceName { get { return Environment.MachineName; } }
        /// <summary>
        /// This is a fixed "Unknown" here, whereas the phone OS names the actual maker.
        /// </summary>
        public static string DeviceManufacturer { get { return "Unknown"; } }
    }

    public static class DeviceExtendedProperties
    {
        /// <summary>
        /// No name is found and the value is always null, whereas the phone OS answers names such
        /// as DeviceUniqueId with a value.
        /// </summary>
        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            propertyValue = null;
            return false;
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public sealed class PhoneApplicationService
    {
        public static PhoneApplicationService Current { get; } = new PhoneApplicationService();
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
    }
}

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings : Dictionary<string, object>
    {
        public static IsolatedStorageSettings ApplicationSettings { get; } = new IsolatedStorageSettings();

        public bool TryGetValue<T>(string key, out T value)
        {
            object o;
            bool found = base.TryGetValue(key, out o);
            value = found ? (T)o : default(T);
            return found;
        }

        /// <summary>
        /// Nothing is written, so settings last only while the process runs, whereas the phone OS
        /// saves them to the app's isolated storage.
        /// </summary>
        public void Save()
        {
        }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public void BeginInvoke(Action a)
        {
            a();
        }
    }
}

namespace System.Windows
{
    using System.Windows.Threading;

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public enum TextWrapping
    {
        Wrap,
        NoWrap
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine(caption + ": " + messageBoxText);
            return MessageBoxResult.OK;
        }
    }

    public sealed class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class Application
    {
        public static Application Current { get; } = new Application();

        public void Terminate()
        {
            Environment.Exit(0);
        }
    }
}

namespace System.Windows.Media
{
    public class Transform
    {
    }

    public class ScaleTransform : Transform
    {
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
    }
}

namespace System.Windows.Input
{
    public enum Key
    {
        None,
        Enter
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public enum InputScopeNameValue
    {
        Default,
        Url,
        EmailNameOrAddress,
        Number,
        TelephoneNumber,
        Text,
        Formula,
        NameOrPhoneNumber
    }

    public class InputScopeName
    {
        public InputScopeNameValue NameValue { get; set; }
    }

    public class InputScope
    {
        public IList<InputScopeName> Names { get; } = new List<InputScopeName>();
    }
}

namespace System.Windows.Controls
{
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;

    public class Control
    {
        public Dispatcher Dispatcher { get; } = new Dispatcher();
        public Transform RenderTransform { get; set; }
        public event RoutedEventHandler LostFocus;
        public event KeyEventHandler KeyUp;

        /// <summary>
        /// No focus moves and success is always reported; nothing here raises LostFocus or KeyUp,
        /// which the phone OS raises on user input.
        /// </summary>
        public bool Focus()
        {
            return true;
        }
    }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : Control
    {
        private string text = string.Empty;
        public event TextChangedEventHandler TextChanged;
        public bool AcceptsReturn { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public InputScope InputScope { get; set; }

        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                if (TextChanged != null)
                    TextChanged(this, new TextChangedEventArgs());
            }
        }

        /// <summary>
        /// The arguments are ignored and no selection is kept, unlike the phone OS TextBox, which
        /// selects the given range.
        /// </summary>
        public void Select(int start, int length)
        {
        }
    }

    public class PasswordBox : Control
    {
        private string password = string.Empty;
        public event RoutedEventHandler PasswordChanged;

        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                if (PasswordChanged != null)
                    PasswordChanged(this, new RoutedEventArgs());
            }
        }
    }

    public class DrawingSurfaceBackgroundGrid : Control
    {
        public IList<Control> Children { get; } = new List<Control>();
    }
}
