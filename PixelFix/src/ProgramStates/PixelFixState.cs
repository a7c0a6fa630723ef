/*
 * Runs one detection step of the pixel fix. It sets the camera up for a Y800 live stream and finds
 * defective pixels in every frame. On the Fix button it either writes them to the camera's pixel
 * storage or hands them to the next step. The frame handler publishes its result into _deadPixels
 * under _deadPixelsMutex, and the overlay handler and FixButtonPressed read that list under the
 * same lock. Steps chain through ISensorSettings.NextStep, and each new state receives the pixel
 * lists of earlier steps in _prevDeadPixels. Enter attaches the handlers before live starts, and
 * Exit removes them after live has stopped.
 */
using PixelFix.CameraConfiguration;
using PixelFix.PixelStorage;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TIS.Imaging;

namespace PixelFix.ProgramStates
{
    class PixelFixState : IProgramState
    {
        /// <summary>
        /// Settings for this step: exposure, gain, binning, expected brightness, the accumulation
        /// window and whether a further step follows.
        /// </summary>
        private ISensorSettings _sensorSettings;
        /// <summary>
        /// Destination for the found pixels; its Capabilities flags choose between one Add call per
        /// pixel and one Set of the whole list.
        /// </summary>
        private IPixelStorage _pixelStorage;

        /// <summary>
        /// Latest result published by the frame handler, replaced by a new list on every frame;
        /// only touched under _deadPixelsMutex.
        /// </summary>
        private List<Point> _deadPixels;

        /// <summary>
        /// One list per finished earlier step, drawn in yellow and counted in the status text;
        /// FixButtonPressed appends to this same list object and passes it on.
        /// </summary>
        private List<List<Point>> _prevDeadPixels = new List<List<Point>>();

        private IStateContext _ctx;

        /// <summary>
        /// Set after the first pixel is written to incremental storage; it makes the done record be
        /// written once and turns a later failure into a warning instead of an error.
        /// </summary>
        private bool _partialIncrementalSuccess;

        /// <summary>
        /// Sliding window of per-frame results with at most Accumulate entries, so a pixel found in
        /// any of the last few frames is reported.
        /// </summary>
        private Queue<List<Point>> _accumulatePixels = new Queue<List<Point>>();

        object _deadPixelsMutex = new object();

        /// <summary>
        /// Number of bright frames that must pass before Fix is enabled; it counts down once per
        /// bright frame and is not reset for this instance.
        /// </summary>
        private int _fixUIDelayFrames = 2;
        /// <summary>
        /// True while the frame handler runs; Exit spins on it so the handlers are not removed in
        /// the middle of a frame.
        /// </summary>
        private bool _isInImageAvailable = false;

        public PixelFixState(ISensorSettings sensorSettings, IPixelStorage pixelStorage)
        {
            _sensorSettings = sensorSettings;
            _pixelStorage = pixelStorage;
        }

        /// <summary>
        /// Used for a following step: the chained constructor sets settings and storage, then the
        /// earlier steps' lists replace the empty default.
        /// </summary>
        public PixelFixState(List<List<Point>> prevDeadPixels, ISensorSettings sensorSettings, IPixelStorage pixelStorage) : this(sensorSettings, pixelStorage)
        {
            _prevDeadPixels = prevDeadPixels;
        }

        /// <summary>
        /// True when the storage accepts pixels one at a time through Add instead of a full
        /// replacement through Set.
        /// </summary>
        bool IsPixelStorageIncremental
        {
            get
            {
                return (_pixelStorage.Capabilities & PixelStorageCapabilities.IsIncremental) != 0;
            }
        }

        /// <summary>
        /// Zero exposure or gain selects automatic mode, and a missing brightness or frame rate
        /// falls back to the default or the maximum. White balance, sharpness and denoise are
        /// always put to neutral or default values.
        /// </summary>
        void ApplySensorSettings(ICImagingControl ic, ISensorSettings settings)
        {
            if (settings.ExposureTime == 0)
                ICHelpers.SetExposureAuto(ic);
            else
                ICHelpers.SetExposureValue(ic, settings.ExposureTime);

            if (settings.Gain == 0)
                ICHelpers.SetGainAuto(ic);
            else
                ICHelpers.SetGainValue(ic, settings.Gain);

            ICHelpers.SetWhiteBalanceNeutral(ic);
            ICHelpers.SetSharpnessDefault(ic);
            ICHelpers.SetDenoiseDefault(ic);

            if (settings.Brightness.HasValue)
                ICHelpers.SetBrightnessValue(ic, settings.Brightness.Value);
            else
                ICHelpers.SetBrightnessDefault(ic);

            if (settings.FPS.HasValue)
                ic.DeviceFrameRate = settings.FPS.Value;
            else
                ICHelpers.SelectMaxFPS(ic);
        }

        public void Enter(IStateContext ctx)
        {
            _ctx = ctx;

            // Ensure live is stopped.
            if(ctx.ImagingControl.LiveVideoRunning)
                ctx.ImagingControl.LiveStop();

            // Clear the list of dead pixels until we start receiving the video again.
            lock (_deadPixelsMutex)
            {
                _deadPixels = new List<Point>();
            }

            ICHelpers.SelectY800VideoFormat(ctx.ImagingControl, _sensorSettings.BinningFactor);

            // Calls the control's protected OnResize through reflection with empty arguments, so
            // the control runs its resize handling after the video format change.
            typeof(Control).GetMethod("OnResize", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(ctx.ImagingControl, new object[] { EventArgs.Empty });

            // Non-incremental storage is given null before detection starts; incremental storage
            // keeps its contents and only the partial-success flag is cleared.
            if (!IsPixelStorageIncremental)
                _pixelStorage.Set(null);
            else
                _partialIncrementalSuccess = false;

            ICHelpers.DisableEmpiaPatternFix(ctx.ImagingControl);
            ICHelpers.DisableDriverOverlay(ctx.ImagingControl);

            ICHelpers.SetPartialScanOffsetAuto(ctx.ImagingControl);

            ApplySensorSettings(ctx.ImagingControl, _sensorSettings);

            // Flipping is switched off where the device supports it, so frames arrive unflipped.
            if (ctx.ImagingControl.DeviceFlipHorizontalAvailable)
                ctx.ImagingControl.DeviceFlipHorizontal = false;

            if (ctx.ImagingControl.DeviceFlipVerticalAvailable)
                ctx.ImagingControl.DeviceFlipVertical = false;

            ctx.ImagingControl.OverlayUpdateEventEnable = true;

            // The overlay is drawn at the frame grabber output pin as a 32-bit RGB bitmap, and
            // OverlayUpdate fires for it because of the flag set above.
            ctx.ImagingControl.OverlayBitmapPosition = PathPositions.DeviceFrameGrabberOutPin;
            ctx.ImagingControl.OverlayBitmapAtPath[PathPositions.DeviceFrameGrabberOutPin].Enable = true;
            ctx.ImagingControl.OverlayBitmapAtPath[PathPositions.DeviceFrameGrabberOutPin].ColorMode = OverlayColorModes.Rgb32;

            ctx.ImagingControl.LiveCaptureContinuous = true;
            // The sink delivers Y800 frames through ImageAvailable; both handlers are attached
            // before LiveStart.
            ctx.ImagingControl.Sink = new FrameHandlerSink(false, 1, new FrameType("Y800"));
            ctx.ImagingControl.ImageAvailable += PixelFixImageAvailable;
            ctx.ImagingControl.OverlayUpdate += PixelFixOverlayUpdate;

            ctx.ImagingControl.LiveStart();

            // Some options appear to have late effect. Need to re-apply a fixed gain
            if (_sensorSettings.Gain != 0)
                ICHelpers.SetGainValue(ctx.ImagingControl, _sensorSettings.Gain);

            // The first status asks for a closed cap whatever the expected brightness; the frame
            // handler replaces it on the first frame in either branch.
            ctx.UserMessage = Properties.Resources.StatusCloseCap;
            ctx.UIBackgroundColor = Color.Blue;
            ctx.DisableFixButton();
            ctx.DisableSkipButton();
        }

        public void Exit(IStateContext ctx)
        {
            ctx.ImagingControl.LiveStop();
            // Application.DoEvents keeps the UI message loop running until a frame handler that
            // started before LiveStop has finished.
            while (_isInImageAvailable)
            {
                Application.DoEvents();
            }
            ctx.ImagingControl.ImageAvailable -= PixelFixImageAvailable;
            ctx.ImagingControl.OverlayUpdate -= PixelFixOverlayUpdate;

            ctx.DisableFixButton();
            ctx.DisableSkipButton();
        }

        /// <summary>
        /// For each frame it checks the expected brightness, finds pixels and merges them with
        /// recent frames. It then updates status and buttons and publishes the merged list for the
        /// overlay and the Fix button.
        /// </summary>
        void PixelFixImageAvailable(object sender, ICImagingControl.ImageAvailableEventArgs e)
        {
            _isInImageAvailable = true;

            int pixelLimit = 0;

            // Without a readable maximum the limit is 320 * 24 * 2 = 15360 pixels per frame.
            if ((_pixelStorage.Capabilities & PixelStorageCapabilities.CanReadMaxCount) != 0)
                pixelLimit = _pixelStorage.MaxPixelCount;
            else
                pixelLimit = 320 * 24 * 2; // Default limit.

            List<Point> detectedDeadPixels = new List<Point>();

            int threshold = Properties.Settings.Default.PixelFixBlackThreshold;
            int exposureThreshold = 0;
            // Gray expected brightness means the cap is open, so both thresholds are replaced with
            // fixed values for the bright image.
            if (_sensorSettings.ExpectedBrightness == ExpectedBrightness.Gray)
            {
                exposureThreshold = 108;
                threshold = 148;
            }

            // Detect dead pixels.
            if (!PixelFix.CheckImageBrightness(e.ImageBuffer, exposureThreshold, threshold))
            {
                // A frame that fails the brightness check asks the user to close or open the cap
                // and disables Fix. The empty list published below clears the red marks, while the
                // accumulation window is kept.
                if (_sensorSettings.ExpectedBrightness == ExpectedBrightness.Black)
                    _ctx.UserMessage = Properties.Resources.StatusCloseCap;
                else
                    _ctx.UserMessage = Properties.Resources.StatusOpenCap;
                _ctx.UIBackgroundColor = Color.Blue;
                _ctx.DisableFixButton();
            }
            else
            {
                // Black frames are searched with the hot-pixel threshold and gray frames for bad
                // color-plane pixels; both searches stop at pixelLimit.
                if (_sensorSettings.ExpectedBrightness == ExpectedBrightness.Black)
                    detectedDeadPixels = PixelFix.FindDeadPixels(e.ImageBuffer, Properties.Settings.Default.PixelFixHotThreshold, pixelLimit);
                else
                    detectedDeadPixels = PixelFix.FindBadColorPlanePixels(e.ImageBuffer, pixelLimit);

                // Accumulate detection result with previously detected pixels.
                _accumulatePixels.Enqueue(detectedDeadPixels);

                // Example: with Accumulate 3, the fourth frame's list is enqueued and the first is
                // dropped, so the union covers frames two to four.
                if (_accumulatePixels.Count > _sensorSettings.Accumulate)
                    _accumulatePixels.Dequeue();

                // Reverse puts the newest frame first, and Distinct keeps the first occurrence of
                // each point, so the merged list has no duplicates and starts with the newest
                // frame's points.
                detectedDeadPixels = _accumulatePixels.Reverse().SelectMany(lst => lst).Distinct().ToList();

                string detectedDeadPixelsStr = detectedDeadPixels.Count.ToString();
                // Earlier steps are shown as a sum; for example 12 found now after steps of 5 and
                // 3 pixels gives "12 (+8)".
                if (_prevDeadPixels.Count > 0)
                    detectedDeadPixelsStr += string.Format(" (+{0})", _prevDeadPixels.Select(l => l.Count).Sum());
                _ctx.UserMessage = string.Format(Properties.Resources.StatusFoundNPixels, detectedDeadPixelsStr);
                _ctx.UIBackgroundColor = Color.Red;

                // The first two bright frames keep Fix disabled, so the third is the earliest on
                // which the user can fix.
                if (_fixUIDelayFrames > 0)
                {
                    _fixUIDelayFrames--;
                    _ctx.DisableFixButton();
                }
                else
                {
                    _ctx.ConfigureFixButton(true, Properties.Resources.ButtonFix);
                    // Skipping to the next camera is offered only with incremental storage.
                    if (IsPixelStorageIncremental)
                        _ctx.ConfigureSkipButton(true, Properties.Resources.ButtonNextCamera);
                }
            }

            // Publishing swaps the reference, so a reader holding the lock sees either the old or
            // the new list, never one still being built.
            lock (_deadPixelsMutex)
            {
                _deadPixels = detectedDeadPixels;
            }
            _isInImageAvailable = false;
        }

        void PixelFixOverlayUpdate(object sender, ICImagingControl.OverlayUpdateEventArgs e)
        {
            // Resets the overlay to its drop-out color first, so marks from earlier frames do not
            // remain.
            e.overlay.Fill(e.overlay.DropOutColor);
            lock (_deadPixelsMutex)
            {
                foreach (Point pt in _deadPixels)
                {
                    // The frame spans from 3 pixels left and above to 4 pixels right and below the
                    // point; (50,60) gives the rectangle 47,57 to 54,64.
                    e.overlay.DrawFrameRect(Color.Red, pt.X - 3, pt.Y - 3, (pt.X + 3) + 1, (pt.Y + 3) + 1);
                }

                // Pixels from earlier steps get the same frame in yellow.
                foreach (Point pt in _prevDeadPixels.SelectMany(x => x))
                {
                    e.overlay.DrawFrameRect(Color.Yellow, pt.X - 3, pt.Y - 3, (pt.X + 3) + 1, (pt.Y + 3) + 1);
                }
            }
        }

        /// <summary>
        /// Returning null keeps this state active.
        /// </summary>
        public IProgramState Callback(IStateContext ctx)
        {
            return null;
        }

        /// <summary>
        /// Leaves this camera without writing the current step's pixels.
        /// </summary>
        public IProgramState SkipButtonPressed(IStateContext ctx)
        {
            return new SelectDeviceState();
        }

        /// <summary>
        /// Maps pixels from the binned, partial-scan image back to full sensor coordinates in
        /// place. Each coordinate is multiplied by the binning factor, then the partial-scan offset
        /// is added. Example: (10,20) with factor 2 and offset (100,50) becomes (120,90).
        /// </summary>
        void TranslateDeadPixelsForPartialScan(IStateContext ctx, List<Point> pixels)
        {
            // Translate pixels based on active bining and offset.
            Point offset = ICHelpers.GetPartialScanOffset(ctx.ImagingControl);
            int factor = ICHelpers.GetBinningFactor(ctx.ImagingControl);
            for (int i = 0; i < pixels.Count; i++)
            {
                Point scaled = new Point(pixels[i].X * factor, pixels[i].Y * factor);

                pixels[i] = scaled + new Size(offset);
            }
        }

        /// <summary>
        /// Lazily yields the lists round-robin by index, skipping lists that are used up;
        /// [[a,b,c],[d]] yields a, d, b, c. The sequence is rebuilt on each enumeration, and Max
        /// throws if pixelLists is empty.
        /// </summary>
        static IEnumerable<Point> Interweave(List<List<Point>> pixelLists)
        {
            int numberOfPixelLists = pixelLists.Count;
            int pixelListLengthMax = pixelLists.Max(lst => lst.Count);
            for (int i = 0; i < pixelListLengthMax; ++i)
            {
                for (int j = 0; j < numberOfPixelLists; ++j)
                {
                    if (pixelLists[j].Count <= i)
                        continue;

                    yield return pixelLists[j][i];
                }
            }
        }

        /// <summary>
        /// Translates the current result to sensor coordinates and appends it to the earlier steps.
        /// With a next step configured it moves there. Otherwise it writes the interleaved pixels
        /// to storage and, for full-replacement storage, moves on to testing.
        /// </summary>
        public IProgramState FixButtonPressed(IStateContext ctx)
        {
            lock (_deadPixelsMutex)
            {
                // Translation changes the published list in place, so it runs under the same lock
                // the frame handler uses.
                TranslateDeadPixelsForPartialScan(ctx, _deadPixels);

                // deadPixels is the same list object as _prevDeadPixels, so the current result is
                // appended to it and handed to the next step.
                List<List<Point>> deadPixels = _prevDeadPixels;
                deadPixels.Add(_deadPixels);

                if (_sensorSettings.NextStep != null)
                    return new PixelFixState(deadPixels, _sensorSettings.NextStep, _pixelStorage);

                try
                {
                    DeviceInfo deviceInfo = DeviceInfo.FromDeviceCurrent(ctx.ImagingControl);

                    IEnumerable<Point> combined = Interweave(deadPixels);

                    // Incremental storage receives one pixel per Add call, and after the first Add
                    // returns the camera is recorded as done once.
                    if (IsPixelStorageIncremental)
                    {
                        foreach (Point p in combined)
                        {
                            _pixelStorage.Add((ushort)p.X, (ushort)p.Y);

                            if (!_partialIncrementalSuccess)
                            {
                                _partialIncrementalSuccess = true;
                                Database.SavePixelFixDone(deviceInfo.SerialNumber);
                            }
                        }
                    }
                    else
                    {
                        // The wait cursor covers the single Set call, which receives the whole
                        // interleaved sequence as coordinate tuples.
                        _ctx.UICursor = Cursors.WaitCursor;

                        _pixelStorage.Set(combined.Select(p => Tuple.Create((ushort)p.X, (ushort)p.Y)));

                        _ctx.UICursor = Cursors.Default;

                        // Enumerates the interleaving again, so the first 100 test pixels take
                        // points from every step in turn rather than from the first list only.
                        List<Point> testPixels = combined.Take(100).ToList();
                        if (Properties.Settings.Default.ReconnectDeviceBeforeTestStage)
                            return new WaitForDisconnectState(deviceInfo, testPixels);
                        else
                            return new PixelFixTestState(testPixels);
                    }
                }
                catch (Exception ex)
                {
                    _ctx.UICursor = Cursors.Default;
                    // An error before any incremental write shows the exception message; after a
                    // partial incremental write a warning is shown instead.
                    if (!_partialIncrementalSuccess)
                        MessageBox.Show(string.Format(Properties.Resources.MessagePixelFixError, ex.Message), "Production PixelFix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else
                        MessageBox.Show(string.Format(Properties.Resources.MessagePixelFixFailed), "Production PixelFix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // Reached after incremental writes or a failure; the state stays active and the
                // next frame publishes a new list.
                _deadPixels.Clear();
            }
            return null;
        }
    }
}
