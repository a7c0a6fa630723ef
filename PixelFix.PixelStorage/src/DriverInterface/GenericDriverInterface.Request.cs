using System;
using System.Text;

namespace PixelFix.PixelStorage.DriverInterface
{
	internal partial class GenericDriverInterface
	{
		/// <summary>
		/// Puts the query into the request as ASCII, zero-terminated; a longer query is cut to fit.
		/// </summary>
		private unsafe GenICamNamedPropRequest BuildGenICamNamedPropRequest(string query)
		{
			var request = new GenICamNamedPropRequest();
			byte[] ascii = Encoding.ASCII.GetBytes(query);
			int length = Math.Min(ascii.Length, 63);

			for (int i = 0; i < length; ++i)
			{
				request.RequestString[i] = ascii[i];
			}
			request.RequestString[length] = 0;

			return request;
		}
	}
}
