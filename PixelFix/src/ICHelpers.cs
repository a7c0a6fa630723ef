/*
 * Configures the camera open in an ICImagingControl: video format, frame rate, gain, exposure,
 * brightness, white balance, noise reduction, sharpness and partial-scan offset, plus driver
 * switches written through IKSPropertySet. Every method works on the control's current device, so
 * a device must be opened first. Properties are looked up through VCDPropertyItems. Some helpers
 * swallow exceptions or skip absent elements so that a missing feature leaves the setting
 * unchanged, while others let the failure reach the caller.
 */
using System;
using System.Linq;
 
namespace PixelFix
{
    static class ICHelpers
    {
        /// <summary>
        /// First() throws InvalidOperationException when no Y800 description has the requested
        /// binning factor, and that exception reaches the caller.
        /// </summary>
        public static void SelectY800VideoFormat(TIS.Imaging.ICImagingControl ic, int binningFactor)
        {
            // The second OrderByDescending replaces the first ordering instead of refining it;
            // because LINQ ordering is stable, width only decides among descriptions of equal
            // height, e.g. 1280x960 and 1920x720 put 1280x960 first.
            var vf = ic.VideoFormatDescs
                .Where(d => d.Subtype == TIS.Imaging.MediaSubtypes.Y800 && d.BinningFactor == binningFactor)
                .OrderByDescending(d => d.MaxSize.Width)
                .OrderByDescending(d => d.MaxSize.Height)
                .First();
 
            // A description only gives a size range, so a concrete format is built at MaxSize and
            // its Name string is assigned to the control.
            var maxFormat = vf.CreateVideoFormat(vf.MaxSize.Width, vf.MaxSize.Height);
            ic.VideoFormat = maxFormat.Name;
        }
 
        /// <summary>
        /// Tries formats in the order RGB32, then UYVY or YUY2, then Y800, matching on the name
        /// prefix. The loops never break, so the last matching entry in VideoFormats order is the
        /// one left selected; if no tier matches, the current format is kept.
        /// </summary>
        public static void SelectDisplayVideoFormat(TIS.Imaging.ICImagingControl ic)
        {
            var selected = false;
 
            // First try to set the display to the RGB32 format (best image quality).
            foreach (var fmt in ic.VideoFormats)
            {
                if (fmt.Name.StartsWith("RGB32"))
                {
                    ic.VideoFormat = fmt;
                    selected = true;
                }
            }
 
            if (selected) return;
 
            // As a secondary, we try to set UYVY or YUY2.
 
            foreach (var fmt in ic.VideoFormats)
            {
                // UYVY and YUY2 form one tier, so whichever of them appears later in the list
                // wins.
                if (fmt.Name.StartsWith("UYVY"))
                {
                    ic.VideoFormat = fmt;
                    selected = true;
                }
                if (fmt.Name.StartsWith("YUY2"))
                {
                    ic.VideoFormat = fmt;
                    selected = true;
                }
            }
 
            if (selected) return;
 
            // But we can set Y800 format, too.
 
            foreach (var fmt in ic.VideoFormats)
            {
                if (fmt.Name.StartsWith("Y800"))
                {
                    ic.VideoFormat = fmt;
                    selected = true;
                }
            }
        }
 
        public static void SelectMaxFPS(TIS.Imaging.ICImagingControl ic)
        {
            // Max() throws InvalidOperationException if the device reports no frame rates.
            var fps = ic.DeviceFrameRates.Max();
            if (fps > 60.0f) fps = 60.0f; // Limit to 60 fps when we have such frame rate to save huge blobs
            ic.DeviceFrameRate = fps;
        }
 
        public static void SelectMinFPS(TIS.Imaging.ICImagingControl ic)
        {
            var fps = ic.DeviceFrameRates.Min();
            ic.DeviceFrameRate = fps;
        }
 
        /// <summary>
        /// Turns gain auto off, then writes the value clamped to the device range, e.g. 500 with a
        /// range of 0..480 writes 480. A missing auto switch or a failed switch write is ignored,
        /// but a missing range element throws NullReferenceException at the clamp.
        /// </summary>
        public static void SetGainValue(TIS.Imaging.ICImagingControl ic, int value)
        {
            var autoSwitch = (ic.VCDPropertyItems.FindInterface(TIS.Imaging.VCDIDs.VCDID_Gain,
                        TIS.Imaging.VCDIDs.VCDElement_Auto, TIS.Imaging.VCDIDs.VCDInterface_Switch
                ) as TIS.Imaging.VCDSwitchProperty);
 
            var range = (ic.VCDPropertyItems.FindInterface(TIS.Imaging.VCDIDs.VCDID_Gain,
                TIS.Imaging.VCDIDs.VCDElement_Value, TIS.Imaging.VCDIDs.VCDInterface_Range
                    ) as TIS.Imaging.VCDRangeProperty);
 
            try { autoSwitch.Switch = false; } catch { }
            if (value > range.RangeMax) value = range.RangeMax;
            if (value < range.RangeMin) value = range.RangeMin;
            range.Value = value;
        }
 
        /// <summary>
        /// Uses the same clamp as SetGainValue on the absolute exposure value, but the auto switch
        /// write is not wrapped in a try here, so a failure turning auto off stops the method
        /// before any value is written.
        /// </summary>
        public static void SetExposureValue(TIS.Imaging.ICImagingControl ic, double value)
        {
            var autoSwitch = (ic.VCDPropertyItems.FindInterface(TIS.Imaging.VCDIDs.VCDID_Exposure,
                        TIS.Imaging.VCDIDs.VCDElement_Auto, TIS.Imaging.VCDIDs.VCDInterface_Switch
                ) as TIS.Imaging.VCDSwitchProperty);
 
            var range = (ic.VCDPropertyItems.FindInterface(TIS.Imaging.VCDIDs.VCDID_Exposure,
                TIS.Imaging.VCDIDs.VCDElement_Value, TIS.Imaging.VCDIDs.VCDInterface_AbsoluteValue
                    ) as TIS.Imaging.VCDAbsoluteValueProperty);
 
            autoSwitch.Switch = false;
            if (value > range.RangeMax) value = range.RangeMax;
            if (value < range.RangeMin) value = range.RangeMin;
            range.Value = value;
        }
 
        /// <summary>
        /// Writes 0 to id 0x10 of the first property set; if anything in that attempt throws, it
        /// writes 0 to id 0x03 of the second set, and a failure of both returns without any error.
        /// </summary>
        public static void DisableEmpiaPatternFix(TIS.Imaging.ICImagingControl ic)
        {
            // Ask the camera to not do fix in hardware.
 
            // First try the standard property.
            try
            {
                // A failed cast of the internal interface to IKSPropertySet also leads to the
                // fallback.
                IKSPropertySet iks = (IKSPropertySet)ic.DeviceCurrent.GetInternalInterface<object>();
 
                Guid PSET1 = new Guid(0x4CB0D141, 0x9C2C, 0x49E5, 0x90, 0x05, 0xD7, 0xC0, 0x38, 0x2F, 0xD9, 0xD2);
                // Three arguments resolve to the KsPropertySet.Set extension, which marshals the
                // int 0 as a 4-byte buffer.
                iks.Set(PSET1, 0x10, 0);
            }
            catch
            {
                // If that fails, try the one from the ICCapture.ini
                try
                {
                    IKSPropertySet iks = (IKSPropertySet)ic.DeviceCurrent.GetInternalInterface<object>();
                    Guid PSET1 = new Guid(0x272778FD, 0x21CB, 0x4D3C, 0x80, 0x37, 0x9F, 0x20, 0xC4, 0xE6, 0xD1, 0x6D);
                    iks.Set(PSET1, 0x03, 0);
                }
                catch
                {
                    // Last exception silently discarded
                }
            }
        }
 
        /// <summary>
        /// Uses the same fallback chain as DisableEmpiaPatternFix, with a third property set added,
        /// and writes 0 to id 0x01 in each. A later set is reached only when every earlier attempt
        /// threw.
        /// </summary>
        public static void DisableDriverOverlay(TIS.Imaging.ICImagingControl ic)
        {
            try
            {
                IKSPropertySet iks = (IKSPropertySet)ic.DeviceCurrent.GetInternalInterface<object>();
 
                Guid PSET1 = new Guid(0x4CB0D141, 0x9C2C, 0x49E5, 0x90, 0x05, 0xD7, 0xC0, 0x38, 0x2F, 0xD9, 0xD2);
                iks.Set(PSET1, 0x01, 0);
            }
            catch
            {
                try
                {
                    IKSPropertySet iks = (IKSPropertySet)ic.DeviceCurrent.GetInternalInterface<object>();
                    Guid PSET1 = new Guid(0x272778FD, 0x21CB, 0x4D3C, 0x80, 0x37, 0x9F, 0x20, 0xC4, 0xE6, 0xD1, 0x6D);
                    iks.Set(PSET1, 0x01, 0);
                }
                catch
                {
                    try
                    {
                        IKSPropertySet iks = (IKSPropertySet)ic.DeviceCurrent.GetInternalInterface<object>();
                        Guid PSET1 = new Guid(0x271F67AA, 0x1330, 0x451B, 0x86, 0xE0, 0x22, 0xEE, 0x80, 0xE2, 0x3C, 0xD2);
                        iks.Set(PSET1, 0x01, 0);
                    }
                    catch
                    {
 
                    }
                }
            }
        }
 
        /// <summary>
        /// If either offset element is absent the result is Point.Empty, (0,0), which cannot be
        /// told apart from a real zero offset.
        /// </summary>
        public static System.Drawing.Point GetPartialScanOffset(TIS.Imaging.ICImagingControl ic)
        {
            var ox = (ic.VCDPropertyItems.FindInterface(TIS.Imaging.VCDGUIDs.VCDID_PartialScanOffset,
                TIS.Imaging.VCDGUIDs.VCDElement_PartialScanOffsetX) as TIS.Imaging.VCDRangeProperty);
            var oy = (ic.VCDPropertyItems.FindInterface(TIS.Imaging.VCDGUIDs.VCDID_PartialScanOffset,
                TIS.Imaging.VCDGUIDs.VCDElement_PartialScanOffsetY) as TIS.Imaging.VCDRangeProperty);
            if (ox != null && oy != null) return new System.Drawing.Point(ox.Value, oy.Value);
            return System.Drawing.Point.Empty;
        }
 
        public static int GetBinningFactor(TIS.Imaging.ICImagingControl ic)
        {
            return ic.VideoFormatCurrent.BinningFactor;
        }
 
        /// <summary>
        /// Unlike SetSwitchProperty, this method and SetExposureAuto do not check for a missing
        /// switch, so a failed lookup throws NullReferenceException to the caller.
        /// </summary>
        public static void SetGainAuto(TIS.Imaging.ICImagingControl ic)
        {
            (ic.VCDPropertyItems.FindInterface(TIS.Imaging.VCDIDs.VCDID_Gain,
                        TIS.Imaging.VCDIDs.VCDElement_Auto, TIS.Imaging.VCDIDs.VCDInterface_Switch
                ) as TIS.Imaging.VCDSwitchProperty).Switch = true;
        }
 
        public static void SetExposureAuto(TIS.Imaging.ICImagingControl ic)
        {
            (ic.VCDPropertyItems.FindInterface(TIS.Imaging.VCDIDs.VCDID_Exposure,
                        TIS.Imaging.VCDIDs.VCDElement_Auto, TIS.Imaging.VCDIDs.VCDInterface_Switch
                ) as TIS.Imaging.VCDSwitchProperty).Switch = true;
        }
 
        /// <summary>
        /// The steps run in order inside one try: a missing auto switch stops the method before any
        /// channel is written, and a missing channel leaves the channels before it set. Every
        /// exception is swallowed.
        /// </summary>
        public static void SetWhiteBalanceNeutral(TIS.Imaging.ICImagingControl ic)
        {
            try
            {
                var wb_auto = (ic.VCDPropertyItems.FindInterface(TIS.Imaging.VCDIDs.VCDID_WhiteBalance,
                        TIS.Imaging.VCDIDs.VCDElement_Auto
                    ) as TIS.Imaging.VCDSwitchProperty);
 
                var wb_r = (ic.VCDPropertyItems.FindInterface(TIS.Imaging.VCDIDs.VCDID_WhiteBalance,
                TIS.Imaging.VCDIDs.VCDElement_WhiteBalanceRed
                    ) as TIS.Imaging.VCDRangeProperty);
 
                var wb_g = (ic.VCDPropertyItems.FindInterface(TIS.Imaging.VCDIDs.VCDID_WhiteBalance,
                TIS.Imaging.VCDIDs.VCDElement_WhiteBalanceGreen
                    ) as TIS.Imaging.VCDRangeProperty);
 
                var wb_b = (ic.VCDPropertyItems.FindInterface(TIS.Imaging.VCDIDs.VCDID_WhiteBalance,
                TIS.Imaging.VCDIDs.VCDElement_WhiteBalanceBlue
                    ) as TIS.Imaging.VCDRangeProperty);
 
                wb_auto.Switch = false;
                wb_r.Value = 64;
                wb_g.Value = 64;
                wb_b.Value = 64;
 
            }
            catch
            {
                
            }
        }
 
        /// <summary>
        /// Writes the value without clamping, and turns the item's auto switch off first when it
        /// has one. Without a value element nothing changes, auto included, and any exception from
        /// the lookups or writes is swallowed.
        /// </summary>
        static void SetRangePropertyValue(TIS.Imaging.ICImagingControl ic, Guid itemID, int value)
        {
            try
            {
                var autoSwitch = (ic.VCDPropertyItems.FindInterface(itemID,
                           TIS.Imaging.VCDGUIDs.VCDElement_Auto
                       ) as TIS.Imaging.VCDSwitchProperty);
 
                var val = (ic.VCDPropertyItems.FindInterface(itemID,
                    TIS.Imaging.VCDGUIDs.VCDElement_Value
                        ) as TIS.Imaging.VCDRangeProperty);
 
                if (val != null)
                {
                    if (autoSwitch != null)
                    {
                        autoSwitch.Switch = false;
                    }
 
                    val.Value = value;
                }
 
            } catch { }
        }
 
        static void SetRangePropertyDefault(TIS.Imaging.ICImagingControl ic, Guid itemID)
        {
            try
            {
                var autoSwitch = (ic.VCDPropertyItems.FindInterface(itemID,
                            TIS.Imaging.VCDGUIDs.VCDElement_Auto
                        ) as TIS.Imaging.VCDSwitchProperty);
 
                var val = (ic.VCDPropertyItems.FindInterface(itemID,
                    TIS.Imaging.VCDGUIDs.VCDElement_Value
                        ) as TIS.Imaging.VCDRangeProperty);
 
                if (val != null)
                {
                    if (autoSwitch != null)
                    {
                        autoSwitch.Switch = false;
                    }
 
                    // The element's own Default replaces the current value, with the same null
                    // handling and exception swallowing as SetRangePropertyValue.
                    val.Value = val.Default;
                }
 
            } catch { }
        }
 
        public static void SetDenoiseDefault(TIS.Imaging.ICImagingControl ic)
        {
            var vcdid_noisereduction = new Guid("{C3C9944A-E6F6-4E25-A0BE-53C066AB65D8}");
            SetRangePropertyDefault(ic, vcdid_noisereduction);
        }
 
        public static void SetSharpnessDefault(TIS.Imaging.ICImagingControl ic)
        {
            SetRangePropertyDefault(ic, TIS.Imaging.VCDGUIDs.VCDID_Sharpness);
        }
 
        public static void SetPartialScanOffsetAuto(TIS.Imaging.ICImagingControl ic)
        {
            SetSwitchProperty(ic, TIS.Imaging.VCDGUIDs.VCDID_PartialScanOffset,
                TIS.Imaging.VCDGUIDs.VCDElement_PartialScanAutoCenter,
                true);
        }
 
        /// <summary>
        /// An absent switch element is skipped without error.
        /// </summary>
        static void SetSwitchProperty(TIS.Imaging.ICImagingControl ic, Guid itemId, Guid elemId, bool val)
        {
            var prop = ic.VCDPropertyItems.Find(itemId, elemId,
                TIS.Imaging.VCDGUIDs.VCDInterface_Switch)
                as TIS.Imaging.VCDSwitchProperty;
            if (prop != null) prop.Switch = val;
        }
 
        internal static void SetBrightnessValue(TIS.Imaging.ICImagingControl ic, int val)
        {
            SetRangePropertyValue(ic, TIS.Imaging.VCDGUIDs.VCDID_Brightness, val);
        }
 
        internal static void SetBrightnessDefault(TIS.Imaging.ICImagingControl ic)
        {
            SetRangePropertyDefault(ic, TIS.Imaging.VCDGUIDs.VCDID_Brightness);
        }
    }
}
