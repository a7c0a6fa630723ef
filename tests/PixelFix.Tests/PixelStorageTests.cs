/*
 * Checks the storage that PixelStorage.Get picks for each camera class against simulated cameras
 * described with hot pixels. After each change a frame is read to see which pixels still show. It
 * covers incremental storages that add one pixel at a time, driver-table storages that Set
 * replaces wholly and Set(null) clears, and the 33U GenCP register access.
 */
using System;
using System.Linq;
using Lib33U.DeviceInterface;
using Lib33U.DriverInterface.DirectShow;
using PixelFix.PixelStorage;
using Xunit;
using static PixelFix.Tests.SimulatedCamera;
using Storages = PixelFix.PixelStorage.PixelStorage;

namespace PixelFix.Tests
{
    public class PixelStorageTests
    {
        /// <summary>
        /// Describes the camera as the mono sensor plus the given attributes and hot pixels, then
        /// asks for its storage.
        /// </summary>
        private static IPixelStorage Storage(string name, string attributes, string pixels = "")
        {
            Describe(Camera(name, MonoSensor + attributes, pixels));
            return Storages.Get(Driver(name));
        }

        /// <summary>
        /// Takes x, y pairs; a pixel counts as hot when the frame value exceeds 100. The failure
        /// message names the state the pixel was actually found in.
        /// </summary>
        private static void AssertHot(string name, bool hot, params int[] xys)
        {
            var frame = Frame(name);
            for (int i = 0; i < xys.Length; i += 2)
                Assert.True(hot == frame[xys[i], xys[i + 1]] > 100, string.Format("({0},{1}) hot: {2}", xys[i], xys[i + 1], !hot));
        }

        [Fact]
        public void FireWireBlackfinAddsPixelsOneByOne()
        {
            var storage = Storage("FW DFW", "DeviceClass='FWCamCameraDevice' FWCamDeviceSubClass='DFW' Capacity='16'", Hot(3, 4) + Hot(60, 40));

            Assert.True(storage.Capabilities.HasFlag(PixelStorageCapabilities.IsIncremental));
            storage.Add(3, 4);

            // A capacity of 16 less the one pixel added leaves 15 free.
            Assert.Equal(15, storage.FreePixelCount);
            Assert.Equal(1, storage.CurrentPixelCount);
            AssertHot("FW DFW", false, 3, 4);
            AssertHot("FW DFW", true, 60, 40);
        }

        [Fact]
        public void GigEBlackfinAddsPixelsUntilFullThenThrows()
        {
            // With a capacity of 1 the first Add fills the storage, so the second throws and (7,
            // 8) stays hot.
            var storage = Storage("GigE Blackfin", "DeviceClass='GigECamCameraDevice' GigECamDeviceSubClass='BlackfinGigECams' Capacity='1'", Hot(5, 6) + Hot(7, 8));

            storage.Add(5, 6);

            Assert.Equal(0, storage.FreePixelCount);
            Assert.Throws<InvalidOperationException>(() => storage.Add(7, 8));
            AssertHot("GigE Blackfin", false, 5, 6);
            AssertHot("GigE Blackfin", true, 7, 8);
        }

        [Fact]
        public void UsbBlackfinSendsOneVendorCommandPerPixel()
        {
            // No capacity attribute is given here. Only the pixel that was added stops showing.
            var storage = Storage("USB Blackfin", "DeviceClass='USBCameraDevice'", Hot(1, 2) + Hot(30, 20));

            storage.Add(30, 20);

            AssertHot("USB Blackfin", false, 30, 20);
            AssertHot("USB Blackfin", true, 1, 2);
        }

        [Fact]
        public void DriverTableIsReplacedAndClearedBySet()
        {
            var storage = Storage("FW Standard", "DeviceClass='FWCamCameraDevice' FWCamDeviceSubClass='FirewireStandard'", Hot(1, 1) + Hot(2, 9) + Hot(40, 30));

            // Set replaces the table with the two listed pixels, so (2, 9), left out, still shows.
            // Set(null) then empties the table and (1, 1) shows again.
            storage.Set(new[] { Tuple.Create((ushort)1, (ushort)1), Tuple.Create((ushort)40, (ushort)30) });
            Assert.Equal(2, storage.CurrentPixelCount);
            AssertHot("FW Standard", false, 1, 1, 40, 30);
            AssertHot("FW Standard", true, 2, 9);

            storage.Set(null);
            Assert.Equal(0, storage.CurrentPixelCount);
            AssertHot("FW Standard", true, 1, 1);
        }

        [Fact]
        public void DriverTableSaveFallsBackToTheUvcAndGigEProperties()
        {
            var uvc = Storage("UVC new", "DeviceClass='UvcCameraDevice' DriverVersion='2.3.5.0'");
            uvc.Set(new[] { Tuple.Create((ushort)3, (ushort)3) });
            Assert.Equal(1, uvc.CurrentPixelCount);

            var aravis = Storage("GigE Aravis", "DeviceClass='GigECamCameraDevice' GigECamDeviceSubClass='AravisBased'");
            aravis.Set(new[] { Tuple.Create((ushort)3, (ushort)3), Tuple.Create((ushort)4, (ushort)3) });
            Assert.Equal(2, aravis.CurrentPixelCount);
        }

        [Fact]
        public void UvcDriverOlderThan235IsRefused()
        {
            var ex = Assert.Throws<Exception>(() => Storage("UVC old", "DeviceClass='UvcCameraDevice' DriverVersion='2.3.4.9'"));
            Assert.Contains("2.3.5", ex.Message);
        }

        [Fact]
        public void GenICamDropsHorizontalPairsAndCutsAtTheMaximum()
        {
            var storage = Storage("GenICam", "DeviceClass='GigECamCameraDevice' GigECamDeviceSubClass='Emva' Capacity='2'",
                Hot(5, 2) + Hot(6, 2) + Hot(7, 2) + Hot(9, 4) + Hot(1, 8));

            Assert.Equal(2, storage.MaxPixelCount);
            // The pixels are given out of order. As asserted, only (5, 2) of the run (5, 2), (6,
            // 2), (7, 2) is kept. The maximum of 2 then admits (9, 4) and cuts (1, 8).
            storage.Set(new[] { Tuple.Create((ushort)1, (ushort)8), Tuple.Create((ushort)9, (ushort)4), Tuple.Create((ushort)6, (ushort)2), Tuple.Create((ushort)5, (ushort)2), Tuple.Create((ushort)7, (ushort)2) });

            AssertHot("GenICam", false, 5, 2, 9, 4);
            AssertHot("GenICam", true, 6, 2, 7, 2, 1, 8);

            storage.Set(null);
            AssertHot("GenICam", true, 5, 2);
        }

        [Fact]
        public void Preliminary33UWritesTheTableInChunksAndAppliesIt()
        {
            // 300 pixels with x = i % 64 and y = (i / 64) * 2, so rows 0, 2, 4, 6 and 8. The last,
            // i = 299, is (43, 8), which is checked again with (0, 0) after clearing.
            var pixels = Enumerable.Range(0, 300).Select(i => Tuple.Create((ushort)(i % 64), (ushort)(i / 64 * 2))).ToList();
            var storage = Storage("33U", "DeviceClass='_33UDevice' Capacity='300'", string.Concat(pixels.Select(p => Hot(p.Item1, p.Item2))));

            Assert.Equal(300, storage.MaxPixelCount);
            storage.Set(pixels);

            AssertHot("33U", false, pixels.SelectMany(p => new int[] { p.Item1, p.Item2 }).ToArray());

            storage.Set(null);
            AssertHot("33U", true, 0, 0, 43, 8);
        }

        [Fact]
        public void GenCPReadsAndWritesRegistersAndRaisesErrorStatus()
        {
            Describe(Camera("33U GenCP", MonoSensor + "DeviceClass='_33UDevice' Capacity='4'"));
            var camera = Lib33U.Camera.Open(UsbDevice.Attach(Driver("33U GenCP")));

            // The register at CAMERA_PIXELFIX + 4 reads the capacity, 4. Writing 8 bytes at + 8
            // and reading 4 at + 12 gives bytes 5 to 8, so the pixel-fix memory is byte-addressed.
            Assert.Equal(4u, camera.GenCP.ReadU32(MemoryMap.CAMERA_PIXELFIX + 4));
            camera.GenCP.WriteMem(MemoryMap.CAMERA_PIXELFIX + 8, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            Assert.Equal(new byte[] { 5, 6, 7, 8 }, camera.GenCP.ReadMem(MemoryMap.CAMERA_PIXELFIX + 12, 4));

            // Reading at + 24 fails with the status carried by the exception, and writing at + 4
            // is refused.
            var ex = Assert.Throws<Lib33U.GenCP.Exception>(() => camera.GenCP.ReadU32(MemoryMap.CAMERA_PIXELFIX + 24));
            Assert.Equal(0x8003, ex.Status);
            Assert.Throws<Lib33U.GenCP.Exception>(() => camera.GenCP.WriteU32(MemoryMap.CAMERA_PIXELFIX + 4, 1));
        }
    }
}
