/*
 * Reads and writes named camera features through a kernel-streaming property set. Each call sends
 * a request holding the feature query string, under one property set GUID and the named-property
 * ID, together with an 8-byte value buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace PixelFix.PixelStorage.DriverInterface
{
	internal partial class GenericDriverInterface
	{
		Guid PROPSETID_GENERIC_DRIVER_INTERFACE = new Guid("9DDD5EDC-5EFF-4D3B-B85B-46FBC4E49E59");

		private enum PROPERTY_ID : int
		{
			GENICAM_GET_FILE_INFO = 1,
			GENICAM_GET_FILE = 2,
			GENICAM_PORT_REQUEST = 3,
			GENICAM_NAMED_PROP_REQUEST = 4,
			I2C_REQUEST = 16,
			MEDIASAMPLE_INFO = 17
		}

		/// <summary>
		/// This is the request layout handed to the driver: two reserved 32-bit words followed by a
		/// fixed 64-byte query string.
		/// </summary>
		private unsafe struct GenICamNamedPropRequest
		{
			uint Reserved0;

			uint Reserved1;
			public fixed byte RequestString[64];
		}

		private IKSPropertySet _ksps;

		public GenericDriverInterface(object iUnknownPtr)
		{
			_ksps = (IKSPropertySet)iUnknownPtr;
		}

		public int GenICamNamedPropRequestInt32(string query)
		{
			long data = 0;
			int bytesReturned = 0;

			object q = BuildGenICamNamedPropRequest(query);
			// The value buffer is a boxed 64-bit integer, so Marshal.SizeOf reports 8 bytes. The
			// int cast on return keeps only the low 32 bits.
			object d = data;

			_ksps.Get(ref PROPSETID_GENERIC_DRIVER_INTERFACE,
				(int)PROPERTY_ID.GENICAM_NAMED_PROP_REQUEST,
				q,
				Marshal.SizeOf(q),
				d,
				Marshal.SizeOf(d),
				out bytesReturned);

			return (int)((long)d);
		}

		public void GenICamNamedPropRequestUInt32(string query, uint data)
		{
			object q = BuildGenICamNamedPropRequest(query);
			// The value is widened to ulong so the buffer is 8 bytes, the same size the read path
			// uses.
			object d = (ulong)data;

			_ksps.Set(ref PROPSETID_GENERIC_DRIVER_INTERFACE,
					(int)PROPERTY_ID.GENICAM_NAMED_PROP_REQUEST,
					q,
					Marshal.SizeOf(q),
					d,
					Marshal.SizeOf(d));
		}

	}
}
