/*
 * Packs four per-column factor arrays into one 32-bit word per column. Preview streams these words
 * to sensor registers for a live check. Write stores them, with a byte-count prefix, in flash at
 * 0x750000 through FlashAccess.EraseWriteVerify. Enable toggles the sensor register that Preview
 * also sets.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lib33U.DriverInterface;

namespace Lib33U.DeviceInterface
{
    public class PythonCorrection
    {
        Debug Debug { get; set; }
        FlashAccess Flash { get; set; }
        GenCPAccess GenCP { get; set; }

        internal PythonCorrection(Debug debug, FlashAccess flash, GenCPAccess genCP)
        {
            Debug = debug;
            Flash = flash;
            GenCP = genCP;
        }

        public void Enable(bool enable)
        {
            Debug.WriteSensorRegister(0xff04, (uint)(enable ? 0x80 : 0x00));
        }

        /// <summary>
        /// Walks factors0's length, so the other three arrays must be at least as long. The low 16
        /// bits are factors0 capped at 1279, ORed with the byte (factors1 - capped factors0)
        /// shifted left 8. The high 16 bits are built the same way from factors2 and factors3. Each
        /// difference is clamped to -128..127 and kept as a two's-complement byte; for example,
        /// 1200 - 1300 = -100 becomes 0x9C.
        /// </summary>
        IEnumerable<uint> CombineFactors(ushort[] factors0, ushort[] factors1, ushort[] factors2, ushort[] factors3)
        {
            for (int i = 0; i < factors0.Length; i++)
            {
                ushort f0a = System.Math.Min(factors0[i], (ushort)1279);
                ushort f0b = System.Math.Min(factors2[i], (ushort)1279);

                short f0c = (short)(factors1[i] - (short)(
                    System.Math.Min(factors0[i], (ushort)1279)
                ));
                f0c = System.Math.Min((short)127, f0c);
                f0c = System.Math.Max((short)-128, f0c);
                sbyte ss8 = (sbyte)f0c;
                byte b8 = unchecked((byte)ss8);

                short f0d = (short)(factors3[i] - (short)(
                    System.Math.Min(factors2[i], (ushort)1279)
                ));
                f0d = System.Math.Min((short)127, f0d);
                f0d = System.Math.Max((short)-128, f0d);
                sbyte ss = (sbyte)f0d;
                byte b = unchecked((byte)ss);

                yield return (uint)(f0a | (b8 << 8) | (f0b << 16) | (b << 24));
            }
        }

        /// <summary>
        /// Turns correction on, writes 0x4000 to register 0xff06, then writes one packed word per
        /// column to 0xff07 in array order; nothing is stored in flash.
        /// </summary>
        public void Preview(ushort[] columnFactors0, ushort[] columnFactors1, ushort[] columnFactors2, ushort[] columnFactors3)
        {
            Enable(true);
            Debug.WriteSensorRegister(0xff06, 0x4000);

            foreach (var value in CombineFactors(columnFactors0, columnFactors1, columnFactors2, columnFactors3))
                Debug.WriteSensorRegister(0xff07, value);
        }

        public void Write(ushort[] columnFactors0, ushort[] columnFactors1, ushort[] columnFactors2, ushort[] columnFactors3)
        {
            // Create Vector to hold values and fill it
            var factors = CombineFactors(columnFactors0, columnFactors1, columnFactors2, columnFactors3).ToList();
            // The buffer is a 4-byte little-endian count of word bytes followed by the words. For
            // example, 1000 columns give size 4000 and a 4004-byte buffer, which is a multiple of
            // 4 as WriteVerify requires.
            var size = factors.Count * 4;
            var data = new byte[4 + size];

            using (var stream = new MemoryStream(data))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((uint)size);

                foreach (var value in factors)
                    writer.Write(value);
            }
            // Write to flash
            Flash.EraseWriteVerify(0x750000, data);
        }
    }
}
