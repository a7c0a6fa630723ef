/*
 * Adapts a GigE camera's port register interface to IPixelStorage with a fixed capacity of 16.
 * Free space, the derived current count and single-pixel adds all go through GenICamInterface.
 */
using System;
using System.Collections.Generic;
using PixelFix.PixelStorage.DriverInterface;

namespace PixelFix.PixelStorage.Impl
{
	internal class BlackfinGigECamPixelStorage : IPixelStorage
	{
		private GenICamInterface _itf;

		internal BlackfinGigECamPixelStorage(object iUnknownPtr)
		{
			this._itf = new GenICamInterface(iUnknownPtr);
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
			// Each read queries the port register once through FreePixelCount, so ToString makes
			// two port reads.
			get { return MaxPixelCount - FreePixelCount; }
		}

		public int FreePixelCount
		{
			get { return _itf.PixelFixSpaceAvailable; }
		}

		public void Add(ushort x, ushort y)
		{
			// AddPixelFix returns false when the register reports no space left, and this turns
			// that result into an exception.
			if (!_itf.AddPixelFix(x, y))
			{
				throw new InvalidOperationException("GenICamInterface::AddPixelFix returned false");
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
