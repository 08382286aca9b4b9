/*
 * The example host's phone part: uses the bridge's WP8Utility and Control as the phone's player
 * would, on the phone OS stand-in, and prints what each service returns.
 */
using System;
using System.Windows.Controls;
using BridgeInterface;

namespace ExampleHost
{
    static class Phone
    {
        public static void Run(IBridge bridge)
        {
            // Device information.
            IWP8Utility phone = bridge.WP8Utility;
            Console.WriteLine("phone: operating system " + phone.GetOperatingSystem() + ", number " + phone.GetOperatingSystemNumeric());
            Console.WriteLine("phone: memory " + phone.GetDeviceTotalMemory() + " bytes in total, " + phone.GetApplicationCurrentMemoryUsage() + " in use");
            Console.WriteLine("phone: device name \"" + phone.GetDeviceName() + "\", unique id \"" + phone.GetDeviceUniqueId() + "\", DPI " + phone.GetDPI());

            // The keyboard needs the grid that the player draws in.
            try { phone.CreateKeyboard(); }
            catch (ArgumentNullException e) { Console.WriteLine("phone: keyboard before the grid: " + e.Message); }
            var grid = new DrawingSurfaceBackgroundGrid();
            bridge.Control = grid;

            // Idle detection.
            phone.EnableUserIdleDetection = false;
            Console.WriteLine("phone: idle detection turned off, reads " + phone.EnableUserIdleDetection);
            phone.EnableUserIdleDetection = true;
            Console.WriteLine("phone: idle detection turned on, reads " + phone.EnableUserIdleDetection);

            // The keyboard, typed into through the text box it puts in the grid.
            IWP8Keyboard keyboard = phone.CreateKeyboard();
            keyboard.Show("Player", WP8KeyboardType.Default, true, false, false);
            Console.WriteLine("phone: keyboard shown with \"" + keyboard.Text + "\", active " + keyboard.IsActive);
            ((TextBox)grid.Children[0]).Text = "Player One";
            Console.WriteLine("phone: typed into the box, keyboard text \"" + keyboard.Text + "\"");
            keyboard.Hide();
            Console.WriteLine("phone: keyboard hidden, active " + keyboard.IsActive);
            IWP8Keyboard secure = phone.CreateKeyboard();
            secure.Show("password", WP8KeyboardType.Default, false, false, true);
            Console.WriteLine("phone: secure keyboard starts with \"" + secure.Text + "\"");

            // Message box, GC latency and the geolocator.
            phone.DisplayMessageBox("Level complete", "phone: message box");
            phone.SetupGCLatency();
            Console.WriteLine("phone: GC latency mode " + System.Runtime.GCSettings.LatencyMode);
            for (int i = 0; i < 2; i++)
                phone.SetupGeolocator(enable => Console.WriteLine("phone: location service enabled " + enable),
                    (geolocator, position) => Console.WriteLine("phone: geolocator every " + geolocator.ReportInterval + " ms, position " + position));
        }
    }
}
