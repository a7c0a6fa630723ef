/*
 * Wraps a device's GenCP channel with helpers for 32-bit register access and string reads. ReadMem
 * and WriteMem are virtual, so every helper goes through any override.
 */
using System;
using System.Text;
using Lib33U.Util;
using Lib33U.GenCP;
using Lib33U.DriverInterface;

namespace Lib33U.DeviceInterface
{
    public class GenCPAccess
    {
        IGenCPDevice _gencp;
        object _mutex = new object();

        internal GenCPAccess(IUSBDevice itf)
        {
            // Uses the device's own GenCP implementation when it has one, and otherwise falls back
            // to GenericGenCP over vendor requests.
            _gencp = itf.GenCP ?? new GenericGenCP(itf);
        }

        public virtual byte[] ReadMem(ulong address, ushort length)
        {
            return _gencp.ReadMem(address, length);
        }

        public virtual void WriteMem(ulong address, byte[] data)
        {
            _gencp.WriteMem(address, data);
        }

        #region Single char
        public void WriteU32(ulong address, uint value)
        {
            // BitConverter uses the host byte order, so the register receives the 4 bytes as they
            // lie in memory; ReadU32 decodes them the same way.
            var data = BitConverter.GetBytes(value);
            WriteMem(address, data);
        }
        public uint ReadU32(ulong address)
        {
            var data = ReadMem(address, 4);
            return BitConverter.ToUInt32(data, 0);
        }
        
        // length is rounded up to a multiple of 4 bytes
        public string ReadString(ulong address, ushort length)
        {
            // For example, length 5 gives (5+3)&~3 = 8, and length 8 stays 8.
            ushort alignedLength = (ushort)((length + 3) & ~3);

            var data = ReadMem(address, alignedLength);
            return StringEx.TruncateAtZero(Encoding.ASCII.GetString(data));
        }
        #endregion

        public ushort MaxReadMem { get { return _gencp.MaxReadMem; } }
        public ushort MaxWriteMem { get { return _gencp.MaxWriteMem; } }
    }
}
