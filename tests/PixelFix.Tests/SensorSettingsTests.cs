/*
 * Checks that SensorSettings.Get picks the configuration entry matching both a camera's sensor
 * name and its colour type, reads that entry's PixelFixStep elements as a chain linked through
 * NextStep, and fills defaults for attributes that are left out. Each test writes
 * PixelFix.CameraConfiguration.xml into the fresh directory made by the WorkingDirectory base and
 * then calls Get with an in-memory camera.
 */
using System;
using System.IO;
using CameraInfo;
using PixelFix.CameraConfiguration;
using Xunit;

namespace PixelFix.Tests
{
    public class SensorSettingsTests : WorkingDirectory
    {
        /// <summary>
        /// Plain value holder; the tests set only DeviceType and SensorType, so the other
        /// properties keep their defaults.
        /// </summary>
        private class Camera : ICameraInformation
        {
            public DeviceType DeviceType { get; set; }
            public SensorType SensorType { get; set; }
            public DeviceClass DeviceClass { get; set; }
            public FWCamDeviceSubClass FWCamDeviceSubClass { get; set; }
            public GigECamDeviceSubClass GigECamDeviceSubClass { get; set; }
            public Version DriverVersion { get; set; }
        }

        private static void WriteConfiguration(string sensors)
        {
            // The relative file name lands in the per-test working directory that the base
            // constructor switched to.
            File.WriteAllText("PixelFix.CameraConfiguration.xml", "<PixelFix>" + sensors + "</PixelFix>");
        }

        [Fact]
        public void StepsAreWalkedThroughNextStepAndMissingAttributesTakeTheirDefaults()
        {
            // A Color entry with the same sensor name comes first; the Mono camera must skip it,
            // so the 9s never appear. Fps='fast' in the second step is not a number.
            WriteConfiguration(
                "<Sensor Name='MonoVGA' Type='Color'><PixelFixStep Exposure='9' Gain='9'/></Sensor>" +
                "<Sensor Name='MonoVGA' Type='Mono'>" +
                "<PixelFixStep Exposure='0.5' Gain='100' Fps='15' Binning='2' Brightness='40' TargetBrightness='Gray' Accumulate='3'/>" +
                "<PixelFixStep Exposure='0.25' Gain='0' Fps='fast'/>" +
                "<PixelFixStep Exposure='1' Gain='7'/>" +
                "</Sensor>");

            var first = SensorSettings.Get(new Camera() { DeviceType = DeviceType.Mono, SensorType = SensorType.MonoVGA });

            Assert.Equal(0.5, first.ExposureTime);
            Assert.Equal(100, first.Gain);
            Assert.Equal(15f, first.FPS);
            Assert.Equal(2, first.BinningFactor);
            Assert.Equal(40, first.Brightness);
            Assert.Equal(ExpectedBrightness.Gray, first.ExpectedBrightness);
            Assert.Equal(3, first.Accumulate);

            var second = first.NextStep;
            Assert.Equal(0.25, second.ExposureTime);
            // The non-numeric Fps='fast' gives null here rather than an exception.
            Assert.Null(second.FPS);
            // Defaults for omitted attributes as asserted: Binning 1, Brightness null,
            // TargetBrightness Black and Accumulate 1.
            Assert.Equal(1, second.BinningFactor);
            Assert.Null(second.Brightness);
            Assert.Equal(ExpectedBrightness.Black, second.ExpectedBrightness);
            Assert.Equal(1, second.Accumulate);

            Assert.Equal(7, second.NextStep.Gain);
            // The third step is the last one, so its NextStep is null.
            Assert.Null(second.NextStep.NextStep);
        }

        [Fact]
        public void SensorOrColourTypeWithoutEntryGivesNull()
        {
            WriteConfiguration("<Sensor Name='ColorVGA' Type='Color'><PixelFixStep Exposure='1' Gain='1'/></Sensor>");

            // Color16Bit matches the Type='Color' entry; a Mono camera with the same sensor, or a
            // camera whose sensor has no entry at all, gets null.
            Assert.NotNull(SensorSettings.Get(new Camera() { DeviceType = DeviceType.Color16Bit, SensorType = SensorType.ColorVGA }));
            Assert.Null(SensorSettings.Get(new Camera() { DeviceType = DeviceType.Mono, SensorType = SensorType.ColorVGA }));
            Assert.Null(SensorSettings.Get(new Camera() { DeviceType = DeviceType.Color12Bit, SensorType = SensorType.MonoVGA }));
        }

        [Fact]
        public void BadTargetBrightnessThrows()
        {
            // Lowercase 'gray' differs from the accepted 'Gray' only by case, and it must make Get
            // throw ArgumentException.
            WriteConfiguration("<Sensor Name='MonoVGA' Type='Mono'><PixelFixStep Exposure='1' Gain='1' TargetBrightness='gray'/></Sensor>");

            Assert.Throws<ArgumentException>(() => SensorSettings.Get(new Camera() { DeviceType = DeviceType.Mono, SensorType = SensorType.MonoVGA }));
        }
    }
}
