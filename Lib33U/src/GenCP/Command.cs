using System;
using System.IO;
using System.Threading;

namespace Lib33U.GenCP
{
    /// <summary>
    /// A GenCP command packet as sent over USB: prefix, the common command header, then the
    /// command's own data. Every command asks for an acknowledge.
    /// </summary>
    internal class Command
    {
        internal const UInt32 Prefix = 0x43563355;

        private static int _lastRequestID;

        public byte[] Data { get; private set; }
        public UInt16 RequestID { get; private set; }

        public static Command BuildReadMem(UInt64 address, UInt16 length)
        {
            var scd = new byte[12];
            BitConverter.GetBytes(address).CopyTo(scd, 0);
            BitConverter.GetBytes(length).CopyTo(scd, 10);
            return Build(CommandID.READMEM_CMD, scd);
        }

        public static Command BuildWriteMem(UInt64 address, byte[] data)
        {
            var scd = new byte[8 + data.Length];
            BitConverter.GetBytes(address).CopyTo(scd, 0);
            data.CopyTo(scd, 8);
            return Build(CommandID.WRITEMEM_CMD, scd);
        }

        private static Command Build(CommandID id, byte[] scd)
        {
            var requestID = (UInt16)Interlocked.Increment(ref _lastRequestID);

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Prefix);
                writer.Write((UInt16)CommandFlags.RequestAck);
                writer.Write((UInt16)id);
                writer.Write((UInt16)scd.Length);
                writer.Write(requestID);
                writer.Write(scd);
                return new Command() { Data = stream.ToArray(), RequestID = requestID };
            }
        }
    }
}
