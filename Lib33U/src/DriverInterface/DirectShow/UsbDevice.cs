/*
 * Adapts a driver object that implements IUsbVendorRequest to IUSBDevice by passing the product ID
 * and vendor reads and writes on to it. Reads allocate the requested length and shrink the array
 * to the count the driver returns. The struct read sizes its request from the struct's marshalled
 * size and decodes the bytes.
 */
using System;
using System.Runtime.InteropServices;
using Lib33U.Util;

namespace Lib33U.DriverInterface.DirectShow
{
    /// <summary>
    /// A camera reached through its DirectShow driver's vendor requests. The driver has no GenCP
    /// of its own, so GenCPAccess goes through GenericGenCP.
    /// </summary>
    public class UsbDevice : IUSBDevice
    {
        private IUsbVendorRequest _itf;

        private UsbDevice(IUsbVendorRequest itf)
        {
            _itf = itf;
        }

        public static UsbDevice Attach(object driverObject)
        {
            // The cast throws InvalidCastException when the object does not implement
            // IUsbVendorRequest.
            return new UsbDevice((IUsbVendorRequest)driverObject);
        }

        public UInt16 ProductID { get { return _itf.ProductID; } }

        public IGenCPDevice GenCP { get { return null; } }

        public Byte[] ReadVendorRequest(Byte req, UInt16 value, UInt16 index, UInt16 length)
        {
            var data = new byte[length];
            int read = _itf.ReadVendorRequest(req, value, index, data, length);
            // For example, when length is 64 and the driver reports 12, the caller gets a 12-byte
            // array.
            Array.Resize(ref data, read);
            return data;
        }

        public TStruct ReadVendorRequest<TStruct>(Byte req, UInt16 value, UInt16 index) where TStruct : struct
        {
            // FromBytes needs at least the struct's size, while the driver may return fewer bytes
            // than requested.
            return ReadVendorRequest(req, value, index, (UInt16)Marshal.SizeOf(typeof(TStruct))).FromBytes<TStruct>();
        }

        public void WriteVendorRequest(Byte req, UInt16 value, UInt16 index, Byte[] data)
        {
            _itf.WriteVendorRequest(req, value, index, data, (UInt16)data.Length);
        }

        /// <summary>
        /// The driver already holds the device open.
        /// </summary>
        public void Open()
        {
        }

        public bool Equals(IUSBDevice other)
        {
            var device = other as UsbDevice;
            // Two devices are equal only when they wrap the same interface reference; null and
            // other IUSBDevice types give false.
            return device != null && device._itf == _itf;
        }
    }
}
