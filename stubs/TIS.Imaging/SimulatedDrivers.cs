// Stand-in for the camera drivers: each simulated camera's driver object tells about its camera
// and answers only the property sets, ports and requests that its kind of driver has; anything
// else throws, as a driver that lacks it does. Its stored pixel table shapes the frames.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using CameraInfo;
using Lib33U.DeviceInterface;
using Lib33U.DriverInterface.DirectShow;
using PixelFix;
using PixelFix.PixelStorage.DriverInterface;
using TIS.Imaging;

namespace SimulatedCameras
{
    public class SimulatedDriver : ICameraInformation, IKSPropertySet
    {
        protected static readonly Guid UVCCustom = new Guid("4CB0D141-9C2C-49E5-9005-D7C0382FD9D2");
        protected static readonly Guid GigECamCustom = new Guid("272778FD-21CB-4D3C-8037-9F20C4E6D16D");
        protected static readonly Guid ColorEnhancement = new Guid("8CBCF1C6-53C3-4D79-8EDB-C0646575DAC8");
        private static readonly Guid OverlayCustom = new Guid("271F67AA-1330-451B-86E0-22EE80E23CD2");

        private static readonly byte[] OpenCapLevels = { 150, 128, 128, 106 };

        /// <summary>
        /// The stored pixel table; it shows in the frames while CorrectionOn.
        /// </summary>
        protected readonly List<Point> Table = new List<Point>();
        protected bool CorrectionOn = true;

        internal CameraDescription Description { get; set; }

        internal static SimulatedDriver Create(CameraDescription camera)
        {
            switch (camera.DeviceClass)
            {
                case DeviceClass.FWCamCameraDevice:
                    if (camera.FWCamDeviceSubClass == FWCamDeviceSubClass.FirewireStandard)
                        return new TableDriver(ColorEnhancement, 38);
                    return new FireWireBlackfinDriver();

                case DeviceClass.UvcCameraDevice:
                    return new TableDriver(UVCCustom, 20);

                case DeviceClass.GigECamCameraDevice:
                    switch (camera.GigECamDeviceSubClass)
                    {
                        case GigECamDeviceSubClass.BlackfinGigECams:
                            return new GigEBlackfinDriver();
                        case GigECamDeviceSubClass.IdsPeak:
                        case GigECamDeviceSubClass.Emva:
                            return new GenICamDriver();
                    }
                    return new TableDriver(GigECamCustom, 12);

                case DeviceClass.USBCameraDevice:
                    return new UsbBlackfinDriver();

                case DeviceClass._33UDevice:
                    return new U33Driver();
            }
            return new TableDriver(ColorEnhancement, 38);
        }

        #region ICameraInformation
        public DeviceType DeviceType { get { return Description.DeviceType; } }
        public SensorType SensorType { get { return Description.SensorType; } }
        public DeviceClass DeviceClass { get { return Description.DeviceClass; } }
        public FWCamDeviceSubClass FWCamDeviceSubClass { get { return Description.FWCamDeviceSubClass; } }
        public GigECamDeviceSubClass GigECamDeviceSubClass { get { return Description.GigECamDeviceSubClass; } }
        public Version DriverVersion { get { return Description.DriverVersion; } }
        #endregion

        #region IKSPropertySet
        public void Set(ref Guid guidPropSet, int dwPropID, object pInstanceData, int cbInstanceData, object pPropData, int cbPropData)
        {
            lock (this)
            {
                // The driver-overlay and pattern-fix switches are simply taken.
                bool isSwitch = (guidPropSet == UVCCustom && (dwPropID == 0x01 || dwPropID == 0x10))
                    || (guidPropSet == GigECamCustom && (dwPropID == 0x01 || dwPropID == 0x03))
                    || (guidPropSet == OverlayCustom && dwPropID == 0x01);

                if (!isSwitch && !SetProperty(guidPropSet, dwPropID, Buffer.Read(pInstanceData, cbInstanceData), Buffer.Read(pPropData, cbPropData)))
                    throw Unsupported();
            }
        }

        public void Get(ref Guid guidPropSet, int dwPropID, object pInstanceData, int cbInstanceData, object pPropData, int cbPropData, out int pcbReturned)
        {
            lock (this)
            {
                var data = Buffer.Read(pPropData, cbPropData);
                if (!GetProperty(guidPropSet, dwPropID, Buffer.Read(pInstanceData, cbInstanceData), data))
                    throw Unsupported();
                Buffer.Write(pPropData, data);
                // The stub always reports the whole caller buffer as returned, whatever the
                // property, whereas IKsPropertySet::Get reports in pcbReturned the number of bytes
                // the driver actually filled in.
                pcbReturned = cbPropData;
            }
        }

        public void QuerySupported(ref Guid guidPropSet, int dwPropID, out uint pTypeSupport)
        {
            if (!HasPropertySet(guidPropSet))
                throw Unsupported();
            // The stub reports get and set support (3) for every property ID of a set the driver
            // has, and ignores dwPropID, whereas IKsPropertySet::QuerySupported answers for the
            // one property ID it is asked about.
            pTypeSupport = 3; // get and set
        }

        protected virtual bool HasPropertySet(Guid set)
        {
            return false;
        }

        protected virtual bool SetProperty(Guid set, int id, byte[] instance, byte[] data)
        {
            return false;
        }

        protected virtual bool GetProperty(Guid set, int id, byte[] instance, byte[] data)
        {
            return false;
        }
        #endregion

        protected static COMException Unsupported()
        {
            return new COMException("Not supported by this driver", unchecked((int)0x80070490));
        }

        protected int FreeSlots
        {
            get { return Math.Max(0, Description.Capacity - Table.Count); }
        }

        protected static Point ToPoint(uint xy)
        {
            return new Point((int)(xy & 0xFFFF), (int)(xy >> 16));
        }

        /// <summary>
        /// Adds x | y &lt;&lt; 16 to the table; a full table takes nothing.
        /// </summary>
        protected void AddPixel(uint xy)
        {
            if (FreeSlots > 0)
                Table.Add(ToPoint(xy));
        }

        protected void Replace(IEnumerable<uint> xys)
        {
            Table.Clear();
            Table.AddRange(xys.Select(ToPoint));
        }

        /// <summary>
        /// Cap closed: dark with the hot pixels bright. Cap open: evenly lit (each 2x2 Bayer plane
        /// its own level on a colour camera) with the bad colour-plane pixels well off. A pixel of
        /// the table shows its surroundings' level while correction is on.
        /// </summary>
        internal ImageBuffer RenderFrame()
        {
            var camera = Description;
            bool colour = camera.DeviceType != DeviceType.Mono;
            Func<int, int, int> level = (x, y) => camera.CapClosed ? 8 : colour ? OpenCapLevels[(y % 2) * 2 + x % 2] : 128;

            var pixels = new byte[camera.Width * camera.Height];
            Action<Point, int> put = (p, value) =>
            {
                if (p.X >= 0 && p.Y >= 0 && p.X < camera.Width && p.Y < camera.Height)
                    pixels[p.Y * camera.Width + p.X] = (byte)value;
            };

            for (int y = 0; y < camera.Height; ++y)
                for (int x = 0; x < camera.Width; ++x)
                    pixels[y * camera.Width + x] = (byte)level(x, y);

            foreach (var p in camera.HotPixels)
                put(p, 230);
            if (!camera.CapClosed)
                foreach (var p in camera.BadPixels)
                    put(p, level(p.X, p.Y) + 70);

            lock (this)
            {
                if (CorrectionOn)
                    foreach (var p in Table)
                        put(p, level(p.X, p.Y));
            }
            return new ImageBuffer(camera.Width, camera.Height, pixels);
        }
    }

    /// <summary>
    /// FireWire DFW/DCAM: camera registers through the FWCAM1394 property set.
    /// </summary>
    internal class FireWireBlackfinDriver : SimulatedDriver
    {
        private static readonly Guid FWCAM1394 = new Guid("515E97D1-C453-4772-A489-CC070A5A2442");
        private const int QuadletAddr = 0x00000000;
        private const int QuadletBaseAddr = 0x00100008;
        private const int QuadletBaseData = 0x00100009;
        private const uint PixelFixAdd = 0xF1F00000 + 0x208;
        private const uint PixelFixAvailable = 0xF1F00000 + 0x20C;

        private uint _baseAddress;
        private uint _offset;

        protected override bool HasPropertySet(Guid set)
        {
            return set == FWCAM1394;
        }

        protected override bool SetProperty(Guid set, int id, byte[] instance, byte[] data)
        {
            if (set != FWCAM1394)
                return false;

            // The value sits at offset 24 of the 48-byte property buffer.
            uint value = BitConverter.ToUInt32(data, 24);
            switch (id)
            {
                case QuadletBaseAddr:
                    _baseAddress = value;
                    return true;
                case QuadletAddr:
                    _offset = value;
                    return true;
                case QuadletBaseData:
                    if (_baseAddress + _offset != PixelFixAdd)
                        return false;
                    AddPixel(value);
                    return true;
            }
            return false;
        }

        protected override bool GetProperty(Guid set, int id, byte[] instance, byte[] data)
        {
            if (set != FWCAM1394 || id != QuadletBaseData || _baseAddress + _offset != PixelFixAvailable)
                return false;
            BitConverter.GetBytes(FreeSlots).CopyTo(data, 24);
            return true;
        }
    }

    /// <summary>
    /// GigE Blackfin: register 0xF0000008 of the GenICam port reads the free slots and is written
    /// to add one, big-endian.
    /// </summary>
    internal class GigEBlackfinDriver : SimulatedDriver, IGenICamPort
    {
        private const uint PixelFixRegister = 0xF0000008;

        public void getGenICamXml(ref object data, ref int length)
        {
            throw Unsupported();
        }

        public void readValue(uint address, object data, uint len)
        {
            lock (this)
            {
                if (address != PixelFixRegister)
                    throw Unsupported();
                Buffer.Write(data, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(FreeSlots)));
            }
        }

        public void writeValue(uint address, object data, uint len)
        {
            lock (this)
            {
                if (address != PixelFixRegister)
                    throw Unsupported();
                AddPixel((uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(Buffer.Read(data, 4), 0)));
            }
        }
    }

    /// <summary>
    /// USB Blackfin: vendor command 0x20 through the UVC custom property set adds x (wValue),
    /// y (wIndex).
    /// </summary>
    internal class UsbBlackfinDriver : SimulatedDriver
    {
        private const int SendVendorCommand = 6;

        protected override bool HasPropertySet(Guid set)
        {
            return set == UVCCustom;
        }

        protected override bool SetProperty(Guid set, int id, byte[] instance, byte[] data)
        {
            // vendor_req, req_target, dir, request_code, wValue, wIndex, wLen, data
            if (set != UVCCustom || id != SendVendorCommand || data[3] != 0x20)
                return false;
            AddPixel(BitConverter.ToUInt16(data, 4) | (uint)BitConverter.ToUInt16(data, 6) << 16);
            return true;
        }
    }

    /// <summary>
    /// Drivers that keep the table themselves: the colour-enhancement hot-pixel dataset, and the
    /// save property of this kind of driver.
    /// </summary>
    internal class TableDriver : SimulatedDriver
    {
        private const int HotPixelDataset = 37;

        private readonly Guid _saveSet;
        private readonly int _saveId;

        internal TableDriver(Guid saveSet, int saveId)
        {
            _saveSet = saveSet;
            _saveId = saveId;
        }

        protected override bool HasPropertySet(Guid set)
        {
            return set == ColorEnhancement || set == _saveSet;
        }

        protected override bool SetProperty(Guid set, int id, byte[] instance, byte[] data)
        {
            if (set == ColorEnhancement && id == HotPixelDataset)
            {
                // count, then x and y as 16-bit values per pixel
                uint count = BitConverter.ToUInt32(data, 0);
                Replace(Enumerable.Range(0, (int)count).Select(i => BitConverter.ToUInt32(data, 4 + i * 4)));
                return true;
            }
            return set == _saveSet && id == _saveId;
        }

        protected override bool GetProperty(Guid set, int id, byte[] instance, byte[] data)
        {
            if (set != ColorEnhancement || id != HotPixelDataset)
                return false;
            BitConverter.GetBytes((uint)Table.Count).CopyTo(data, 0);
            return true;
        }
    }

    /// <summary>
    /// GenICam drivers: named properties of the generic driver interface.
    /// </summary>
    internal class GenICamDriver : SimulatedDriver
    {
        private static readonly Guid GenericDriverInterface = new Guid("9DDD5EDC-5EFF-4D3B-B85B-46FBC4E49E59");
        private const int NamedPropRequest = 4;

        private readonly SortedDictionary<uint, uint> _data = new SortedDictionary<uint, uint>();
        private uint _index;

        protected override bool HasPropertySet(Guid set)
        {
            return set == GenericDriverInterface;
        }

        private static string Query(byte[] request)
        {
            // two reserved 32-bit values, then the zero-terminated query
            return Encoding.ASCII.GetString(request, 8, request.Length - 8).Split('\0')[0];
        }

        protected override bool GetProperty(Guid set, int id, byte[] instance, byte[] data)
        {
            if (set != GenericDriverInterface || id != NamedPropRequest || Query(instance) != "PixelFixMaxPixelCount/Value")
                return false;
            BitConverter.GetBytes((long)Description.Capacity).CopyTo(data, 0);
            return true;
        }

        protected override bool SetProperty(Guid set, int id, byte[] instance, byte[] data)
        {
            if (set != GenericDriverInterface || id != NamedPropRequest)
                return false;

            uint value = (uint)BitConverter.ToUInt64(data, 0);
            switch (Query(instance))
            {
                case "PixelFixClearData/Execute":
                    _data.Clear();
                    return true;
                case "PixelFixDataIndex/Value":
                    _index = value;
                    return true;
                case "PixelFixData/Value":
                    if (_index >= Description.Capacity)
                        return false;
                    _data[_index] = value;
                    return true;
                case "PixelFixApplyData/Execute":
                    Replace(_data.Values);
                    return true;
                case "PixelFixSaveData/Execute":
                case "PixelFixDebug/Value":
                    return true;
                case "PixelFixEnable/Value":
                    CorrectionOn = value != 0;
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// 33U: GenCP commands over vendor request 48 on a register memory holding the pixel-fix
    /// registers (overlay control, buffer size, data).
    /// </summary>
    internal class U33Driver : SimulatedDriver, IUsbVendorRequest
    {
        private const uint BufferSize = 1024;
        private const ushort StatusInvalidAddress = 0x8003;
        private const ushort StatusWriteProtect = 0x8004;
        private const uint ControlOn = 1;
        private const uint ControlReset = 256;
        private const uint ControlApply = 512;

        private byte[] _memory;
        private readonly SortedSet<int> _written = new SortedSet<int>();
        private byte[] _acknowledge;

        public ushort ProductID { get { return Description.ProductID; } }

        public int ReadVendorRequest(byte req, ushort value, ushort index, byte[] data, ushort length)
        {
            lock (this)
            {
                byte[] answer;
                if (req == 0x22 || req == 0x23)
                    answer = BitConverter.GetBytes(BufferSize);
                else if (req == 48 && _acknowledge != null)
                    answer = _acknowledge;
                else
                    throw Unsupported();

                int read = Math.Min(answer.Length, length);
                Array.Copy(answer, data, read);
                return read;
            }
        }

        public void WriteVendorRequest(byte req, ushort value, ushort index, byte[] data, ushort length)
        {
            if (req != 48)
                throw Unsupported();
            lock (this)
            {
                _acknowledge = Execute(data);
            }
        }

        /// <summary>
        /// Runs one GenCP command (prefix, flags, command id, length, request id, then address
        /// and the command's data) and builds its acknowledge.
        /// </summary>
        private byte[] Execute(byte[] command)
        {
            ushort commandID = BitConverter.ToUInt16(command, 6);
            ulong address = BitConverter.ToUInt64(command, 12);
            ushort status;
            byte[] answer = new byte[0];

            if (commandID == 0x0800)
            {
                answer = ReadMemory(address, BitConverter.ToUInt16(command, 22), out status);
            }
            else
            {
                var data = command.Skip(20).ToArray();
                status = WriteMemory(address, data);
                if (status == 0)
                    answer = BitConverter.GetBytes((uint)data.Length << 16);
            }

            return BitConverter.GetBytes(0x43563355u)
                .Concat(BitConverter.GetBytes(status))
                .Concat(BitConverter.GetBytes((ushort)(commandID + 1)))
                .Concat(BitConverter.GetBytes((ushort)answer.Length))
                .Concat(command.Skip(10).Take(2))
                .Concat(answer)
                .ToArray();
        }

        private int Offset(ulong address, int length)
        {
            _memory = _memory ?? new byte[8 + Description.Capacity * 4];
            BitConverter.GetBytes((uint)Description.Capacity).CopyTo(_memory, 4);

            ulong offset = address - MemoryMap.CAMERA_PIXELFIX;
            return address >= MemoryMap.CAMERA_PIXELFIX && offset + (ulong)length <= (ulong)_memory.Length ? (int)offset : -1;
        }

        private byte[] ReadMemory(ulong address, int length, out ushort status)
        {
            int offset = Offset(address, length);
            status = offset < 0 ? StatusInvalidAddress : (ushort)0;
            return offset < 0 ? new byte[0] : _memory.Skip(offset).Take(length).ToArray();
        }

        private ushort WriteMemory(ulong address, byte[] data)
        {
            int offset = Offset(address, data.Length);
            if (offset < 0)
                return StatusInvalidAddress;
            // the buffer size register is read only
            if (offset < 8 && offset + data.Length > 4)
                return StatusWriteProtect;

            data.CopyTo(_memory, offset);
            for (int word = Math.Max(offset, 8); word < offset + data.Length; word += 4)
                _written.Add(word);

            if (offset == 0)
            {
                uint control = BitConverter.ToUInt32(_memory, 0);
                if ((control & ControlReset) != 0)
                {
                    _written.Clear();
                    Table.Clear();
                }
                if ((control & ControlApply) != 0)
                {
                    Replace(_written.Select(word => BitConverter.ToUInt32(_memory, word)));
                    _written.Clear();
                }
                CorrectionOn = (control & ControlOn) != 0;
            }
            return 0;
        }
    }
}
