/*
 * Writes a pixel-fix table to a camera through GenCP register and memory access. A control
 * register at the pixel-fix base takes single command values, the next register holds the
 * capacity, and the coordinate table is written as memory starting eight bytes past the base. Set
 * either resets, applies and switches the fix off, or uploads the packed table, applies it, saves
 * and reloads it, and switches the fix on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lib33U;
using Lib33U.DeviceInterface;
using Lib33U.DriverInterface.DirectShow;
using Lib33U.Util;
using System.IO;

namespace PixelFix.PixelStorage.Impl
{
	internal class Preliminary33UPixelStorage : IPixelStorage
	{
		private const ulong PixelFixOverlayControlAddress = MemoryMap.CAMERA_PIXELFIX;
		private const ulong PixelFixBufferSizeAddress = MemoryMap.CAMERA_PIXELFIX + 4;
		private const ulong PixelFixDataAddress = MemoryMap.CAMERA_PIXELFIX + 8;

		private const uint PixelFixOverlayControlOn = 1;
		private const uint PixelFixOverlayControlReset = 256;
		private const uint PixelFixOverlayControlApply = 512;
		private const uint PixelFixOverlayControlSaveUserSet = 1024;
		private const uint PixelFixOverlayControlReload = 2048;

		private Camera _camera;

		public Preliminary33UPixelStorage(object iUnknownPtr)
		{
			UsbDevice attachedDevice = UsbDevice.Attach(iUnknownPtr);
			_camera = Lib33U.Camera.Open(attachedDevice);
		}

		#region IPixelStorage Members

		public PixelStorageCapabilities Capabilities
		{
			get { return PixelStorageCapabilities.CanReadMaxCount; }
		}

		public int MaxPixelCount
		{
			get
			{
				return (int)_camera.GenCP.ReadU32(PixelFixBufferSizeAddress);
			}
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

		public void Set(IEnumerable<Tuple<ushort, ushort>> values)
		{
			if (values == null || !values.Any())
			{
				_camera.GenCP.WriteU32(PixelFixOverlayControlAddress, PixelFixOverlayControlReset);
				_camera.GenCP.WriteU32(PixelFixOverlayControlAddress, PixelFixOverlayControlApply);
				_camera.GenCP.WriteU32(PixelFixOverlayControlAddress, 0);
			}
			else
			{
				// Take runs before orderby, so when there are more pixels than the capacity, which
				// ones are kept depends on input order rather than position.
				var ordered = from t in values.Distinct().Take(MaxPixelCount)
							  orderby t.Item2 * 65536 + t.Item1
							  select t;

				var pf = ordered.ToList();

				// The capacity is exactly the table size, so GetBuffer below returns no unused
				// trailing bytes.
				using (MemoryStream ms = new MemoryStream(pf.Count * 4))
				{
					using (BinaryWriter bw = new BinaryWriter(ms))
					{
						// pixel fix coordinates
						for (int i = 0; i < pf.Count; ++i)
						{
							Console.WriteLine("{0}, {1}", pf[i].Item1, pf[i].Item2);
							// BinaryWriter writes little-endian, so x=10, y=3 becomes the bytes 0A
							// 00 03 00.
							uint val = (uint)pf[i].Item1 | ((uint)(pf[i].Item2) << 16);
							bw.Write(val);
						}

						// address by which the data will be transferred to the camera
						ulong pixelFixAddress = PixelFixDataAddress;

						// write the data to the camera
						foreach (Chunk chunk in Chunk.Divide(ms.GetBuffer(), (uint)_camera.GenCP.MaxWriteMem, 0))
						{
							// Chunks are sized by MaxWriteMem, and each chunk's address is added
							// to the table base address.
							_camera.GenCP.WriteMem(pixelFixAddress + chunk.Address, chunk.Data);
						}
					}
				}

				_camera.GenCP.WriteU32(PixelFixOverlayControlAddress, PixelFixOverlayControlApply);

				// A failed save or reload is swallowed after a one-second pause, and the sequence
				// continues to the next command.
				try
				{
					_camera.GenCP.WriteU32(PixelFixOverlayControlAddress,
						PixelFixOverlayControlSaveUserSet);
				}
				catch
				{
					System.Threading.Thread.Sleep(1000);
				}

				try
				{
					_camera.GenCP.WriteU32(PixelFixOverlayControlAddress,
						PixelFixOverlayControlReload);
				}
				catch
				{
					System.Threading.Thread.Sleep(1000);
				}

				_camera.GenCP.WriteU32(PixelFixOverlayControlAddress,
						PixelFixOverlayControlOn);
			}
		}

		#endregion
	}
}
