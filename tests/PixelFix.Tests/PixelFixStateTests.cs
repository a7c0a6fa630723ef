/*
 * Drives PixelFixState directly against simulated cameras, using a RecordingContext in place of
 * the main window. A small configuration gives the MonoVGA sensor a step that accumulates 3
 * frames. Run enters the state, polls until a condition on the log holds, then exits the state and
 * disposes the control. The tests cover the closed-cap requirement, the sliding window of
 * accumulated frames and the automatic gain switch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using CameraInfo;
using PixelFix.CameraConfiguration;
using PixelFix.ProgramStates;
using PixelFix.Properties;
using TIS.Imaging;
using Xunit;
using static PixelFix.Tests.SimulatedCamera;
using Storages = PixelFix.PixelStorage.PixelStorage;

namespace PixelFix.Tests
{
    /// <summary>
    /// The rules of the detection step, frame by frame.
    /// </summary>
    public class PixelFixStateTests : WorkingDirectory
    {
        /// <summary>
        /// The configuration file must be in the working directory before SensorSettings.Get reads
        /// it. The gain argument goes into the step's Gain attribute. Exit is called before the
        /// control is disposed.
        /// </summary>
        private static RecordingContext Run(string camera, Func<RecordingContext, bool> until, int gain = 100)
        {
            File.WriteAllText("PixelFix.CameraConfiguration.xml",
                "<C><Sensor Name='MonoVGA' Type='Mono'><PixelFixStep Exposure='0.05' Gain='" + gain + "' Accumulate='3'/></Sensor></C>");
            var driver = Driver(camera);
            var state = new PixelFixState(SensorSettings.Get(CameraInformation.Get(driver)), Storages.Get(driver));
            var ctx = new RecordingContext(camera);

            state.Enter(ctx);
            // Wait only returns a non-null value, so the condition is mapped to ctx or null and
            // polled every 20 ms, up to 1500 times.
            RunningProgram.Wait(() => until(ctx) ? ctx : null, "the frames");
            state.Exit(ctx);
            ctx.ImagingControl.Dispose();
            return ctx;
        }

        private static string Found(int n)
        {
            return string.Format(Resources.StatusFoundNPixels, n);
        }

        private const string Sensor = "DeviceClass='GenericDevice' DeviceType='Mono' SensorType='MonoVGA' Width='32' Height='24' ";

        [Fact]
        public void FixWaitsForTheCapAndForTheFirstFrames()
        {
            Describe(Camera("Open cap", Sensor + "CapClosed='false'", Hot(4, 4)));
            // With the cap open the state keeps asking for it to be closed. After more than three
            // prompts, Fix must never have been enabled.
            var open = Run("Open cap", ctx => ctx.Log.Count(e => e == Resources.StatusCloseCap) > 3);
            Assert.DoesNotContain("Fix on", open.Log);

            Describe(Camera("Open cap", Sensor, Hot(4, 4)));
            var closed = Run("Open cap", ctx => ctx.Log.Contains("Fix on")).Log;
            // With the cap closed by default, three frames each find the one hot pixel before Fix
            // is enabled, matching Accumulate='3'.
            Assert.Equal(3, closed.TakeWhile(e => e != "Fix on").Count(e => e == Found(1)));
        }

        [Fact]
        public void PixelsFoundInTheLastAccumulateFramesCount()
        {
            Describe(Camera("Accumulate", Sensor, Hot(4, 4)));
            bool moved = false;
            // After three frames have found (4, 4), the camera is redescribed with the hot pixel
            // moved to (9, 9). The test waits until Fix is on and the latest count has dropped
            // back to one.
            var ctx = Run("Accumulate", c =>
            {
                if (!moved && c.Log.Count(e => e == Found(1)) >= 3)
                {
                    Describe(Camera("Accumulate", Sensor, Hot(9, 9)));
                    moved = true;
                }
                return c.Log.Contains(Found(2)) && c.Log.Last() == "Fix on" && c.Log.Where(e => e.StartsWith("Found")).Last() == Found(1);
            });

            // SkipWhile drops every Found(1) logged before the move shows. The window of the last
            // three frames then holds (4,4),(4,4),(9,9), giving 2, then (4,4),(9,9),(9,9), giving
            // 2, then (9,9) three times, giving 1.
            var found = ctx.Log.Where(e => e.StartsWith("Found")).SkipWhile(e => e == Found(1)).ToList();
            Assert.Equal(new[] { Found(2), Found(2), Found(1) }, found.Take(3));
        }

        [Fact]
        public void GainZeroKeepsAutomaticGainAfterLiveStart()
        {
            Describe(Camera("Auto gain", Sensor, Hot(4, 4)));
            // A gain of 0 in the step, with a condition that ends the run at the first poll.
            var fix = Run("Auto gain", c => true, 0);
            // A test state on the same camera must also leave automatic gain on.
            var check = new RecordingContext("Auto gain");
            var test = new PixelFixTestState(new List<Point>());
            test.Enter(check);
            test.Exit(check);
            check.ImagingControl.Dispose();

            Assert.All(new[] { fix, check }, ctx => Assert.True(((VCDSwitchProperty)ctx.ImagingControl.VCDPropertyItems.FindInterface(
                VCDIDs.VCDID_Gain, VCDIDs.VCDElement_Auto, VCDIDs.VCDInterface_Switch)).Switch));
        }
    }
}
