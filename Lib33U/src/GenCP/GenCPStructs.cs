/*
 * Protocol constants and 8-byte header layouts for GenCP commands and acknowledgements. Both
 * headers hold four 16-bit fields at offsets 0, 2, 4 and 6 and differ only in the first, which is
 * flags on commands and status on replies. Each command ID's acknowledgement is that ID plus one.
 */
using System;
using System.Runtime.InteropServices;

namespace Lib33U.GenCP
{
    internal enum CommandID : ushort
    {
        READMEM_CMD = 0x0800,
        READMEM_ACK = 0x0801,
        WRITEMEM_CMD = 0x0802,
        WRITEMEM_ACK = 0x0803,
        PENDING_ACK = 0x0805,

        EVENT_CMD = 0x0C00,
        EVENT_ACK = 0x0C01,
    }

    [Flags]
    internal enum CommandFlags : ushort
    {
        RequestAck = 0x4000,
        CommandResend = 0x8000,
    }

    [StructLayout(LayoutKind.Explicit)]
    struct CommonAcknowledgeData
    {
        [FieldOffset(0)]
        public UInt16 Status;
        [FieldOffset(2)]
        public CommandID CommandID;
        [FieldOffset(4)]
        public UInt16 Length;
        [FieldOffset(6)]
        public UInt16 RequestID;
    }
    [StructLayout(LayoutKind.Explicit)]
    struct CommonCommandData
    {
        [FieldOffset(0)]
        public CommandFlags Flags;
        [FieldOffset(2)]
        public CommandID CommandID;
        [FieldOffset(4)]
        public UInt16 Length;
        [FieldOffset(6)]
        public UInt16 RequestID;
    }

    /// <summary>
    /// Codes with bit 0x8000 set are errors, which GenericGenCP throws on; 0x0411 lacks that bit
    /// and passes.
    /// </summary>
    internal static class Status
    {
        public const UInt16 GENCP_STATUS_EEFS_PARTIAL = 0x0411;
        public const UInt16 GENCP_STATUS_EEFS_FILE_NOT_FOUND = 0x8411;
        public const UInt16 GENCP_STATUS_EEFS_WRITE_ERROR = 0x8412;
    }
}
