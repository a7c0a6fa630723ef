using System;
using System.Linq;
using Lib33U.Util;

namespace Lib33U.GenCP
{
    /// <summary>
    /// A GenCP acknowledge as read over USB: prefix, the common acknowledge header, then Data.
    /// </summary>
    internal class Acknowledge
    {
        public UInt16 Status { get; private set; }
        public UInt16 RequestID { get; private set; }
        public byte[] Data { get; private set; }

        public static Acknowledge Parse(byte[] data)
        {
            if (data.Length < 12 || BitConverter.ToUInt32(data, 0) != Command.Prefix)
                throw new System.Exception("GenCP acknowledge expected");

            var header = data.Skip(4).ToArray().FromBytes<CommonAcknowledgeData>();
            return new Acknowledge()
            {
                Status = header.Status,
                RequestID = header.RequestID,
                Data = data.Skip(12).Take(header.Length).ToArray()
            };
        }

        /// <summary>
        /// Data holds the bytes read.
        /// </summary>
        public static Acknowledge ParseReadMemAck(byte[] data)
        {
            return Parse(data);
        }

        /// <summary>
        /// Data holds the reserved field and the number of bytes written.
        /// </summary>
        public static Acknowledge ParseWriteMemAck(byte[] data)
        {
            return Parse(data);
        }
    }
}
