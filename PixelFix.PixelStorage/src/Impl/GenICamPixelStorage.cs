/*
 * Programs a camera's pixel-fix table through named GenICam features. An empty or null Set clears
 * and disables the fix. Otherwise Set sorts the pixels by row and drops any pixel that directly
 * follows its left neighbor. It writes up to the device's maximum as index/value pairs, then
 * applies, saves and enables the table.
 */
using System;
using System.Collections.Generic;
using PixelFix.PixelStorage.DriverInterface;
using System.Linq;

namespace PixelFix.PixelStorage.Impl
{
	internal class GenICamPixelStorage : IPixelStorage
	{
		private GenericDriverInterface _itf;

		public GenICamPixelStorage(object iUnknownPtr)
		{
			_itf = new GenericDriverInterface(iUnknownPtr);
		}

		#region IPixelStorage Members

		public PixelStorageCapabilities Capabilities
		{
			get { return PixelStorageCapabilities.CanReadMaxCount; }
		}

		public int MaxPixelCount
		{
			get { return _itf.GenICamNamedPropRequestInt32("PixelFixMaxPixelCount/Value"); }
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
			throw new NotImplementedException();
		}

		/// <summary>
		/// Keeps the first element and drops any element whose predecessor sits one column to its
		/// left in the same row. The predecessor is the previous input item even if that item was
		/// dropped, so (5,2),(6,2),(7,2) yields only (5,2).
		/// </summary>
		static IEnumerable<Tuple<ushort, ushort>> RemovePixelPairs(IEnumerable<Tuple<ushort, ushort>> lst)
		{
			if (lst.Count() > 0)
			{
				var previous = lst.First();
				yield return previous;

				foreach (var t in lst.Skip(1))
				{
					if (!(t.Item2 == previous.Item2 && t.Item1 == previous.Item1 + 1))
					{
						yield return t;
					}

					previous = t;
				}
			}
		}

		public void Set(IEnumerable<Tuple<ushort, ushort>> values)
		{
			if (values == null || !values.Any())
			{
				_itf.GenICamNamedPropRequestUInt32("PixelFixClearData/Execute", 0);
				_itf.GenICamNamedPropRequestUInt32("PixelFixApplyData/Execute", 0);

				// don't save; don't want the value to persist

				_itf.GenICamNamedPropRequestUInt32("PixelFixDebug/Value", 0);
				_itf.GenICamNamedPropRequestUInt32("PixelFixEnable/Value", 0);
			}
			else
			{
				// Sorting is row-major with key = y*65536 + x, so (3,1) scores 65539 and comes
				// before (1,2) at 131073.
				var ordered = from t in values.Distinct()
							  orderby t.Item2 * 65536 + t.Item1
							  select t;

				var cntd = RemovePixelPairs(ordered).ToList();
				// MaxPixelCount is read from the device here, after sorting and pair removal, so
				// the cap applies to the reduced list.
				var pf = cntd.Take(MaxPixelCount).ToList();

				for (int i = 0; i < pf.Count; ++i)
				{
					_itf.GenICamNamedPropRequestUInt32("PixelFixDataIndex/Value", (uint) i);
					uint val = (uint) pf[i].Item1 | ((uint) (pf[i].Item2) << 16);
					_itf.GenICamNamedPropRequestUInt32("PixelFixData/Value", val);
				}

				_itf.GenICamNamedPropRequestUInt32("PixelFixApplyData/Execute", 0);
				_itf.GenICamNamedPropRequestUInt32("PixelFixSaveData/Execute", 0);
				_itf.GenICamNamedPropRequestUInt32("PixelFixDebug/Value", 0);
				_itf.GenICamNamedPropRequestUInt32("PixelFixEnable/Value", 1);
			}
		}

		#endregion
	}
}
