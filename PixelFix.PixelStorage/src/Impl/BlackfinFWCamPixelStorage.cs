/*
 * Adapts a FireWire camera's property set to IPixelStorage with a fixed capacity of 16 pixels.
 * Free space comes from the device, the current count is derived from it, and pixels are added one
 * at a time.
 */
using System;
using System.Collections.Generic;
using PixelFix.PixelStorage.DriverInterface;

namespace PixelFix.PixelStorage.Impl
{
	internal class BlackfinFWCamPixelStorage : IPixelStorage
	{
		FWCAM1394PropertySet _fwcam1394PropertySet;

		internal BlackfinFWCamPixelStorage(object iUnknownPtr)
		{
			IKSPropertySet ks = (IKSPropertySet)iUnknownPtr;
			_fwcam1394PropertySet = new FWCAM1394PropertySet(ks);
		}

		#region IPixelStorage Members

		public PixelStorageCapabilities Capabilities
		{
			get { return PixelStorageCapabilities.IsIncremental | PixelStorageCapabilities.CanReadMaxCount | PixelStorageCapabilities.CanReadCurrentCount | PixelStorageCapabilities.CanReadFreeCount; }
		}

		public int MaxPixelCount
		{
			get { return 16; }
		}

		public int CurrentPixelCount
		{
			// The current count is derived, not read: with 5 free slots this reports 16 - 5 = 11.
			get { return MaxPixelCount - FreePixelCount; }
		}

		public int FreePixelCount
		{
			get { return _fwcam1394PropertySet.PixelFixAvailable; }
		}

		public void Add(ushort x, ushort y)
		{
			// A false result from the device becomes an exception, so callers need not check a
			// return value.
			if (!_fwcam1394PropertySet.AddPixelFix(x, y))
			{
				throw new InvalidOperationException("FWCAM1394PropertySet::AddPixelFix returned false");
			}
		}

		public void Set(IEnumerable<Tuple<ushort, ushort>> values)
		{
			throw new NotImplementedException();
		}

		public override string ToString()
		{
			return string.Format("{{MaxPixelCount={0}, CurrentPixelCount={1}, FreePixelCount={2}}}", MaxPixelCount, CurrentPixelCount, FreePixelCount);
		}

		#endregion
	}
}
