using System;
using System.Globalization;
using System.IO;

namespace PixelFix
{
    static class Database
    {
        /// <summary>
        /// Appends the UTC time and the serial number to PixelFix.Database.csv in the working
        /// directory.
        /// </summary>
        public static void SavePixelFixDone(string serial)
        {
            File.AppendAllText("PixelFix.Database.csv", string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss},{1}{2}", DateTime.UtcNow, serial, Environment.NewLine));
        }
    }
}
