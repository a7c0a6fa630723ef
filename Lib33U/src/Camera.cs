using Lib33U.DeviceInterface;
using Lib33U.DriverInterface;

namespace Lib33U
{
    /// <summary>
    /// An opened camera; its registers are reached through GenCP.
    /// </summary>
    public class Camera
    {
        public GenCPAccess GenCP { get; private set; }

        public static Camera Open(IUSBDevice device)
        {
            device.Open();
            return new Camera() { GenCP = new GenCPAccess(device) };
        }
    }
}
