/*
 * Extension methods that wrap the raw IKSPropertySet COM signatures behind a property-set GUID and
 * property id. They size the buffer with Marshal.SizeOf and pass one boxed object as both the
 * instance data and the property data, so the interop call reads or fills that object. ICHelpers
 * uses Set to write driver switches.
 */
using System;
using System.Runtime.InteropServices;
 
namespace PixelFix
{
    static class KsPropertySet
    {
        /// <summary>
        /// Returns true whenever QuerySupported does not throw; the support flags it returns are
        /// never inspected.
        /// </summary>
        public static bool IsPropertySetSupported(this IKSPropertySet ps, Guid pset, int id)
        {
            try
            {
                uint support = 0;
                ps.QuerySupported(ref pset, id, out support);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
 
        /// <summary>
        /// Boxes the struct so the call can fill it, unboxes the result back into buffer, and
        /// returns the byte count the driver reported.
        /// </summary>
        public static int Get<TStruct>(this IKSPropertySet ps, Guid guid, int id, ref TStruct buffer)
        {
            var bufferSize = Marshal.SizeOf(buffer);
            object tempBuffer = buffer;
            int returnedBytes;
            ps.Get(ref guid, id, tempBuffer, bufferSize, tempBuffer, bufferSize, out returnedBytes);
            buffer = (TStruct)tempBuffer;
            return returnedBytes;
        }
 
        /// <summary>
        /// Reads into a boxed default TStruct and returns that boxed value; returnedBytes is not
        /// checked.
        /// </summary>
        public static TStruct Get<TStruct>(this IKSPropertySet ps, Guid guid, int id)
        {
            var s = default(TStruct);
            var bufferSize = Marshal.SizeOf(s);
            object tempBuffer = s;
            int returnedBytes;
            ps.Get(ref guid, id, tempBuffer, bufferSize, tempBuffer, bufferSize, out returnedBytes);
 
            var chars = new char[bufferSize / 2]; // Pin buffer
            ps.Get(ref guid, id, chars, bufferSize, chars, bufferSize, out returnedBytes);
            return (TStruct)tempBuffer;
        }
 
        /// <summary>
        /// For an int such as 0, Marshal.SizeOf gives 4, so four bytes are sent as both instance
        /// and property data.
        /// </summary>
        public static void Set<TStruct>(this IKSPropertySet ps, Guid guid, int id, TStruct buffer)
        {
            var bufferSize = Marshal.SizeOf(buffer);
            object tempBuffer = buffer;
            ps.Set(ref guid, id, tempBuffer, bufferSize, tempBuffer, bufferSize);
        }
    }
}
