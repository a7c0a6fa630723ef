/*
 * Reads and writes 32-bit camera registers through a kernel-streaming property set, then uses
 * those register calls to queue pixel coordinates for correction. Each register access is a
 * sequence of property calls on the stored interface: set the base address, set the offset, then
 * get or set the data property. AddPixelFix first reads a count register and only writes the
 * packed coordinates when that count is non-zero.
 */
using System;
using System.Runtime.InteropServices;

namespace PixelFix.PixelStorage.DriverInterface
{
	internal class FWCAM1394PropertySet
	{
		#region Property Set

		private static Guid GUID = new Guid(0x515E97D1, 0xC453, 0x4772, 0xA4, 0x89, 0xCC, 0x07, 0x0A, 0x5A, 0x24, 0x42);


		private const int FWCAM1394_CUSTOM_PROP_QUADLET_ADDR = 0x00000000;
		private const int FWCAM1394_CUSTOM_PROP_QUADLET_BASE_ADDR = 0x00100008;
		private const int FWCAM1394_CUSTOM_PROP_QUADLET_BASE_DATA = 0x00100009;

		/// <summary>
		/// Laid out as 24 header bytes, the 4-byte Value at offset 24, then 20 padding bytes, so
		/// Marshal.SizeOf gives 48 bytes per call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private unsafe struct FWCAM1394_S
		{
			private fixed byte ksproperty[24];
			public int Value;
			private fixed byte unused[20];


			public FWCAM1394_S(int value)
				: this()
			{
				this.Value = value;
			}
		}

		private IKSPropertySet _ps;

		/// <summary>
		/// Standard Constructor
		/// </summary>
		/// <param name="ps"></param>
		public FWCAM1394PropertySet(IKSPropertySet ps)
		{
			UInt32 ksProps = 0;
			// The returned support flags are discarded; the call only probes the property set
			// before the interface is kept.
			ps.QuerySupported(ref GUID, 0, out ksProps);
			_ps = ps;
		}

		#endregion


		private void SetProperty(Guid guid, int id, object buffer, int bufferSize)
		{
			_ps.Set(ref guid, id, buffer, bufferSize, buffer, bufferSize);
		}

		private void SetProperty<TStruct>(Guid guid, int id, TStruct buffer)
		{
			var size = Marshal.SizeOf(buffer);
			_ps.Set(ref guid, id, buffer, size, buffer, size);
		}

		private int GetProperty(Guid guid, int id, object buffer, int bufferSize)
		{
			int returnedBytes;
			_ps.Get(ref guid, id, buffer, bufferSize, buffer, bufferSize, out returnedBytes);
			return returnedBytes;
		}

		/// <summary>
		/// The struct is boxed so the driver can fill the box in place, then unboxed back into the
		/// caller's variable.
		/// </summary>
		private int GetProperty<TStruct>(Guid guid, int id, ref TStruct buffer)
		{
			var size = Marshal.SizeOf(buffer);
			var buf = (object)buffer;
			int returnedBytes;
			_ps.Get(ref guid, id, buf, size, buf, size, out returnedBytes);
			buffer = (TStruct)buf;
			return returnedBytes;
		}

		/// <summary>
		/// Sets the base address first, then the offset, then reads the data property; WriteReg
		/// follows the same order but sets the data property instead.
		/// </summary>
		private int ReadReg(uint baseAddress, uint offset)
		{
			FWCAM1394_S val = new FWCAM1394_S((int)baseAddress);
			SetProperty(GUID, FWCAM1394_CUSTOM_PROP_QUADLET_BASE_ADDR, val);


			val = new FWCAM1394_S((int)offset);
			SetProperty(GUID, FWCAM1394_CUSTOM_PROP_QUADLET_ADDR, val);


			val = new FWCAM1394_S(0);
			GetProperty(GUID, FWCAM1394_CUSTOM_PROP_QUADLET_BASE_DATA, ref val);

			return val.Value;
		}

		private void WriteReg(uint baseAddress, uint offset, uint data)
		{
			FWCAM1394_S val = new FWCAM1394_S((int)baseAddress);
			SetProperty(GUID, FWCAM1394_CUSTOM_PROP_QUADLET_BASE_ADDR, val);


			val = new FWCAM1394_S((int)offset);
			SetProperty(GUID, FWCAM1394_CUSTOM_PROP_QUADLET_ADDR, val);


			val = new FWCAM1394_S((int)data);
			SetProperty(GUID, FWCAM1394_CUSTOM_PROP_QUADLET_BASE_DATA, val);
		}


		const UInt32 FWCAM1394_ADDR_PIXELFIX_ADD = 0x208;
		const UInt32 FWCAM1394_ADDR_PIXELFIX_AVAILABLE = 0x20C;

		public bool AddPixelFix(ushort x, ushort y)
		{
			// A zero count means no entry is written and the caller gets false.
			if (PixelFixAvailable == 0)
			{
				return false;
			}


			// X fills the low 16 bits and y the high 16 bits, e.g. x=10, y=3 gives 0x0003000A.
			var offset = (uint)x | ((uint)y << 16);


			WriteReg(0xF1F00000, FWCAM1394_ADDR_PIXELFIX_ADD, offset);

			return true;
		}

		public int PixelFixAvailable
		{
			get { return ReadReg(0xF1F00000, FWCAM1394_ADDR_PIXELFIX_AVAILABLE); }
		}
	}
}
