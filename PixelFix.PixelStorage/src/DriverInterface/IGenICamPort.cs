/*
 * Declares a COM interface, identified by its IID, to fetch the GenICam XML and to read or write
 * raw values at device addresses.
 */
using System;
using System.Runtime.InteropServices;

namespace PixelFix.PixelStorage.DriverInterface
{
	[
		Guid("A6418218-51C9-4958-A3C9-ED9EC13ECD23"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
	]
	public interface IGenICamPort
	{
		void getGenICamXml(
			ref object data,
			ref int length
			);

		void readValue(
			uint address, 
			[MarshalAs(UnmanagedType.AsAny), Out] object data,
			UInt32 len
			);

		void writeValue(
			uint address,
			[MarshalAs(UnmanagedType.AsAny), In] object data,
			UInt32 len
			);
	}
}
