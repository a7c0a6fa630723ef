using System;
using System.Runtime.InteropServices;

namespace PixelFix.PixelStorage.DriverInterface
{
	internal static class KsPropertySet
	{
		/// <summary>
		/// Any exception from QuerySupported is taken to mean the property is unsupported. The
		/// support flags themselves are ignored.
		/// </summary>
		public static bool IsPropertySetSupported(this IKSPropertySet ps, Guid pset, int id)
		{
			try
			{
				UInt32 supported;
				ps.QuerySupported(ref pset, id, out supported);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}


		/// <summary>
		/// The struct is boxed so the driver can fill it. The filled box is then unboxed back into
		/// the caller's variable, also when the driver fills it and fails (ERROR_MORE_DATA).
		/// </summary>
		public static int Get<TStruct>(this IKSPropertySet ps, Guid guid, int id, ref TStruct buffer)
		{
			var size = Marshal.SizeOf(buffer);
			var buf = (object)buffer;
			int returnedBytes;
			try
			{
				ps.Get(ref guid, id, buf, size, buf, size, out returnedBytes);
			}
			finally
			{
				buffer = (TStruct)buf;
			}
			return returnedBytes;
		}

		public static TStruct Get<TStruct>(this IKSPropertySet ps, Guid guid, int id)
		{
			TStruct buffer = default(TStruct);
			int size = Marshal.SizeOf(buffer);
			object buf = buffer;
			int returnedBytes;
			ps.Get(ref guid, id, buf, size, buf, size, out returnedBytes);

			// This second Get reads the same property into a char array that is never used. Only
			// the first call's result is returned.
			var chars = new char[size / sizeof(char)];

			ps.Get(ref guid, id, chars, size, chars, size, out returnedBytes);
			return (TStruct)buf;
		}

		public static void Set<TStruct>(this IKSPropertySet ps, Guid guid, int id, TStruct buffer)
		{
			var size = Marshal.SizeOf(buffer);
			var buf = (object)buffer;
			ps.Set(ref guid, id, buf, size, buf, size);
		}
	}
}
