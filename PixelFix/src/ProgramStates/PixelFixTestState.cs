/*
 * Checks the result of a pixel write. It restarts live video with the sensor's own settings,
 * detects hot pixels again on dark frames and compares them with the test pixels handed over from
 * the fix step. The frame handler writes _detectedDeadPixels, and the overlay handler reads it to
 * circle each test pixel red or green; both lock on that list. After seven qualifying frames,
 * every further frame is judged. A pass records the camera as done and schedules the callback back
 * to device selection; a fail offers Retry, which also returns there.
 */
using PixelFix.CameraConfiguration;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TIS.Imaging;

namespace PixelFix.ProgramStates
{
    class PixelFixTestState : IProgramState
    {
        /// <summary>
        /// Result of the previous qualifying frame; it is compared with the test pixels and shown
        /// by the overlay.
        /// </summary>
        private List<Point> _detectedDeadPixels;
        /// <summary>
        /// Sensor coordinates of pixels that were written and should no longer be detected.
        /// </summary>
        private List<Point> _testPixels;

        private IStateContext _ctx;

        /// <summary>
        /// Number of dark frames whose result is only stored, not judged.
        /// </summary>
        private int _frameDelay = 7;

        public PixelFixTestState(List<Point> testPixels)
        {
            _testPixels = testPixels;
        }

        public void Enter(IStateContext ctx)
        {
            _ctx = ctx;

            // Ensure live is stopped.
            if (ctx.ImagingControl.LiveVideoRunning)
                ctx.ImagingControl.LiveStop();

            // Clear the list of dead pixels until we start receiving the video again.
            _detectedDeadPixels = new List<Point>();

            // Check expected sensor size to set bounds.
            CameraInfo.ICameraInformation cameraInfo = CameraInfo.CameraInformation.Get(ctx.ImagingControl.DeviceCurrent.GetInternalInterface<object>());
            if (cameraInfo == null)
                throw new Exception("Unknown Camera");

            ISensorSettings sensorSettings = SensorSettings.Get(cameraInfo);
            if (sensorSettings == null)
                throw new Exception("Unknown Sensor Type");

            ICHelpers.SelectY800VideoFormat(ctx.ImagingControl, sensorSettings.BinningFactor);

            if (sensorSettings.FPS.HasValue)
                ctx.ImagingControl.DeviceFrameRate = sensorSettings.FPS.Value;
            else
                ICHelpers.SelectMaxFPS(ctx.ImagingControl);

            // Exposure is always set to the configured value, even zero, unlike the fix step,
            // where zero selects auto.
            ICHelpers.SetExposureValue(ctx.ImagingControl, sensorSettings.ExposureTime);
            if (sensorSettings.Gain == 0)
                ICHelpers.SetGainAuto(ctx.ImagingControl);
            else
                ICHelpers.SetGainValue(ctx.ImagingControl, sensorSettings.Gain);

            ICHelpers.DisableEmpiaPatternFix(ctx.ImagingControl);
            ICHelpers.DisableDriverOverlay(ctx.ImagingControl);

            ctx.ImagingControl.OverlayUpdateEventEnable = true;
            ctx.ImagingControl.OverlayBitmapPosition = PathPositions.DeviceFrameGrabberOutPin;
            ctx.ImagingControl.OverlayBitmapAtPath[PathPositions.DeviceFrameGrabberOutPin].Enable = true;
            ctx.ImagingControl.OverlayBitmapAtPath[PathPositions.DeviceFrameGrabberOutPin].ColorMode = OverlayColorModes.Rgb32;

            ctx.ImagingControl.LiveCaptureContinuous = true;
            ctx.ImagingControl.Sink = new FrameHandlerSink(false, 1, new FrameType("Y800"));
            ctx.ImagingControl.ImageAvailable += PixelFixTestImageAvailable;
            ctx.ImagingControl.OverlayUpdate += PixelFixTestOverlayUpdate;

            ctx.ImagingControl.LiveStart();

            // Some options appear to have late effect. Need to re-apply exposure and a fixed gain
            ICHelpers.SetExposureValue(ctx.ImagingControl, sensorSettings.ExposureTime);
            if (sensorSettings.Gain != 0)
                ICHelpers.SetGainValue(ctx.ImagingControl, sensorSettings.Gain);

            ctx.UserMessage = Properties.Resources.StatusCloseCap;
            ctx.DisableSkipButton();
            ctx.DisableFixButton();
        }

        public void Exit(IStateContext ctx)
        {
            ctx.ImagingControl.LiveStop();

            ctx.ImagingControl.ImageAvailable -= PixelFixTestImageAvailable;
            ctx.ImagingControl.OverlayUpdate -= PixelFixTestOverlayUpdate;

            ctx.DisableSkipButton();
            ctx.DisableFixButton();
        }

        void PixelFixTestImageAvailable(object sender, ICImagingControl.ImageAvailableEventArgs e)
        {
            List<Point> detectedDeadPixels = new List<Point>();

            // Up to 1000 pixels per frame, more than the at most 100 test pixels handed over.
            int pixelLimit = 1000;

            // Detect dead pixels.
            if (PixelFix.CheckImageBrightness(e.ImageBuffer, 0, Properties.Settings.Default.PixelFixBlackThreshold))
            {
                // Only frames that pass the black brightness check are used; other frames leave
                // the state and status unchanged.
                detectedDeadPixels = PixelFix.FindDeadPixels(e.ImageBuffer, Properties.Settings.Default.PixelFixHotThreshold, pixelLimit);

                lock (_detectedDeadPixels)
                {
                    // Each of the first seven dark frames only stores its result and returns
                    // without judging.
                    if (_frameDelay > 0)
                    {
                        _frameDelay--;
                        _detectedDeadPixels = detectedDeadPixels;
                        return;
                    }


                    // Counts test pixels still found in the previous frame's list, since
                    // _detectedDeadPixels is replaced only after judging.
                    int misses = _testPixels.Where(_detectedDeadPixels.Contains).Count();
                    // Example: 11 of 100 still found gives 0.11 and fails, while 10 gives 0.1 and
                    // passes. With no test pixels, 0/0 is NaN, the comparison is false and the
                    // check passes.
                    float perc = misses / (float)_testPixels.Count;
                    if (perc > 0.1f)
                    {
                        _ctx.UserMessage = Properties.Resources.MessageFail;
                        _ctx.UIBackgroundColor = Color.Red;

                        _ctx.DisableSkipButton();
                        // Retry goes through FixButtonPressed, which returns to device selection.
                        // Frames are still judged while it is shown, so a later frame can still
                        // pass.
                        _ctx.ConfigureFixButton(true, Properties.Resources.ButtonRetry);
                    }
                    else
                    {
                        _ctx.UserMessage = Properties.Resources.MessageOK;
                        _ctx.UIBackgroundColor = Color.Green;

                        DeviceInfo di = DeviceInfo.FromDeviceCurrent(_ctx.ImagingControl);
                        Database.SavePixelFixDone(di.SerialNumber);

                        // Callback then moves to device selection for the next camera; no later
                        // frame is judged or recorded again.
                        _ctx.ImagingControl.ImageAvailable -= PixelFixTestImageAvailable;
                        _ctx.SetupCallback(1);
                    }

                    // Stored after judging, so the next frame is compared with this one and the
                    // overlay draws it.
                    _detectedDeadPixels = detectedDeadPixels;
                }
            }
        }

        void PixelFixTestOverlayUpdate(object sender, ICImagingControl.OverlayUpdateEventArgs e)
        {
            lock (_detectedDeadPixels)
            {
                e.overlay.Fill(e.overlay.DropOutColor);

                // Draw missed targets.
                int radius = 10;
                // Each test pixel gets a circle of radius 10: red while it is still detected,
                // green once it is gone.
                foreach (Point p in _testPixels)
                {
                    Color drawColor = _detectedDeadPixels.Contains(p) ? Color.Red : Color.LimeGreen;
                    e.overlay.DrawFrameEllipse(drawColor, p.X - radius, p.Y - radius, p.X + radius, p.Y + radius);
                }
            }
        }

        /// <summary>
        /// Reached after a pass through SetupCallback(1).
        /// </summary>
        public IProgramState Callback(IStateContext ctx)
        {
            return new SelectDeviceState();
        }

        public IProgramState SkipButtonPressed(IStateContext ctx)
        {
            return new SelectDeviceState();
        }

        /// <summary>
        /// Acts as the Retry action after a failed check.
        /// </summary>
        public IProgramState FixButtonPressed(IStateContext ctx)
        {
            return new SelectDeviceState();
        }
    }
}
