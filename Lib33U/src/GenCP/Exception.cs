using System;

namespace Lib33U.GenCP
{
    /// <summary>
    /// A GenCP command that the device answered with an error status.
    /// </summary>
    public class Exception : System.Exception
    {
        public UInt16 Status { get; private set; }

        public Exception(string message, UInt16 status)
            : base(string.Format("{0} (status 0x{1:X4})", message, status))
        {
            Status = status;
        }
    }
}
