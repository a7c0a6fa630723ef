// Stand-in for the camera information library, which these machines lack: the driver object
// of a camera tells about itself, and this library only hands that on.
using System;

namespace CameraInfo
{
    public enum DeviceType
    {
        Mono,
        Color12Bit,
        Color16Bit,
    }

    /// <summary>
    /// Sensors of the simulated cameras; Unlisted has no entry in the shipped configuration.
    /// </summary>
    public enum SensorType
    {
        Unlisted,
        MonoVGA,
        ColorVGA,
    }

    public enum DeviceClass
    {
        FWCamCameraDevice,
        UvcCameraDevice,
        GigECamCameraDevice,
        USBCameraDevice,
        GenericDevice,
        _33UDevice,
    }

    public enum FWCamDeviceSubClass
    {
        DFW,
        DCAM,
        FirewireStandard,
    }

    public enum GigECamDeviceSubClass
    {
        BlackfinGigECams,
        AravisBased,
        AravisCompanySpecific,
        IdsPeak,
        Emva,
    }

    public interface ICameraInformation
    {
        DeviceType DeviceType { get; }
        SensorType SensorType { get; }
        DeviceClass DeviceClass { get; }
        FWCamDeviceSubClass FWCamDeviceSubClass { get; }
        GigECamDeviceSubClass GigECamDeviceSubClass { get; }
        Version DriverVersion { get; }
    }

    public static class CameraInformation
    {
        /// <summary>
        /// What the driver object tells about its camera, or null when it tells nothing.
        /// </summary>
        public static ICameraInformation Get(object driverObject)
        {
            return driverObject as ICameraInformation;
        }
    }
}
