/*
 * Runs the whole program through RunningProgram against simulated cameras, using the sensor
 * configuration copied from the build output. Each camera is followed from the device dialog
 * through the detection steps, Fix and the test. Success shows in the messages, in the device
 * dialog coming back, and in PixelFix.Database.csv, where a line ends with the camera's serial.
 * The tests cover mono and colour cameras, an incremental storage, a failed test with retry,
 * reconnection before the test, and an unknown sensor.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PixelFix.Properties;
using Xunit;
using static PixelFix.Tests.SimulatedCamera;

namespace PixelFix.Tests
{
    /// <summary>
    /// The program's states, run through its own window with the shipped sensor configuration.
    /// </summary>
    public class ProgramTests : WorkingDirectory
    {
        private const string ColourSensor = "DeviceType='Color12Bit' SensorType='ColorVGA' Width='64' Height='48' ";

        public ProgramTests()
        {
            // xUnit creates a new instance for each test, so every test starts with a fresh copy
            // of the configuration.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PixelFix.CameraConfiguration.xml"), "PixelFix.CameraConfiguration.xml");
        }

        private static string[] Done()
        {
            // Gives an empty array while no file exists, so FirstDone's FirstOrDefault stays null
            // and Wait keeps polling.
            return File.Exists("PixelFix.Database.csv") ? File.ReadAllLines("PixelFix.Database.csv") : new string[0];
        }

        /// <summary>
        /// The frame thread records the camera after it posts the message to the window.
        /// </summary>
        private static string FirstDone()
        {
            return RunningProgram.Wait(() => Done().FirstOrDefault(), "the camera recorded as done");
        }

        [Fact]
        public void ClosedCapStepFindsHotPixelsAndFixWritesThemThenTheTestPasses()
        {
            Describe(Camera("Mono UVC", "Serial='501' DeviceClass='UvcCameraDevice' DriverVersion='2.3.5.0' " + MonoSensor, Hot(10, 10) + Hot(50, 30)));
            using (var program = new RunningProgram())
            {
                program.Choose("Mono UVC");
                program.WaitForMessage("Found 2 pixels.");
                program.Press("Fix");

                program.WaitForMessage(Resources.MessageOK);
                RunningProgram.Wait(() => RunningProgram.OpenForm<SelectDevice>(), "the device dialog for the next camera");
                // The database line ends with the Serial attribute, 501.
                Assert.EndsWith(",501", FirstDone());
            }
        }

        [Fact]
        public void ColourCameraTakesAClosedCapStepThenAnOpenCapStep()
        {
            const string camera = "Colour 33U";
            // Builds the same camera with the cap either closed or open, plus a bad pixel at (21,
            // 30). The test switches the description each time the program asks for the cap to be
            // opened or closed.
            Func<bool, string> describe = closed => Camera(camera, "Serial='502' DeviceClass='_33UDevice' Capacity='64' " + ColourSensor + "CapClosed='" + closed + "'",
                Hot(10, 10) + "<BadPixel X='21' Y='30'/>");

            Describe(describe(true));
            using (var program = new RunningProgram())
            {
                program.Choose(camera);
                program.WaitForMessage("Found 1 pixels.");
                program.Press("Fix");

                program.WaitForMessage(Resources.StatusOpenCap);
                Describe(describe(false));
                program.WaitForMessage("Found 2 (+1) pixels.");
                program.Press("Fix");

                program.WaitForMessage(Resources.StatusCloseCap);
                Describe(describe(true));
                program.WaitForMessage(Resources.MessageOK);

                Describe(describe(false));
                var frame = Frame(camera);
                // Each fixed pixel must read the same as the pixel two columns to its left, its
                // neighbour in the same Bayer colour plane.
                Assert.Equal(frame[19, 30], frame[21, 30]);
                Assert.Equal(frame[8, 10], frame[10, 10]);
            }
        }

        [Fact]
        public void FixOnAnIncrementalCameraWritesAtOnceAndNextCameraLeavesIt()
        {
            Describe(Camera("Mono DFW", "Serial='503' DeviceClass='FWCamCameraDevice' FWCamDeviceSubClass='DFW' " + MonoSensor, Hot(3, 3) + Hot(60, 40)));
            using (var program = new RunningProgram())
            {
                program.Choose("Mono DFW");
                program.WaitForMessage("Found 2 pixels.");
                program.Press("Fix");

                // On an incremental storage, Fix writes the pixels at once, so the step finds
                // nothing left and the camera is already recorded as done.
                program.WaitForMessage("Found 0 (+0) pixels.");
                Assert.EndsWith(",503", FirstDone());

                // The Skip button now offers the next camera, and pressing it brings back the
                // device dialog.
                Assert.Equal(Resources.ButtonNextCamera, program.Press("Skip"));
                RunningProgram.Wait(() => RunningProgram.OpenForm<SelectDevice>(), "the device dialog for the next camera");
            }
        }

        [Fact]
        public void TestFailsWhenFixedPixelsStillShowAndRetryStartsOver()
        {
            // The GenICam storage keeps only the first pixel of a horizontal pair.
            Describe(Camera("Mono GenICam", "Serial='504' DeviceClass='GigECamCameraDevice' GigECamDeviceSubClass='IdsPeak' Capacity='8' " + MonoSensor,
                Hot(10, 10) + Hot(11, 10) + Hot(30, 30)));
            using (var program = new RunningProgram())
            {
                program.Choose("Mono GenICam");
                program.WaitForMessage("Found 3 pixels.");
                program.Press("Fix");

                // (11, 10) was not stored, so it still shows and the test fails. Retry then goes
                // back to the device dialog without recording the camera.
                program.WaitForMessage(Resources.MessageFail);
                Assert.Equal(Resources.ButtonRetry, program.Press("Fix"));
                RunningProgram.Wait(() => RunningProgram.OpenForm<SelectDevice>(), "the device dialog");
                Assert.Empty(Done());
            }
        }

        [Fact]
        public void WaitsForTheCameraToBePluggedOutAndInBeforeTheTest()
        {
            Func<bool, string> describe = connected => Camera("Mono FireWire", "Serial='505' DeviceClass='FWCamCameraDevice' FWCamDeviceSubClass='FirewireStandard' Connected='" + connected + "' " + MonoSensor, Hot(20, 20));

            Describe(describe(true));
            // Settings.Default is shared across tests, so the finally block always turns the
            // setting back off.
            Settings.Default["ReconnectDeviceBeforeTestStage"] = true;
            try
            {
                using (var program = new RunningProgram())
                {
                    program.Choose("Mono FireWire");
                    program.WaitForMessage("Found 1 pixels.");
                    program.Press("Fix");

                    // The program waits for the camera to be disconnected and then reconnected.
                    // The test drives both by redescribing Connected.
                    program.WaitForMessage(string.Format(Resources.MessageDisconnect, "Mono FireWire"));
                    Describe(describe(false));
                    program.WaitForMessage(string.Format(Resources.MessageReconnect, "Mono FireWire"));
                    Describe(describe(true));
                    program.WaitForMessage(Resources.MessageOK);
                    Assert.EndsWith(",505", FirstDone());
                }
            }
            finally
            {
                Settings.Default["ReconnectDeviceBeforeTestStage"] = false;
            }
        }

        [Fact]
        public void UnknownSensorShowsTheMessageAndTheDialogAgain()
        {
            Describe(Camera("Unlisted sensor", "DeviceClass='GenericDevice' DeviceType='Mono' SensorType='Unlisted' Width='64' Height='48'"));
            using (var program = new RunningProgram())
            {
                program.Choose("Unlisted sensor");

                // The message box is taken to be any visible form other than the main window and
                // the device dialog. It is closed through Invoke on its own thread.
                var box = RunningProgram.Wait(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !(f is MainForm) && !(f is SelectDevice)), "the message box");
                box.Invoke((Action)box.Close);
                RunningProgram.Wait(() => RunningProgram.OpenForm<SelectDevice>(), "the device dialog again");
            }
        }
    }
}
