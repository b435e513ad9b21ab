namespace ObsaRia
{
    /// <summary>
    /// Argument class repreents the arguments for messages that cannot be
    /// handled on the node layer
    /// </summary>
    class Argument
    {
        public Argument()
        {
            // Default the width of data to TwoBytes for all message objects
            boolFourBytesWidth = false;
        }

        public ushort cDataType;
        public object Data;
        /// <summary>
        /// False means a two-byte data width; every new Argument starts with false.
        /// </summary>
        public bool boolFourBytesWidth;
    }
}
