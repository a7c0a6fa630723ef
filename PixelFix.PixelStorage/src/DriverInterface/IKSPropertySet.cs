using System;
using System.Runtime.InteropServices;

namespace PixelFix
{
	/// <summary>
	/// DirectShow property-set interface of a camera driver. Instance and property data are passed
	/// as buffers of the given sizes, which the driver reads from or fills in place.
	/// </summary>
	[
		ComImport,
		Guid("31EFAC30-515C-11d0-A9AA-00AA0061BE93"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
	]
	public interface IKSPropertySet
	{
		void Set(
			ref Guid guidPropSet,
			int dwPropID,
			[MarshalAs(UnmanagedType.AsAny), In] object pInstanceData,
			int cbInstanceData,
			[MarshalAs(UnmanagedType.AsAny), In] object pPropData,
			int cbPropData
			);

		void Get(
			ref Guid guidPropSet,
			int dwPropID,
			[MarshalAs(UnmanagedType.AsAny), In] object pInstanceData,
			int cbInstanceData,
			[MarshalAs(UnmanagedType.AsAny), In, Out] object pPropData,
			int cbPropData,
			out int pcbReturned
			);

		void QuerySupported(
			ref Guid guidPropSet,
			int dwPropID,
			out uint pTypeSupport
			);
	}
}
