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

		/// <summary>
		/// Replaces the stored pixels with the given (x, y) pairs.
		/// </summary>
		void Set(IEnumerable<Tuple<ushort, ushort>> values);

	}

	[Flags]
	public enum PixelStorageCapabilities
	{
		/// <summary>
		/// When this flag is clear, pixels can only be stored with Set as a complete list.
		/// </summary>
		IsIncremental = 0x01, // can pixel added incrementally (one by one) or only as complete cleared list.

		CanReadMaxCount = 0x02,
		CanReadCurrentCount = 0x04,
		CanReadFreeCount = 0x08,
	}
}
