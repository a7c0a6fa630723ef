/*
 * Speaks GenCP over USB vendor request 48. Each memory access sends a command packet and reads
 * back a reply of the device's read-buffer size. The reply's request ID must match, and its status
 * must not have bit 0x8000 set. A lock serializes calls so that requests and replies stay paired.
 * Buffer sizes are asked of the device on first use and cached, and the Max properties derive
 * payload limits from them.
 */
using System;
using System.Linq;
using Lib33U.DriverInterface;
using Lib33U.GenCP;

namespace Lib33U.DeviceInterface
{
    class GenericGenCP : IGenCPDevice
    {
        private IUSBDevice _itf;
        private ushort _deviceReadBufferSize;
        private ushort _deviceWriteBufferSize;
        private readonly Object _mutex = new object();

        internal GenericGenCP(IUSBDevice itf)
        {
            _itf = itf;
        }
        public virtual byte[] ReadMem(ulong address, ushort length)
        {
            lock (_mutex)
            {
                // Rejected before anything is sent to the device.
                if (length % 4 != 0)
                    throw new ArgumentException("length must be divisible by 4", "length");

                var req = Command.BuildReadMem(address, length);
                _itf.WriteVendorRequest(48, 0, 0, req.Data);

                var data = _itf.ReadVendorRequest(48, 0, 0, DeviceReadBufferSize);
                var ack = Acknowledge.Parse(data);

                // Check Request ID
                if (req.RequestID != ack.RequestID)
                    throw new System.Exception("READMEM failed: Request ID mismatch");

                // Status bit 0x8000 marks a failed command. The status travels with the exception,
                // so callers such as FlashAccess.Erase can test it.
                var res = Acknowledge.ParseReadMemAck(data);
                if ((res.Status & 0x8000) != 0)
                    throw new Lib33U.GenCP.Exception("READMEM failed", res.Status);

                return res.Data;
            }
        }
        public virtual void WriteMem(ulong address, byte[] data)
        {
            lock (_mutex)
            {
                if (data.Length % 4 != 0)
                    throw new ArgumentException("data.Length must be divisible by 4", "data");

                var req = Command.BuildWriteMem(address, data);
                _itf.WriteVendorRequest(48, 0, 0, req.Data);

                var resData = _itf.ReadVendorRequest(48, 0, 0, DeviceReadBufferSize);
                var ack = Acknowledge.Parse(resData);

                // Check Request ID
                if (req.RequestID != ack.RequestID)
                    throw new System.Exception("WRITEMEM failed: Request ID mismatch");

                var res = Acknowledge.ParseWriteMemAck(resData);
                if ((res.Status & 0x8000) != 0)
                    throw new Lib33U.GenCP.Exception("WRITEMEM failed", res.Status);
            }
        }

        ushort DeviceReadBufferSize
        {
            get
            {
                // 0 means not fetched yet; if the device reports 0, the query repeats on every
                // access.
                if (_deviceReadBufferSize == 0)
                    _deviceReadBufferSize = (ushort)_itf.ReadVendorRequest<uint>((byte)VendorCommands.CameraGenCPMaxRead, 0, 0);
                return _deviceReadBufferSize;
            }
        }

        ushort DeviceWriteBufferSize
        {
            get
            {
                if (_deviceWriteBufferSize == 0)
                    _deviceWriteBufferSize = (ushort)_itf.ReadVendorRequest<uint>((byte)VendorCommands.CameraGenCPMaxWrite, 0, 0);
                // The raw reported size is cached and the cap is applied on each read, so a
                // reported 8192 yields 4096 here.
                return Math.Min(_deviceWriteBufferSize, (ushort)4096);
            }
        }

        /// <summary>
        /// Payload limits are the read buffer minus 12 bytes and the write buffer minus 20; a
        /// 4096-byte write buffer gives a MaxWriteMem of 4076.
        /// </summary>
        public ushort MaxReadMem { get { return (ushort)(DeviceReadBufferSize - 12); } }
        public ushort MaxWriteMem { get { return (ushort)(DeviceWriteBufferSize - 20); } }
    }
}
