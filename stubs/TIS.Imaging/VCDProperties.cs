// Stand-in for the imaging control's camera properties (VCD): a camera's gain, exposure, white
// balance, brightness and sharpness as switch, range and absolute-value elements.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TIS.Imaging
{
    public class VCDIDs
    {
        public static readonly Guid VCDID_Gain = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4101");
        public static readonly Guid VCDID_Exposure = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4102");
        public static readonly Guid VCDID_WhiteBalance = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4103");
        public static readonly Guid VCDID_Brightness = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4104");
        public static readonly Guid VCDID_Sharpness = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4105");
        public static readonly Guid VCDID_PartialScanOffset = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4106");

        public static readonly Guid VCDElement_Value = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4201");
        public static readonly Guid VCDElement_Auto = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4202");
        public static readonly Guid VCDElement_WhiteBalanceRed = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4203");
        public static readonly Guid VCDElement_WhiteBalanceGreen = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4204");
        public static readonly Guid VCDElement_WhiteBalanceBlue = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4205");
        public static readonly Guid VCDElement_PartialScanOffsetX = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4206");
        public static readonly Guid VCDElement_PartialScanOffsetY = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4207");
        public static readonly Guid VCDElement_PartialScanAutoCenter = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4208");

        public static readonly Guid VCDInterface_Switch = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4301");
        public static readonly Guid VCDInterface_Range = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4302");
        public static readonly Guid VCDInterface_AbsoluteValue = new Guid("6D3B2B84-6C1A-4F52-9E0E-2C1E8B6A4303");
    }

    /// <summary>
    /// The same ids under the name the control's GUID-based calls use.
    /// </summary>
    public sealed class VCDGUIDs : VCDIDs
    {
    }

    public class VCDSwitchProperty
    {
        public bool Switch { get; set; }
    }

    /// <summary>
    /// A value within a range; a value outside it is refused, as the camera does.
    /// </summary>
    public class VCDValueProperty<T> where T : IComparable<T>
    {
        private T _value;

        internal VCDValueProperty(T min, T max, T defaultValue)
        {
            RangeMin = min;
            RangeMax = max;
            Default = _value = defaultValue;
        }

        public T RangeMin { get; private set; }
        public T RangeMax { get; private set; }
        public T Default { get; private set; }

        public T Value
        {
            get { return _value; }
            set
            {
                if (value.CompareTo(RangeMin) < 0 || value.CompareTo(RangeMax) > 0)
                    throw new ArgumentOutOfRangeException("value");
                _value = value;
            }
        }
    }

    public class VCDRangeProperty : VCDValueProperty<int>
    {
        internal VCDRangeProperty(int min, int max, int defaultValue)
            : base(min, max, defaultValue)
        {
        }
    }

    public class VCDAbsoluteValueProperty : VCDValueProperty<double>
    {
        internal VCDAbsoluteValueProperty(double min, double max, double defaultValue)
            : base(min, max, defaultValue)
        {
        }
    }

    /// <summary>
    /// The open camera's properties, each found by item, element and interface.
    /// </summary>
    public class VCDPropertyItems
    {
        private readonly Dictionary<Tuple<Guid, Guid, Guid>, object> _interfaces = new Dictionary<Tuple<Guid, Guid, Guid>, object>();

        /// <summary>
        /// Always builds the same properties with fixed ranges and defaults, choosing only by the
        /// colour flag, with every automatic switch on; the imaging library instead lists the items
        /// the opened device reports.
        /// </summary>
        internal VCDPropertyItems(bool colour)
        {
            AddAuto(VCDIDs.VCDID_Gain);
            Add(VCDIDs.VCDID_Gain, VCDIDs.VCDElement_Value, VCDIDs.VCDInterface_Range, new VCDRangeProperty(0, 480, 0));
            AddAuto(VCDIDs.VCDID_Exposure);
            Add(VCDIDs.VCDID_Exposure, VCDIDs.VCDElement_Value, VCDIDs.VCDInterface_AbsoluteValue, new VCDAbsoluteValueProperty(0.0001, 30, 0.01));
            Add(VCDIDs.VCDID_Brightness, VCDIDs.VCDElement_Value, VCDIDs.VCDInterface_Range, new VCDRangeProperty(0, 255, 16));
            Add(VCDIDs.VCDID_Sharpness, VCDIDs.VCDElement_Value, VCDIDs.VCDInterface_Range, new VCDRangeProperty(0, 14, 7));

            if (colour)
            {
                AddAuto(VCDIDs.VCDID_WhiteBalance);
                Add(VCDIDs.VCDID_WhiteBalance, VCDIDs.VCDElement_WhiteBalanceRed, VCDIDs.VCDInterface_Range, new VCDRangeProperty(0, 255, 80));
                Add(VCDIDs.VCDID_WhiteBalance, VCDIDs.VCDElement_WhiteBalanceGreen, VCDIDs.VCDInterface_Range, new VCDRangeProperty(0, 255, 64));
                Add(VCDIDs.VCDID_WhiteBalance, VCDIDs.VCDElement_WhiteBalanceBlue, VCDIDs.VCDInterface_Range, new VCDRangeProperty(0, 255, 96));
            }
        }

        private void Add(Guid item, Guid element, Guid itf, object property)
        {
            _interfaces.Add(Tuple.Create(item, element, itf), property);
        }

        private void AddAuto(Guid item)
        {
            Add(item, VCDIDs.VCDElement_Auto, VCDIDs.VCDInterface_Switch, new VCDSwitchProperty() { Switch = true });
        }

        /// <summary>
        /// The element's interface, or null when the camera lacks it.
        /// </summary>
        public object Find(Guid item, Guid element, Guid itf)
        {
            object property;
            return _interfaces.TryGetValue(Tuple.Create(item, element, itf), out property) ? property : null;
        }

        public object FindInterface(Guid item, Guid element, Guid itf)
        {
            return Find(item, element, itf);
        }

        /// <summary>
        /// The element's only interface, or null when the camera lacks the element.
        /// </summary>
        public object FindInterface(Guid item, Guid element)
        {
            return _interfaces.Where(p => p.Key.Item1 == item && p.Key.Item2 == element).Select(p => p.Value).FirstOrDefault();
        }
    }
}
