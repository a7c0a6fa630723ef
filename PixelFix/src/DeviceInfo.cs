/*
 * Captures the name and serial number of the control's open camera so that the same camera can
 * later be found among the connected devices and reopened: FromDeviceCurrent builds the record,
 * Match and FindDevice search ic.Devices with it, and TryOpenDevice opens the device found.
 */
using System;
using System.Linq;
 
namespace PixelFix
{
    class DeviceInfo
    {
        public string Name { get; set; }
        public string SerialNumber { get; set; }
 
        public static DeviceInfo FromDeviceCurrent(TIS.Imaging.ICImagingControl ic)
        {
            if (ic == null) throw new ArgumentNullException();
            var d = ic.DeviceCurrent;
            // When no device is open the result is null, not an empty record.
            if (d == null) return null;
            // If the serial cannot be read, SerialNumber stays null, and Match relies on that
            // null.
            if (d.GetSerialNumber(out var s))
                return new DeviceInfo() { Name = d.Name, SerialNumber = s };
            return new DeviceInfo() { Name = d.Name };
        }
 
        /// <summary>
        /// Name and serial must both agree; a device whose serial cannot be read matches only a
        /// record whose SerialNumber is null.
        /// </summary>
        public bool Match(TIS.Imaging.Device dev)
        {
            if (dev.GetSerialNumber(out var s))
                return (Name == dev.Name) && (SerialNumber == s);
            return (Name == dev.Name) && (SerialNumber == null);
        }
 
        public TIS.Imaging.Device FindDevice(TIS.Imaging.ICImagingControl ic)
        {
            return ic.Devices.FirstOrDefault(Match);
        }
 
        /// <summary>
        /// A failure while opening is swallowed and returns false, the same result as finding no
        /// matching device.
        /// </summary>
        public bool TryOpenDevice(TIS.Imaging.ICImagingControl ic)
        {
            var dev = FindDevice(ic);
            if (dev != null)
            {
                try 
                {
                    ic.Device = dev.Name;
                    return true;
                } 
                catch
                {
                }
            }
            return false;
        }
    }
}
