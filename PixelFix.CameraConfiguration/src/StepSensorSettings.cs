/*
 * Holds one parsed pixel-fix step, whose values ParseStepSensorSettings fills from a PixelFixStep
 * element and only this assembly can set.
 */
namespace PixelFix.CameraConfiguration
{
    internal class StepSensorSettings
    {
        public double ExposureTime { get; internal set; }
        public int Gain { get; internal set; }
        public int? Brightness { get; internal set; }
        public float? FPS { get; internal set; }
        public ExpectedBrightness ExpectedBrightness { get; internal set; }
        public int BinningFactor { get; internal set; }
        public int Accumulate { get; internal set; }
    }
}
