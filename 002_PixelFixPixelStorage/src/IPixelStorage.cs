using System;
using System.Collections.Generic;

namespace PixelFix.PixelStorage
{
	/// <summary>
	/// Coordinate store for one camera. Members not listed in Capabilities may throw
	/// NotImplementedException, so check the flags before calling them.
	/// </summary>
	public interface IPixelStorage
	{
		PixelStorageCapabilities Capabilities { get; }

		int MaxPixelCount { get; }
		int CurrentPixelCount { get; }
		int FreePixelCount { get; }

		void Add(ushort x, ushort y);

		void Set(IEnumerable<Tuple<ushort, ushort>> values);

	}
}
