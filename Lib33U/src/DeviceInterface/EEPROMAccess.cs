/*
 * Reads and writes the camera's EEPROM with GenCP memory accesses into the CAMERA_FLASH region,
 * where data sits at offset 0 and the lock, CRC and reboot registers start at offset 0x800000. A
 * write needs Unlock first and Lock afterwards. Each chunk written is checked against a CRC32 that
 * the device computes in BlockCRC32. Reads need no unlock and are split into pieces of at most
 * GenCP.MaxReadMem bytes.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Lib33U.Util;

namespace Lib33U.DeviceInterface
{
    public class EEPROMAccess
    {
        /// <summary>
        /// Written to the lock register to allow writes; Lock writes 0 instead.
        /// </summary>
        const uint EEPROM_UNLOCK_CODE = 0xf054e0b0;

        const UInt64 MEM_ADDRESS_DATA = MemoryMap.CAMERA_FLASH | 0x0;
        const UInt64 MEM_ADDRESS_LOCK = MemoryMap.CAMERA_FLASH | 0x800000;
        const UInt64 MEM_ADDRESS_CRC32_START = MemoryMap.CAMERA_FLASH | 0x800008;
        const UInt64 MEM_ADDRESS_CRC32_LENGTH = MemoryMap.CAMERA_FLASH | 0x80000C;
        const UInt64 MEM_ADDRESS_CRC32_RESULT = MemoryMap.CAMERA_FLASH | 0x800010;
        const UInt64 MEM_ADDRESS_REBOOT = MemoryMap.CAMERA_FLASH | 0x800020;

        public const uint MAX_CRC_BLOCK_SIZE = 65536;

        GenCPAccess GenCP { get; set; }

        internal EEPROMAccess(GenCPAccess genCP)
        {
            GenCP = genCP;
        }

        #region Protection
        void Unlock()
        {
            GenCP.WriteU32(MEM_ADDRESS_LOCK, EEPROM_UNLOCK_CODE);
        }
        void Lock()
        {
            GenCP.WriteU32(MEM_ADDRESS_LOCK, 0);
        }
        #endregion

        #region Write
        /// <summary>
        /// The device computes the CRC: the start and length registers are written first, then
        /// reading the result register returns the CRC32 over that range. Lengths up to and
        /// including 65536 are accepted.
        /// </summary>
        public UInt32 BlockCRC32(UInt32 addr, UInt32 length)
        {
            if (length > MAX_CRC_BLOCK_SIZE)
                throw new ArgumentException("length has to be smaller than 64K", "length");

            GenCP.WriteU32(MEM_ADDRESS_CRC32_START, addr);
            GenCP.WriteU32(MEM_ADDRESS_CRC32_LENGTH, length);
            return GenCP.ReadU32(MEM_ADDRESS_CRC32_RESULT);
        }

        /// <summary>
        /// The address is an offset added to the data window base, and one call carries at most
        /// MaxWriteMem bytes.
        /// </summary>
        void BlockWrite(UInt32 address, byte[] data)
        {
            if (data.Length > GenCP.MaxWriteMem)
                throw new ArgumentException("data.Length has to be <= GenCP.MaxWriteMem", "data");

            GenCP.WriteMem(MEM_ADDRESS_DATA + address, data);
        }

        /// <summary>
        /// data.Length must be a multiple of 4, the same word rule GenCP enforces. Each chunk gets
        /// up to six tries: tries is tested before it drops, so failures see 5, 4, 3, 2, 1 and 0,
        /// and only the sixth rethrows.
        /// </summary>
        public void WriteVerify(UInt32 addr, byte[] data, IReportProgress progress = null)
        {
            if (data.Length % 4 != 0)
                throw new ArgumentException("data.Length must be divisible by 4", "data");
            progress = progress ?? ReportProgress.Ignore;

            // Writes are only accepted while unlocked. A chunk that fails every try locks the
            // device again before its error is rethrown.
            Unlock();

            var report = ReportProgress.MapItemProgress(progress, 0, 100, data.Length);
            report.ReportStep("Upload {0} Bytes", data.Length);
            foreach (var chunk in Util.Chunk.Divide(data, GenCP.MaxWriteMem, addr))
            {
                var tries = 5;
                while (true)
                {
                    try
                    {
                        BlockWrite(chunk.Address, chunk.Data);
                        uint crcPios = BlockCRC32(chunk.Address, (uint)chunk.Data.Length);
                        uint crcLocal = Crc32.Compute(chunk.Data);
                        // When the CRCs differ, the chunk is read back. If the bytes match, the
                        // chunk counts as written and the loop moves on. If they differ, the
                        // exception goes to the retry catch below.
                        if (crcPios != crcLocal)
                        {
                            Console.WriteLine("{0:X8} != {1:X8}", crcPios, crcLocal);
                            // try to read data
                            byte[] back = GenCP.ReadMem(MEM_ADDRESS_DATA + chunk.Address, (ushort)chunk.Size);
                            if (!back.SequenceEqual(chunk.Data))
                            {
                                for (int i = 0; i < back.Length; i++)
                                    if (back[i] != chunk.Data[i])
                                        Console.WriteLine("Wrong value @ {0:X8} ({1:X2}, expected {2:X2})", chunk.Address + i, back[i], chunk.Data[i]);
                                Console.WriteLine("oops?");
                                throw new Exception("CRC error");
                            }
                            else
                                Console.WriteLine("CRC fail, data OK?!");
                        }

                        // Progress is counted in bytes against the data.Length total set up above.
                        report.ReportItems((int)chunk.Size, "KiB/s", 1024);
                        break;
                    }
                    catch
                    {
                        Console.WriteLine("FAIL");
                        if (tries-- <= 0)
                        {
                            Lock();
                            throw;
                        }
                    }
                }
            }

            Lock();
        }
        #endregion

        #region Reboot
        public void Reboot()
        {
            GenCP.WriteU32(MEM_ADDRESS_REBOOT, 0xB007B007);
        }
        #endregion

        #region Read
        /// <summary>
        /// Builds the result from reads of at most MaxReadMem bytes, each copied to its offset in
        /// the output; length must be a multiple of 4.
        /// </summary>
        public byte[] Read(UInt32 addr, UInt32 length)
        {
            if (length % 4 != 0)
                throw new ArgumentException("data.Length must be divisible by 4", "data");

            var data = new byte[length];
            foreach (var chunk in Lib33U.Util.Chunk.Steps(length, GenCP.MaxReadMem, addr))
                Array.Copy(GenCP.ReadMem(MEM_ADDRESS_DATA + chunk.Address, (ushort)chunk.Size), 0, data, chunk.Offset, chunk.Size);
            return data;
        }

        /// <summary>
        /// Reads Marshal.SizeOf bytes and maps them onto the struct; that size must also be a
        /// multiple of 4 or Read throws.
        /// </summary>
        public TStruct Read<TStruct>(UInt32 addr) where TStruct : struct
        {
            return Read(addr, (uint)Marshal.SizeOf(typeof(TStruct))).FromBytes<TStruct>();
        }
        #endregion
    }
}
