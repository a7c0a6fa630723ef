// Stand-in for the imaging control, which these machines lack. It opens the simulated cameras
// of SimulatedCameras.xml, makes their Y800 frames on a background thread after LiveStart,
// raises ImageAvailable and then OverlayUpdate on that thread, and paints the last frame with
// its overlay.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CameraInfo;
using SimulatedCameras;

namespace TIS.Imaging
{
    public class ICImagingControl : Control
    {
        public class ImageAvailableEventArgs : EventArgs
        {
            internal ImageAvailableEventArgs(ImageBuffer buffer)
            {
                ImageBuffer = buffer;
            }

            public ImageBuffer ImageBuffer { get; private set; }
        }

        public class OverlayUpdateEventArgs : EventArgs
        {
            internal OverlayUpdateEventArgs(OverlayBitmap overlay)
            {
                this.overlay = overlay;
            }

            public OverlayBitmap overlay { get; private set; }
        }

        private TIS.Imaging.Device _device;
        private Thread _live;
        private volatile bool _stopLive;
        private Bitmap _display;
        private readonly object _displayMutex = new object();

        public ICImagingControl()
        {
            BackColor = Color.Black;
            DoubleBuffered = true;
            OverlayBitmapAtPath = new Dictionary<PathPositions, OverlayBitmap>() { { PathPositions.DeviceFrameGrabberOutPin, new OverlayBitmap() } };
        }

        #region Devices
        /// <summary>
        /// The connected cameras.
        /// </summary>
        public TIS.Imaging.Device[] Devices
        {
            get { return CameraFile.Read().Where(c => c.Description.Connected).Select(c => new TIS.Imaging.Device(c)).ToArray(); }
        }

        /// <summary>
        /// Set a camera's name to open it, "" to close; opening one that is not connected throws.
        /// </summary>
        public string Device
        {
            get { return _device == null ? "" : _device.Name; }
            set
            {
                LiveStop();
                _device = null;
                VCDPropertyItems = null;
                if (value == "")
                    return;

                var device = Devices.FirstOrDefault(d => d.Name == value);
                if (device == null)
                    throw new COMException("Device not connected: " + value);

                _device = device;
                VCDPropertyItems = new VCDPropertyItems(device.Driver.DeviceType != DeviceType.Mono);
                VideoFormat = VideoFormats[0];
                DeviceFrameRate = DeviceFrameRates.Max();
            }
        }

        public TIS.Imaging.Device DeviceCurrent
        {
            get { return _device; }
        }

        public VCDPropertyItems VCDPropertyItems { get; private set; }

        public bool DeviceFlipHorizontalAvailable { get { return _device != null; } }
        public bool DeviceFlipHorizontal { get; set; }
        public bool DeviceFlipVerticalAvailable { get { return _device != null; } }
        public bool DeviceFlipVertical { get; set; }
        #endregion

        #region Video formats and frame rates
        public VideoFormatDesc[] VideoFormatDescs
        {
            get { return new[] { new VideoFormatDesc(new Size(_device.Driver.Description.Width, _device.Driver.Description.Height)) }; }
        }

        public TIS.Imaging.VideoFormat[] VideoFormats
        {
            get { return VideoFormatDescs.Select(d => d.CreateVideoFormat(d.MaxSize.Width, d.MaxSize.Height)).ToArray(); }
        }

        /// <summary>
        /// Takes the name of one of VideoFormats.
        /// </summary>
        public string VideoFormat
        {
            get { return VideoFormatCurrent.Name; }
            set { VideoFormatCurrent = VideoFormats.First(f => f.Name == value); }
        }

        public TIS.Imaging.VideoFormat VideoFormatCurrent { get; private set; }

        public float[] DeviceFrameRates
        {
            get { return new[] { 7.5f, 15f, 30f }; }
        }

        public float DeviceFrameRate { get; set; }
        #endregion

        #region Live video
        public bool LiveCaptureContinuous { get; set; }
        public FrameHandlerSink Sink { get; set; }

        public event EventHandler<ImageAvailableEventArgs> ImageAvailable;
        public event EventHandler<OverlayUpdateEventArgs> OverlayUpdate;

        public bool OverlayUpdateEventEnable { get; set; }
        public PathPositions OverlayBitmapPosition { get; set; }
        public Dictionary<PathPositions, OverlayBitmap> OverlayBitmapAtPath { get; private set; }

        public bool LiveVideoRunning
        {
            get { return _live != null; }
        }

        public void LiveStart()
        {
            if (_live != null)
                return;
            if (_device == null)
                throw new InvalidOperationException("No device is open");

            _stopLive = false;
            _live = new Thread(LiveLoop) { IsBackground = true, Name = "Live video" };
            _live.Start();
        }

        /// <summary>
        /// Returns when the frame thread has ended.
        /// </summary>
        public void LiveStop()
        {
            var live = _live;
            if (live == null)
                return;

            _stopLive = true;
            if (live != Thread.CurrentThread)
                live.Join();
            _live = null;
        }

        private void LiveLoop()
        {
            var driver = _device.Driver;
            while (!_stopLive)
            {
                CameraFile.Read();
                if (driver.Description.Connected)
                {
                    var frame = driver.RenderFrame();
                    if (LiveCaptureContinuous && Sink != null)
                        ImageAvailable?.Invoke(this, new ImageAvailableEventArgs(frame));

                    var overlay = OverlayBitmapAtPath[OverlayBitmapPosition];
                    if (OverlayUpdateEventEnable && overlay.Enable)
                    {
                        overlay.Begin(frame.Width, frame.Height);
                        try
                        {
                            OverlayUpdate?.Invoke(this, new OverlayUpdateEventArgs(overlay));
                        }
                        finally
                        {
                            overlay.End();
                        }
                    }
                    Show(frame, overlay.Enable ? overlay.Bitmap : null);
                }
                Thread.Sleep((int)(1000 / DeviceFrameRate));
            }
        }

        private void Show(ImageBuffer frame, Bitmap overlay)
        {
            var display = new Bitmap(frame.Width, frame.Height, PixelFormat.Format32bppRgb);
            var data = display.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            var row = new int[frame.Width];
            for (int y = 0; y < frame.Height; ++y)
            {
                for (int x = 0; x < frame.Width; ++x)
                    row[x] = frame[x, y] * 0x010101;
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, frame.Width);
            }
            display.UnlockBits(data);

            if (overlay != null)
            {
                using (var g = Graphics.FromImage(display))
                    g.DrawImage(overlay, 0, 0, frame.Width, frame.Height);
            }

            lock (_displayMutex)
            {
                _display?.Dispose();
                _display = display;
            }
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke((Action)Invalidate);
        }
        #endregion

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            lock (_displayMutex)
            {
                if (_display == null)
                    return;
                float scale = Math.Min(ClientSize.Width / (float)_display.Width, ClientSize.Height / (float)_display.Height);
                e.Graphics.DrawImage(_display, 0, 0, _display.Width * scale, _display.Height * scale);
            }
        }

        protected override void Dispose(bool disposing)
        {
            LiveStop();
            base.Dispose(disposing);
        }
    }
}
