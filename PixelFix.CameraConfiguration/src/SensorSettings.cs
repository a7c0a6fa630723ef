/*
 * Reads per-camera pixel-fix step settings from an XML file and exposes them as a chain of steps.
 * Get picks the first Sensor element whose Name matches the camera's sensor type and whose Type
 * matches its color tag. It parses each PixelFixStep child with ParseStepSensorSettings and wraps
 * the resulting list in SensorSettingsList. Callers read the current step's values from the
 * interface and follow NextStep until it returns null.
 */
using CameraInfo;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace PixelFix.CameraConfiguration
{
    /// <summary>
    /// Set from the TargetBrightness attribute, with Black used when that attribute is absent.
    /// </summary>
    public enum ExpectedBrightness
    {
        Black = 0,
        Gray = 1,
    }

    public interface ISensorSettings
    {
        double ExposureTime { get; }
        int Gain { get; }
        int? Brightness { get; }
        float? FPS { get; }
        ExpectedBrightness ExpectedBrightness { get; }
        int BinningFactor { get; }
        int Accumulate { get; }
        ISensorSettings NextStep { get; }
    }

    /// <summary>
    /// Wraps one step on its own: binning is reported as 1 whatever the step holds, and there is no
    /// next step.
    /// </summary>
    internal class SingleSensorSettings : ISensorSettings
    {
        private StepSensorSettings _settings;

        public double ExposureTime { get { return _settings.ExposureTime; } }
        public int Gain { get { return _settings.Gain; } }
        public int? Brightness { get { return _settings.Brightness; } }
        public float? FPS { get { return _settings.FPS; } }
        public ExpectedBrightness ExpectedBrightness { get { return _settings.ExpectedBrightness; } }
        public int BinningFactor { get { return 1; } }
        public int Accumulate { get { return _settings.Accumulate; } }
        public ISensorSettings NextStep { get { return null; } }

        internal SingleSensorSettings(StepSensorSettings settings)
        {
            _settings = settings;
        }
    }

    internal class SensorSettingsList : ISensorSettings
    {
        /// <summary>
        /// Each property reads the first element, so an empty sequence makes First throw
        /// InvalidOperationException.
        /// </summary>
        private IEnumerable<StepSensorSettings> _stepSource;

        internal SensorSettingsList(IEnumerable<StepSensorSettings> stepSource)
        {
            _stepSource = stepSource;
        }

        public double ExposureTime { get { return _stepSource.First().ExposureTime; } }
        public int Gain { get { return _stepSource.First().Gain; } }
        public int? Brightness { get { return _stepSource.First().Brightness; } }
        public float? FPS { get { return _stepSource.First().FPS; } }
        public ExpectedBrightness ExpectedBrightness { get { return _stepSource.First().ExpectedBrightness; } }
        public int BinningFactor { get { return _stepSource.First().BinningFactor; } }
        public int Accumulate { get { return _stepSource.First().Accumulate; } }
        /// <summary>
        /// Each call builds a new list over the remaining steps; with three steps, NextStep holds
        /// steps two and three, its NextStep holds step three, and that one returns null.
        /// </summary>
        public ISensorSettings NextStep { get { return _stepSource.Count() > 1 ? new SensorSettingsList(_stepSource.Skip(1)) : null; } }

        /// <summary>
        /// The format 0.00## keeps two to four decimals, so 12.5 prints as 12.50 and 0.123456 as
        /// 0.1235; values are quoted only when FPS is absent.
        /// </summary>
        public override string ToString()
        {
            if (FPS.HasValue)
            {
                return string.Format("{{ExposureTime={0:0.00##}, Gain={1}, FPS={2}}}", ExposureTime, Gain, FPS.Value);
            }

            return string.Format("{{ExposureTime=\"{0:0.00##}\", Gain=\"{1}\"}}", ExposureTime, Gain);
        }
    }

    public static class SensorSettings
    {
        /// <summary>
        /// The result is compared with the Type attribute of Sensor elements, and every device type
        /// other than Mono maps to Color.
        /// </summary>
        private static string GetColorTag(DeviceType devType)
        {
            switch (devType)
            {
                case DeviceType.Mono:
                    return "Mono";

                case DeviceType.Color12Bit:
                case DeviceType.Color16Bit:
                default:
                    return "Color";
            }
        }

        private static KeyValueConfigurationCollection OpenConfiguration()
        {
            var configuration = ConfigurationManager.OpenExeConfiguration($"{Assembly.GetExecutingAssembly().GetName().Name}.dll");
            return configuration.AppSettings.Settings;
        }

        private static StepSensorSettings ParseStepSensorSettings(XElement elem)
        {
            // Exposure, Gain and Fps are read with en-US rules, so a period is the decimal
            // separator whatever the machine's locale.
            var culture = new CultureInfo("en-US");

            double exp;
            int gain;

            // Exposure and Gain are required, and if either fails to parse the method returns
            // null; optional attributes that fail to parse keep their defaults.
            if (double.TryParse(elem.Attribute("Exposure").Value, NumberStyles.Float, culture, out exp) &&
                int.TryParse(elem.Attribute("Gain").Value, NumberStyles.Integer, culture, out gain))
            {
                float? fps = null;
                if (elem.Attribute("Fps") is XAttribute fpsAttr)
                {
                    if (float.TryParse(fpsAttr.Value, NumberStyles.Float, culture, out var value))
                    {
                        fps = value;
                    }
                }

                int binningFactor = 1;
                if (elem.Attribute("Binning") is XAttribute binningAttr)
                {
                    if (int.TryParse(binningAttr.Value, out var factor))
                    {
                        binningFactor = factor;
                    }
                }

                int? brightness = null;
                if (elem.Attribute("Brightness") is XAttribute brightnessAttr)
                {
                    if (int.TryParse(brightnessAttr.Value, out var brightness_))
                    {
                        brightness = brightness_;
                    }
                }

                var targetValue = ExpectedBrightness.Black;
                if (elem.Attribute("TargetBrightness") is XAttribute targetBrightnessAttr)
                {
                    // Enum.Parse is case-sensitive here and throws on text that is neither a
                    // member name nor a number.
                    targetValue = (ExpectedBrightness)Enum.Parse(typeof(ExpectedBrightness), targetBrightnessAttr.Value);
                }

                int accumulate = 1;
                if (elem.Attribute("Accumulate") is XAttribute accumulateAttr)
                {
                    if (int.TryParse(accumulateAttr.Value, out var val))
                    {
                        accumulate = val;
                    }
                }

                return new StepSensorSettings()
                {
                    ExpectedBrightness = targetValue,
                    ExposureTime = exp,
                    Gain = gain,
                    Brightness = brightness,
                    FPS = fps,
                    BinningFactor = binningFactor,
                    Accumulate = accumulate
                };
            }

            return null;
        }

        public static ISensorSettings Get(ICameraInformation info)
        {
            var sensorType = GetColorTag(info.DeviceType);
            var sensorName = info.SensorType.ToString();

            // The path is relative, so the file is resolved against the process's current
            // directory on every call.
            var document = XDocument.Load("PixelFix.CameraConfiguration.xml");

            var list = document.Root
                .Elements("Sensor")
                .Where(elem => elem.Attribute("Name").Value == sensorName && elem.Attribute("Type").Value == sensorType);

            if (list.Any())
            {
                // ToList parses each step once, so the repeated First, Count and Skip calls in
                // SensorSettingsList reuse the stored objects.
                return new SensorSettingsList(
                    list.First()
                        .Elements("PixelFixStep")
                        .Select(ParseStepSensorSettings)
                        .ToList());
            }

            // When no Sensor element matches, the method returns null rather than an empty
            // settings object.
            return null;
        }
    }
}
