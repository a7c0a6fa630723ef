/*
 * Abstracts a USB camera as vendor control requests plus an optional native GenCP channel. When
 * GenCP is null, GenCPAccess builds GenericGenCP on top of the vendor request methods.
 */
using System;

namespace Lib33U.DriverInterface
{
    public interface IUSBDevice : IEquatable<IUSBDevice>
    {
        UInt16 ProductID { get; }

        IGenCPDevice GenCP { get; }

        Byte[] ReadVendorRequest(Byte req, UInt16 value, UInt16 index, UInt16 length);
        TStruct ReadVendorRequest<TStruct>(Byte req, UInt16 value, UInt16 index) where TStruct : struct;

        void WriteVendorRequest(Byte req, UInt16 value, UInt16 index, Byte[] data);
        void Open();
    }

    /// <summary>
    /// Memory-access contract used by GenCPAccess; callers keep each ReadMem or WriteMem within
    /// MaxReadMem or MaxWriteMem bytes.
    /// </summary>
    public interface IGenCPDevice
    {
        UInt16 MaxReadMem { get; }
        UInt16 MaxWriteMem { get; }
        Byte[] ReadMem(UInt64 address, UInt16 length);
        void WriteMem(UInt64 address, Byte[] data);
    }
}
