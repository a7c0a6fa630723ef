/*
 * Adds one defective pixel on a USB video camera by sending a vendor command through a custom
 * kernel-streaming property.
 */
using System;

namespace PixelFix.PixelStorage.DriverInterface
{
	internal class TISUVCDriverPropertySet
	{
		private const int UVC_CUSTOM_PROP_SENDVENDORCMD = 6;

		private static Guid GUID = new System.Guid("{4CB0D141-9C2C-49E5-9005-D7C0382FD9D2}");

		private IKSPropertySet _ps;

		/// <summary>
		/// This is sent as the property value. The pixel's x goes in wValue and y in wIndex, with
		/// wLen set to zero.
		/// </summary>
		private struct VendorCommandHeader
		{
			public byte vendor_req;
			public byte req_target;
			public byte dir;
			public byte request_code;
			public UInt16 wValue;
			public UInt16 wIndex;
			public UInt16 wLen;
			public UInt16 data;
		}		

		public TISUVCDriverPropertySet(IKSPropertySet ps)
		{
			_ps = ps;
		}

		public void AddPixelFix(ushort x, ushort y)
		{
			var ph = new VendorCommandHeader()
			{
				vendor_req = 0x01,
				req_target = 0x00,
				dir = 0x01,
				request_code = 0x20,
				wValue = x,
				wIndex = y,
				wLen = 0x00,
				data = 0x00
			};
		
			// This uses the same property set GUID that DriverPixelStorage uses for its UVC save
			// step.
			KsPropertySet.Set(_ps, GUID, UVC_CUSTOM_PROP_SENDVENDORCMD, ph);
		}
	}
}
