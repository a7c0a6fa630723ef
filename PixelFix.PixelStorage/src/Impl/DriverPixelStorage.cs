/*
 * Replaces a camera driver's whole hot-pixel table through a color-enhancement property set, then
 * asks the driver to persist it. The table is marshaled from one reused PixelTableReq holding up
 * to 15360 X/Y pairs, and the current count is read back with a Get on the same property. The
 * constructor runs that read as a probe, and Set tries three save properties in turn, stopping at
 * the first that succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using PixelFix.PixelStorage.DriverInterface;

namespace PixelFix.PixelStorage.Impl
{
	internal class DriverPixelStorage : IPixelStorage
	{
		private static Guid UVCCustomPropGUID = new Guid("{4CB0D141-9C2C-49E5-9005-D7C0382FD9D2}");
		private static Guid ColorEnhancementGUID = new Guid("{8CBCF1C6-53C3-4D79-8EDB-C0646575DAC8}");
		private static Guid GigECamCustomPropGUID = new Guid("{272778FD-21CB-4D3C-8037-9F20C4E6D16D}");

		private const int COLOR_ENHANCE_HOTPIXEL_DATASET = 37;
		private const int COLOR_ENHANCE_HOTPIXEL_DATASET_SAVE = 38;
		private const int UVC_EEPROM_WRITE_DRIVER_DATA = 20;
		private const int GIGECAM_Driver_Show_Overlay = 1;
		private const int GIGECAM_Driver_EEPROM_WriteDriverData = 12;

		private const int MaxPixelStorageCount = 15360;
		IKSPropertySet _ksps;
		/// <summary>
		/// This is one shared buffer: BuildPixelTableRequest overwrites it and returns this same
		/// instance. Slots beyond the new count keep values from earlier calls.
		/// </summary>
		PixelTableReq _req = new PixelTableReq();

		internal DriverPixelStorage(object iUnknownPtr)
		{
			_ksps = (IKSPropertySet)iUnknownPtr;

			try
			{
				// fails if there is no pixel fixing interface in the driver
				int pc = CurrentPixelCount;
			}
			catch
			{
				// Any failure of the probe surfaces as this single exception type.
				throw new Exception("DriverPixelStorage test failed");
			}
		}

		#region Private   
		unsafe private PixelTableReq BuildPixelTableRequest(List<Pixel> pixels)
		{
			// The count is capped without notice: 20000 input pixels give a count of 15360, and
			// the rest are dropped.
			int pixelCount = Math.Min(MaxPixelStorageCount, pixels.Count);

			fixed (ushort* tableUshortPtr = _req.arr)
			{
				_req.count = (uint)pixelCount;

				for (int i = 0; i < pixelCount; ++i)
				{
					// Pixel i occupies slots 2i and 2i+1, so pixel 3 is written to arr[6] (X) and
					// arr[7] (Y).
					tableUshortPtr[i * 2] = pixels[i].X;
					tableUshortPtr[i * 2 + 1] = pixels[i].Y;
				}
			}

			return _req;
		}

		#endregion

		#region IPixelStorage Members

		public PixelStorageCapabilities Capabilities
		{
			get { return PixelStorageCapabilities.CanReadMaxCount | PixelStorageCapabilities.CanReadCurrentCount; }
		}

		public int MaxPixelCount
		{
			get { return MaxPixelStorageCount; }
		}

		public int CurrentPixelCount
		{
			get
			{
				// An empty request with count 0 is sent, and the result is taken from req.count
				// after the Get.
				PixelTableReq req = BuildPixelTableRequest(new List<Pixel>());
				try
				{
					KsPropertySet.Get(_ksps, ColorEnhancementGUID, COLOR_ENHANCE_HOTPIXEL_DATASET, ref req);
					return (int)req.count;
				}
				catch (COMException ex)
				{
					// This is the HRESULT form of Win32 ERROR_MORE_DATA (234 = 0xEA). On that
					// error req.count is still used as the result.
					var ERROR_MORE_DATA = unchecked((int)0x80070000 | 0xEA);

					if (ex.ErrorCode == ERROR_MORE_DATA)
					{
						return (int)req.count;
					}

					throw;
				}
			}
		}

		public int FreePixelCount
		{
			get { throw new NotImplementedException(); }
		}

		public void Add(ushort x, ushort y)
		{
			throw new NotImplementedException();
		}

		public void Set(IEnumerable<Tuple<ushort, ushort>> values)
		{
			List<Pixel> pixels;

			if (values != null)
			{
				// Tuples map one-to-one to Pixel values; no sorting or duplicate removal happens
				// here.
				pixels = values.Select(t => new Pixel() { X = t.Item1, Y = t.Item2 }).ToList();
			}
			else
			{
				pixels = new List<Pixel>();
			}

			PixelTableReq req = BuildPixelTableRequest(pixels);

			try
			{
				KsPropertySet.Set(_ksps, ColorEnhancementGUID, COLOR_ENHANCE_HOTPIXEL_DATASET, req);
				// Reading the count back means a failed read also surfaces through the wrapping
				// exception below.
				int cnt = CurrentPixelCount;
			}
			catch (Exception ex)
			{
				throw new Exception("DriverPixelStorage::Set: An error occured while writing pixel data to the driver", ex);
			}

			// A null argument writes an empty table without saving. An empty non-null sequence
			// writes an empty table and also saves.
			if (values != null)
			{
				bool saved = false;

				// save pixel fix data in the driver
				try
				{
					uint write = 1;
					KsPropertySet.Set(_ksps, ColorEnhancementGUID, COLOR_ENHANCE_HOTPIXEL_DATASET_SAVE, write);
					saved = true;
				}
				catch (COMException ex)
				{
					// The error code goes to the console and the next save property is tried.
					Console.WriteLine("COMException error = {0:X}", ex.ErrorCode);
				}
				catch (Exception)
				{
				}

				if (!saved)
				{
					// uvc driver
					try
					{
						KsPropertySet.Set(_ksps, UVCCustomPropGUID, UVC_EEPROM_WRITE_DRIVER_DATA, 1);
						saved = true;
					}
					catch (Exception)
					{
					}
				}

				if (!saved)
				{
					// other GigECams
					try
					{
						KsPropertySet.Set(_ksps, GigECamCustomPropGUID, GIGECAM_Driver_EEPROM_WriteDriverData, 1);
						saved = true;
					}
					catch (Exception)
					{
					}
				}

				if (!saved)
				{
					throw new Exception("DriverPixelStorage::Set: Unable to write driver data to EEPROM");
				}
			}

		}

		public override string ToString()
		{
			return string.Format("{{CurrentPixelCount={0}}}", CurrentPixelCount);
		}

		#endregion

		#region Struct Pixel
		private struct Pixel
		{
			public ushort X;
			public ushort Y;
		}
		#endregion

		#region Struct PixelTableReq
		/// <summary>
		/// A class with the driver's layout rather than a struct: Mono cannot copy a value type
		/// this large.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private class PixelTableReq
		{
			public uint count;
			/// <summary>
			/// Marshaled inline as 30720 ushorts right after count, matching the interleaved X,Y
			/// layout written by BuildPixelTableRequest.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxPixelStorageCount * 2)]
			public ushort[] arr = new ushort[MaxPixelStorageCount * 2];
		}
		#endregion
	}
}
