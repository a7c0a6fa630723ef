namespace Lib33U.DeviceInterface
{
    public class SerialBus
    {
        #region method types
        internal delegate void WriteAction(byte dev, byte[] data, bool combineWithRead);
        /// <summary>
        /// Read and Write forward straight to these delegates, so both must be assigned before use;
        /// an unset one throws NullReferenceException.
        /// </summary>
        internal WriteAction WriteImpl { get; set; }
        internal delegate byte[] ReadAction(byte dev, ushort requestLength, bool combineWithRead);
        internal ReadAction ReadImpl { get; set; }
        #endregion method types

        #region public methods
        public byte[] Read(byte dev, ushort requestLength, bool combineWithWrite)
        {
            return ReadImpl(dev, requestLength, combineWithWrite);
        }
        public void Write(byte dev, byte[] data, bool combineWithRead)
        {
            WriteImpl(dev, data, combineWithRead);
        }

        public byte[] Transaction(byte dev, ushort readLength, params byte[] write)
        {
            // A zero readLength means write-only: the write is sent uncombined and null is
            // returned instead of an empty array.
            if (readLength == 0)
            {
                Write(dev, write, false);
                return null;
            }
            // Otherwise the write and the following read both pass true, marking them as one
            // combined exchange.
            Write(dev, write, true);
            return Read(dev, readLength, true);
        }

        #endregion public methods
    }
}
