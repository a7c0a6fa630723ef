using System.Globalization;
using System.Resources;

namespace PixelFix.Properties
{
    /// <summary>
    /// The program's texts, from Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager Manager = new ResourceManager(typeof(Resources));

        private static string Get(string name)
        {
            return Manager.GetString(name, CultureInfo.CurrentUICulture);
        }

        internal static string StatusCloseCap { get { return Get("StatusCloseCap"); } }
        internal static string StatusOpenCap { get { return Get("StatusOpenCap"); } }
        internal static string StatusFoundNPixels { get { return Get("StatusFoundNPixels"); } }
        internal static string ButtonFix { get { return Get("ButtonFix"); } }
        internal static string ButtonNextCamera { get { return Get("ButtonNextCamera"); } }
        internal static string ButtonRetry { get { return Get("ButtonRetry"); } }
        internal static string MessagePixelFixError { get { return Get("MessagePixelFixError"); } }
        internal static string MessagePixelFixFailed { get { return Get("MessagePixelFixFailed"); } }
        internal static string MessageFail { get { return Get("MessageFail"); } }
        internal static string MessageOK { get { return Get("MessageOK"); } }
        internal static string MessageNoPixelFixAvailableForDevice { get { return Get("MessageNoPixelFixAvailableForDevice"); } }
        internal static string MessageDisconnect { get { return Get("MessageDisconnect"); } }
        internal static string MessageReconnect { get { return Get("MessageReconnect"); } }
    }
}
