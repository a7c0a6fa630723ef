using System;
using System.Collections.Generic;

namespace Lib33U.Util
{
    /// <summary>
    /// One piece of a transfer: Data goes to Address, Size is its length in bytes.
    /// </summary>
    public class Chunk
    {
        public UInt32 Address { get; private set; }
        public byte[] Data { get; private set; }
        public UInt32 Size { get { return (UInt32)Data.Length; } }

        /// <summary>
        /// Cuts data into pieces of at most maxSize bytes, the first going to address.
        /// </summary>
        public static IEnumerable<Chunk> Divide(byte[] data, UInt32 maxSize, UInt32 address)
        {
            for (UInt32 offset = 0; offset < data.Length; offset += maxSize)
            {
                var piece = new byte[Math.Min(maxSize, data.Length - offset)];
                Array.Copy(data, offset, piece, 0, piece.Length);
                yield return new Chunk() { Address = address + offset, Data = piece };
            }
        }
    }
}
