/*
 * Adapts a USB camera to IPixelStorage by forwarding single-pixel adds to a vendor command, and
 * reports a fixed capacity of 16.
 */
using System;
using System.Collections.Generic;
using PixelFix.PixelStorage.DriverInterface;

namespace PixelFix.PixelStorage.Impl
{
	internal class BlackfinUSBCamPixelStorage : IPixelStorage
	{
		TISUVCDriverPropertySet _ps;

		internal BlackfinUSBCamPixelStorage(object iUnknownPtr)
		{
			IKSPropertySet ps = (IKSPropertySet)iUnknownPtr;
			_ps = new TISUVCDriverPropertySet(ps);
		}

		#region IPixelStorage Members

		public PixelStorageCapabilities Capabilities
		{
			get { return PixelStorageCapabilities.IsIncremental | PixelStorageCapabilities.CanReadMaxCount; }
		}

		public int MaxPixelCount
		{
			get { return 16; }
		}

		public int CurrentPixelCount
		{
			get { throw new NotImplementedException(); }
		}

		public int FreePixelCount
		{
			get { throw new NotImplementedException(); }
		}

		public void Add(ushort x, ushort y)
		{
			// The vendor command returns nothing, so unlike the FireWire and GigE variants there
			// is no space check and no exception here.
			_ps.AddPixelFix(x, y);
		}

		public void Set(IEnumerable<Tuple<ushort, ushort>> values)
		{
			throw new NotImplementedException();
		}

		public override string ToString()
		{
			// Only the fixed maximum is printed.
			return string.Format("{{MaxPixelCount={0}}}", MaxPixelCount);
		}
		#endregion
	}
}
