/*
 * Reads the remaining pixel-fix space from one port register and adds a pixel by writing its
 * packed coordinate to that same register.
 */
using System.Net;

namespace PixelFix.PixelStorage.DriverInterface
{
	internal class GenICamInterface
	{
		private IGenICamPort _port;

		internal GenICamInterface(object iUnknownPtr)
		{
			_port = (IGenICamPort)iUnknownPtr;
		}

		#region Port items
		public int PixelFixSpaceAvailable
		{
			get
			{
				object data = 0;
				_port.readValue(0xF0000008, data, 4);
				return IPAddress.NetworkToHostOrder((int)data);
			}
		}
		#endregion

		#region Methods
		public bool AddPixelFix(ushort x, ushort y)
		{
			if (PixelFixSpaceAvailable > 0)
			{
				// X goes in the low 16 bits and Y in the high 16 bits. For x=10, y=3 this gives
				// 0x0003000A, which is swapped to big-endian before the write.
				uint xy = (uint)(x | ((uint)y << 16));
				xy = (uint)IPAddress.HostToNetworkOrder((int)xy);

				_port.writeValue(0xF0000008, xy, 4);
				return true;
			}

			return false;
		}
		#endregion
	}
}
