// Stand-in for the cameras themselves: SimulatedCameras.xml (or the file that PIXELFIX_CAMERAS
// names) describes them, and the file is read again whenever it changes, so editing it closes
// the cap or plugs a camera out and in. Each camera's driver object lives as long as the process.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using CameraInfo;

namespace SimulatedCameras
{
    internal class CameraDescription
    {
        internal CameraDescription(XElement camera)
        {
            Name = (string)camera.Attribute("Name");
            Serial = (string)camera.Attribute("Serial");
            DeviceClass = Parse<DeviceClass>(camera, "DeviceClass");
            FWCamDeviceSubClass = Parse<FWCamDeviceSubClass>(camera, "FWCamDeviceSubClass");
            GigECamDeviceSubClass = Parse<GigECamDeviceSubClass>(camera, "GigECamDeviceSubClass");
            DeviceType = Parse<DeviceType>(camera, "DeviceType");
            SensorType = Parse<SensorType>(camera, "SensorType");
            DriverVersion = new Version((string)camera.Attribute("DriverVersion") ?? "1.0.0.0");
            Width = (int?)camera.Attribute("Width") ?? 640;
            Height = (int?)camera.Attribute("Height") ?? 480;
            Capacity = (int?)camera.Attribute("Capacity") ?? 16;
            ProductID = (ushort)((int?)camera.Attribute("ProductID") ?? 0);
            CapClosed = (bool?)camera.Attribute("CapClosed") ?? true;
            Connected = (bool?)camera.Attribute("Connected") ?? true;
            HotPixels = Points(camera, "HotPixel");
            BadPixels = Points(camera, "BadPixel");
        }

        public string Name { get; private set; }
        public string Serial { get; private set; }
        public DeviceClass DeviceClass { get; private set; }
        public FWCamDeviceSubClass FWCamDeviceSubClass { get; private set; }
        public GigECamDeviceSubClass GigECamDeviceSubClass { get; private set; }
        public DeviceType DeviceType { get; private set; }
        public SensorType SensorType { get; private set; }
        public Version DriverVersion { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Capacity { get; private set; }
        public ushort ProductID { get; private set; }
        public bool CapClosed { get; private set; }
        public bool Connected { get; private set; }
        public List<Point> HotPixels { get; private set; }
        public List<Point> BadPixels { get; private set; }

        private static T Parse<T>(XElement camera, string name)
        {
            var attribute = camera.Attribute(name);
            return attribute == null ? default(T) : (T)Enum.Parse(typeof(T), attribute.Value);
        }

        private static List<Point> Points(XElement camera, string name)
        {
            return camera.Elements(name).Select(p => new Point((int)p.Attribute("X"), (int)p.Attribute("Y"))).ToList();
        }
    }

    internal static class CameraFile
    {
        public const string PathVariable = "PIXELFIX_CAMERAS";

        private static readonly object Mutex = new object();
        private static readonly Dictionary<string, SimulatedDriver> Drivers = new Dictionary<string, SimulatedDriver>();
        private static List<SimulatedDriver> _cameras = new List<SimulatedDriver>();
        private static string _version;

        /// <summary>
        /// The described cameras in file order, connected or not, read again when the file
        /// changed.
        /// </summary>
        public static List<SimulatedDriver> Read()
        {
            lock (Mutex)
            {
                var path = Environment.GetEnvironmentVariable(PathVariable)
                    ?? Path.Combine(Path.GetDirectoryName(typeof(CameraFile).Assembly.Location), "SimulatedCameras.xml");
                try
                {
                    var file = new FileInfo(path);
                    var version = string.Format("{0}|{1}|{2}", path, file.LastWriteTimeUtc.Ticks, file.Length);
                    if (version != _version)
                    {
                        _cameras = XDocument.Load(path).Root.Elements("Camera").Select(Update).ToList();
                        _version = version;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is System.Xml.XmlException)
                {
                    // Missing or half written: keep what was read before and try again later.
                }
                return _cameras;
            }
        }

        private static SimulatedDriver Update(XElement camera)
        {
            var description = new CameraDescription(camera);
            var key = description.Name + "/" + description.Serial;
            SimulatedDriver driver;
            if (!Drivers.TryGetValue(key, out driver))
            {
                Drivers[key] = driver = SimulatedDriver.Create(description);
            }
            driver.Description = description;
            return driver;
        }
    }

    /// <summary>
    /// Reads and fills a caller's buffer in place, as a driver sees it: as bytes. Boxed structs,
    /// values and arrays are pinned; a class with a struct layout is marshalled, as COM does.
    /// </summary>
    internal static class Buffer
    {
        public static byte[] Read(object buffer, int size)
        {
            var bytes = new byte[size];
            Access(buffer, size, false, memory => Marshal.Copy(memory, bytes, 0, size));
            return bytes;
        }

        public static void Write(object buffer, byte[] bytes)
        {
            Access(buffer, bytes.Length, true, memory => Marshal.Copy(bytes, 0, memory, bytes.Length));
        }

        private static void Access(object buffer, int size, bool write, Action<IntPtr> access)
        {
            if (buffer.GetType().IsValueType || buffer is Array)
            {
                var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    access(handle.AddrOfPinnedObject());
                }
                finally
                {
                    handle.Free();
                }
                return;
            }

            var memory = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(buffer, memory, false);
                access(memory);
                if (write)
                    Marshal.PtrToStructure(memory, buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }
    }
}
