using System;
using System.Runtime.InteropServices;

namespace Lib33U.Util
{
    public static class StructEx
    {
        /// <summary>
        /// Reads the struct from the start of data, which must hold at least its size.
        /// </summary>
        public static TStruct FromBytes<TStruct>(this byte[] data) where TStruct : struct
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (TStruct)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(TStruct));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
