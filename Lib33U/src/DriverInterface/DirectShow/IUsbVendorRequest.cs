using System;
using System.Runtime.InteropServices;

namespace Lib33U.DriverInterface.DirectShow
{
    /// <summary>
    /// Vendor-request interface of the camera's DirectShow driver. This is a COM interface; its
    /// GUID must match the one the driver registers.
    /// </summary>
    [
        Guid("5B8C1E0A-7D43-4F2E-9A61-3C0D2B7E8F14"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
    ]
    public interface IUsbVendorRequest
    {
        UInt16 ProductID { get; }

        /// <summary>
        /// Fills data with at most length bytes and returns how many were read.
        /// </summary>
        int ReadVendorRequest(
            Byte req,
            UInt16 value,
            UInt16 index,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4), Out] Byte[] data,
            UInt16 length
            );

        void WriteVendorRequest(
            Byte req,
            UInt16 value,
            UInt16 index,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4), In] Byte[] data,
            UInt16 length
            );
    }
}
