namespace ObsaRia
{
    /// <summary>
    /// Packet - Low end packet holding bytes to be sent to NodeHandler for sending 
    /// them to host platform
    /// Packet consists of packet length filed - 1 byte (if message length is less than
    /// the required packet length, othewise 2 bytes),
    /// 1 byte of message ID and remaining bytes to form 64 bytes fixed packet
    /// </summary>
    class Packet
    {
        /// <summary>
        /// The setter accepts an array of any length, so PACKET_SIZE holds only for buffers made by
        /// the constructor.
        /// </summary>
        public byte[] PacketBuffer
        {
            set { arrBuffer = value; }
            get { return arrBuffer; }
        }
        /// <summary>
        /// Constructor for packet - initializes the class variables
        /// </summary>
        public Packet()
        {
            arrBuffer = new byte[PACKET_SIZE];
            arrBuffer.Initialize();
        }
 
        #region PrivateMembers
        private byte[] arrBuffer;
        private const ushort MESSAGE_ID_LENGTH = 1;
        private const ushort MESSAGE_LENGTH_LENGTH = 1;
        internal const ushort PACKET_SIZE = 64;
        internal const ushort PACKET_LENGTH_POSITION = 0;
        internal const ushort MESSAGE_ID_POSITION = 1;
        internal const ushort MESSAGE_LENGTH_POSITION = 2;
        /// <summary>
        /// The header is bytes 0 to 2: packet length, message ID and message length, which leaves
        /// 64 - 3 = 61 data bytes per packet.
        /// </summary>
        internal const ushort PACKET_HEADER_LENGTH = 3;
        /// <summary>
        /// Message ID plus the message length byte.
        /// </summary>
        internal const ushort MESSAGE_HEADER_LENGTH = 2;
        internal const ushort DATALOG_MSG_TIMESTAMP_LENGTH = 8;
        #endregion
    }// End of Packet class
}
