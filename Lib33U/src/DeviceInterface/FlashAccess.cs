/*
 * Erases, writes and reads the camera's flash through the same CAMERA_FLASH register block as
 * EEPROMAccess, with its own unlock code and an extra erase register. Erase and WriteVerify each
 * unlock before they start and lock when done. EraseWriteVerify runs them back to back, so the
 * target range is cleared before it is written. Each written chunk is checked against a CRC32 that
 * the device computes over the same range, and reads go through GenCP in MaxReadMem-sized pieces.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Lib33U.Util;

namespace Lib33U.DeviceInterface
{
    public class FlashAccess
    {
        const UInt64 MEM_ADDRESS_DATA = MemoryMap.CAMERA_FLASH | 0x0;
        const UInt64 MEM_ADDRESS_LOCK = MemoryMap.CAMERA_FLASH | 0x800000;
        const UInt64 MEM_ADDRESS_ERASE = MemoryMap.CAMERA_FLASH | 0x800004;
        const UInt64 MEM_ADDRESS_CRC32_START = MemoryMap.CAMERA_FLASH | 0x800008;
        const UInt64 MEM_ADDRESS_CRC32_LENGTH = MemoryMap.CAMERA_FLASH | 0x80000C;
        const UInt64 MEM_ADDRESS_CRC32_RESULT = MemoryMap.CAMERA_FLASH | 0x800010;
        const UInt64 MEM_ADDRESS_REBOOT = MemoryMap.CAMERA_FLASH | 0x800020;

        public const uint MAX_CRC_BLOCK_SIZE = 65536;
        /// <summary>
        /// Erase granularity: Erase sends one erase command per 65536-byte step of the requested
        /// range.
        /// </summary>
        const uint FLASH_PAGE_SIZE = 65536;
        const uint FLASH_UNLOCK_CODE = 0xCD56631A;

        GenCPAccess GenCP { get; set; }

        internal FlashAccess(GenCPAccess genCP)
        {
            GenCP = genCP;
        }

        #region Protection
        void Unlock()
        {
            GenCP.WriteU32(MEM_ADDRESS_LOCK, FLASH_UNLOCK_CODE);
        }
        void Lock()
        {
            GenCP.WriteU32(MEM_ADDRESS_LOCK, 0);
        }
        #endregion

        #region Erase
        /// <summary>
        /// Writes each step's address to the erase register. A GenCP error with status 0x8403, or
        /// any COMException, is not rethrown; the loop waits one second and goes on to the next
        /// step. length defaults to 1, so a bare call asks for a 1-byte range at address.
        /// </summary>
        public void Erase(UInt32 address, int length = 1)
        {
            Unlock();
            foreach (var chunk in Lib33U.Util.Chunk.Steps((uint)length, FLASH_PAGE_SIZE, address))
            {
                try
                {
                    GenCP.WriteU32(MEM_ADDRESS_ERASE, chunk.Address);
                }
                catch (Lib33U.GenCP.Exception ex)
                {
                    if (ex.Status == 0x8403)
                        System.Threading.Thread.Sleep(1000); // after erasing the camera filesystem is corrupt
                    else
                        throw;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    Thread.Sleep(1000); // after erasing the camera filesystem is corrupt
                }
            }
            Lock();
        }
        #endregion

        #region Write
        /// <summary>
        /// Same register sequence as in EEPROMAccess: write the start, then the length, then read
        /// the device's CRC32 result; up to 65536 bytes.
        /// </summary>
        public UInt32 BlockCRC32(UInt32 addr, UInt32 length)
        {
            if (length > MAX_CRC_BLOCK_SIZE)
                throw new ArgumentException("length has to be smaller than 64K", "length");

            GenCP.WriteU32(MEM_ADDRESS_CRC32_START, addr);
            GenCP.WriteU32(MEM_ADDRESS_CRC32_LENGTH, length);
            return GenCP.ReadU32(MEM_ADDRESS_CRC32_RESULT);
        }

        void BlockWrite(UInt32 address, byte[] data)
        {
            if (data.Length > GenCP.MaxWriteMem)
                throw new ArgumentException("data.Length has to be <= GenCP.MaxWriteMem", "data");

            GenCP.WriteMem(MEM_ADDRESS_DATA + address, data);
        }

        /// <summary>
        /// data.Length must be a multiple of 4. Chunks are written in order and each is verified
        /// before the next; the finally block locks even when a write, a CRC read or a mismatch
        /// throws.
        /// </summary>
        public void WriteVerify(UInt32 addr, byte[] data, IReportProgress progress = null)
        {
            if (data.Length % 4 != 0)
                throw new ArgumentException("data.Length must be divisible by 4", "data");
            progress = progress ?? ReportProgress.Ignore;

            Unlock();

            var report = ReportProgress.MapItemProgress(progress, 0, 100, data.Length);
            report.ReportStep("Upload {0} Bytes", data.Length);
            // Unlike the EEPROM path, a CRC mismatch fails at once with no retry; the flash is
            // locked again either way.
            try
            {
                foreach (var chunk in Util.Chunk.Divide(data, GenCP.MaxWriteMem, addr))
                {
                    BlockWrite(chunk.Address, chunk.Data);
                    uint crcPios = BlockCRC32(chunk.Address, (uint)chunk.Data.Length);
                    uint crcLocal = Crc32.Compute(chunk.Data);
                    if (crcPios != crcLocal)
                        throw new Exception("CRC error");

                    report.ReportItems((int)chunk.Size, "KiB/s", 1024);
                }
            }
            finally
            {
                Lock();
            }
        }

        /// <summary>
        /// Erases data.Length bytes from addr, then writes and verifies them with no progress
        /// reporting. Erase locks on its way out and WriteVerify unlocks again, so no extra
        /// protection calls are needed between them.
        /// </summary>
        public void EraseWriteVerify(UInt32 addr, byte[] data)
        {
            Erase(addr, data.Length);
            WriteVerify(addr, data);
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
        /// Copies reads of at most MaxReadMem bytes into place; length must be a multiple of 4.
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
        /// The struct size from Marshal.SizeOf must be a multiple of 4.
        /// </summary>
        public TStruct Read<TStruct>(UInt32 addr) where TStruct : struct
        {
            return Read(addr, (uint)Marshal.SizeOf(typeof(TStruct))).FromBytes<TStruct>();
        }
        #endregion
    }
}
