// Stand-in for the imaging control's devices, video formats, sinks, frames and overlay. A
// Device is a simulated camera of SimulatedCameras.xml; GetInternalInterface gives its driver.
using System;
using System.Drawing;
using SimulatedCameras;

namespace TIS.Imaging
{
    public enum PathPositions
    {
        DeviceFrameGrabberOutPin,
    }

    public enum OverlayColorModes
    {
        Rgb32,
    }

    public static class MediaSubtypes
    {
        public static readonly Guid Y800 = new Guid("30303859-0000-0010-8000-00AA00389B71");
    }

    public class Device
    {
        internal Device(SimulatedDriver driver)
        {
            Driver = driver;
        }

        internal SimulatedDriver Driver { get; private set; }

        public string Name { get { return Driver.Description.Name; } }

        /// <summary>
        /// False for a camera that reports no serial number.
        /// </summary>
        public bool GetSerialNumber(out string serial)
        {
            serial = Driver.Description.Serial;
            return serial != null;
        }

        /// <summary>
        /// The camera's driver object, which lives as long as the process.
        /// </summary>
        public T GetInternalInterface<T>()
        {
            return (T)(object)Driver;
        }
    }

    public class VideoFormat
    {
        internal VideoFormat(int width, int height, int binningFactor)
        {
            Name = string.Format("Y800 ({0}x{1})", width, height);
            BinningFactor = binningFactor;
        }

        public string Name { get; private set; }
        public int BinningFactor { get; private set; }

        public static implicit operator string(VideoFormat format)
        {
            return format.Name;
        }
    }

    /// <summary>
    /// The Y800 format of a sensor, unbinned.
    /// </summary>
    public class VideoFormatDesc
    {
        internal VideoFormatDesc(Size maxSize)
        {
            MaxSize = maxSize;
        }

        public Guid Subtype { get { return MediaSubtypes.Y800; } }
        public int BinningFactor { get { return 1; } }
        public Size MaxSize { get; private set; }

        public VideoFormat CreateVideoFormat(int width, int height)
        {
            return new VideoFormat(width, height, BinningFactor);
        }
    }

    public class FrameType
    {
        public FrameType(string subtype)
        {
        }
    }

    /// <summary>
    /// Hands each frame to the control's ImageAvailable event; frames are always Y800.
    /// </summary>
    public class FrameHandlerSink
    {
        public FrameHandlerSink(bool snapMode, int bufferCount, FrameType frameType)
        {
        }
    }

    /// <summary>
    /// One 8-bit Y800 frame.
    /// </summary>
    public class ImageBuffer
    {
        private readonly byte[] _pixels;

        public ImageBuffer(int width, int height, byte[] pixels)
        {
            Width = width;
            Height = height;
            _pixels = pixels;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        public byte this[int x, int y]
        {
            get { return _pixels[y * Width + x]; }
        }
    }

    /// <summary>
    /// The overlay drawn over the live video; DropOutColor leaves the video visible.
    /// </summary>
    public class OverlayBitmap
    {
        private Graphics _graphics;

        public bool Enable { get; set; }
        public OverlayColorModes ColorMode { get; set; }
        public Color DropOutColor { get { return Color.Transparent; } }

        internal Bitmap Bitmap { get; private set; }

        internal void Begin(int width, int height)
        {
            if (Bitmap == null || Bitmap.Width != width || Bitmap.Height != height)
            {
                Bitmap = new Bitmap(width, height);
            }
            _graphics = Graphics.FromImage(Bitmap);
        }

        internal void End()
        {
            _graphics.Dispose();
        }

        public void Fill(Color color)
        {
            _graphics.Clear(color);
        }

        public void DrawFrameRect(Color color, int left, int top, int right, int bottom)
        {
            using (var pen = new Pen(color))
            {
                _graphics.DrawRectangle(pen, left, top, right - left, bottom - top);
            }
        }

        public void DrawFrameEllipse(Color color, int left, int top, int right, int bottom)
        {
            using (var pen = new Pen(color))
            {
                _graphics.DrawEllipse(pen, left, top, right - left, bottom - top);
            }
        }
    }
}
