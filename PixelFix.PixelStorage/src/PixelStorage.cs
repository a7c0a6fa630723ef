/*
 * Picks the IPixelStorage implementation for a device from its camera information, first by device
 * class and then by the FireWire or GigE subclass. Unmatched classes or subclasses fall through to
 * a null result. The chosen constructor may itself throw, as DriverPixelStorage's does when its
 * probe read fails.
 */
using System;
using CameraInfo;
using PixelFix.PixelStorage.Impl;
using PixelFix.PixelStorage.DriverInterface;

namespace PixelFix.PixelStorage
{
	public static class PixelStorage
	{
		public static IPixelStorage Get(object iUnknownPtr)
		{
			ICameraInformation ci = CameraInformation.Get(iUnknownPtr);

			switch (ci.DeviceClass)
			{
				case DeviceClass.FWCamCameraDevice:
					switch (ci.FWCamDeviceSubClass)
					{
						case FWCamDeviceSubClass.DFW:
						case FWCamDeviceSubClass.DCAM:
							return new BlackfinFWCamPixelStorage(iUnknownPtr);

						case FWCamDeviceSubClass.FirewireStandard:
							return new DriverPixelStorage(iUnknownPtr);
					}
					break;

				case DeviceClass.UvcCameraDevice:
					if (ci.DriverVersion >= new Version("2.3.5.0"))
						return new DriverPixelStorage(iUnknownPtr);
					else
						throw new Exception("UVC Camera Driver Version 2.3.5 is required process this camera");

				case DeviceClass.GigECamCameraDevice:
					switch (ci.GigECamDeviceSubClass)
					{
						case GigECamDeviceSubClass.BlackfinGigECams:
							return new BlackfinGigECamPixelStorage(iUnknownPtr);

						case GigECamDeviceSubClass.AravisBased:
						case GigECamDeviceSubClass.AravisCompanySpecific:
							return new DriverPixelStorage(iUnknownPtr);

						case GigECamDeviceSubClass.IdsPeak:
						case GigECamDeviceSubClass.Emva: 
							return new GenICamPixelStorage(iUnknownPtr);
					}
					break;

				case DeviceClass.USBCameraDevice:
					return new BlackfinUSBCamPixelStorage(iUnknownPtr);

				case DeviceClass.GenericDevice:
					return new DriverPixelStorage(iUnknownPtr);

				case DeviceClass._33UDevice:
					return new Preliminary33UPixelStorage(iUnknownPtr);
			}

			// Callers must handle null, for example for a FireWire or GigE subclass that has no
			// case.
			return null;
		}

	}
}
