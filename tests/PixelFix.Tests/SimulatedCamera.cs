/*
 * Builds XML camera descriptions, points PIXELFIX_CAMERAS at a file holding them, and reads back a
 * device's internal interface or one frame through ICImagingControl. Tests combine Camera and Hot
 * strings in a Describe call before opening a device by name with Driver or Frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TIS.Imaging;

namespace PixelFix.Tests
{
    /// <summary>
    /// Describes the stand-in's cameras for a test and reads what they show.
    /// </summary>
    public static class SimulatedCamera
    {
        /// <summary>
        /// The trailing space lets further attributes be appended before the string goes in as
        /// Camera's attributes argument.
        /// </summary>
        public const string MonoSensor = "DeviceType='Mono' SensorType='MonoVGA' Width='64' Height='48' ";

        public static string Camera(string name, string attributes, string pixels = "")
        {
            return string.Format("<Camera Name='{0}' {1}>{2}</Camera>", name, attributes, pixels);
        }

        public static string Hot(int x, int y)
        {
            return string.Format("<HotPixel X='{0}' Y='{1}'/>", x, y);
        }

        /// <summary>
        /// Each description goes to a new file, so the stand-in reads it at once.
        /// </summary>
        public static void Describe(params string[] cameras)
        {
            // A new GUID per call gives each description its own file; earlier files are left in
            // place.
            var path = Path.Combine(Path.GetTempPath(), "PixelFix.Tests", Guid.NewGuid().ToString("N") + ".xml");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<Cameras>" + string.Concat(cameras) + "</Cameras>");
            Environment.SetEnvironmentVariable("PIXELFIX_CAMERAS", path);
        }

        public static object Driver(string name)
        {
            // First throws if no device has that name; the control is disposed after the interface
            // is fetched.
            using (var ic = new ICImagingControl())
                return ic.Devices.First(d => d.Name == name).GetInternalInterface<object>();
        }

        public static ImageBuffer Frame(string name)
        {
            using (var ic = new ICImagingControl())
            using (var received = new ManualResetEventSlim())
            {
                ImageBuffer frame = null;
                ic.Device = name;
                ic.LiveCaptureContinuous = true;
                // One Y800 (8-bit grey) buffer is enough, since only the first delivered image is
                // kept.
                ic.Sink = new FrameHandlerSink(false, 1, new FrameType("Y800"));
                ic.ImageAvailable += (sender, e) => { frame = e.ImageBuffer; received.Set(); };
                ic.LiveStart();
                // Waits up to ten seconds; if no image arrives, frame stays null and null is
                // returned.
                received.Wait(10000);
                ic.LiveStop();
                return frame;
            }
        }
    }
}
