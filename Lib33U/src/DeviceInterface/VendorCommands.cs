/*
 * Vendor request codes; GenericGenCP queries the two size codes to size its buffers.
 */
namespace Lib33U.DeviceInterface
{
    internal enum VendorCommands : byte
    {
        I2C = 0x18,
        CameraGenCPMaxWrite = 0x22,
        CameraGenCPMaxRead = 0x23,
    }
}
