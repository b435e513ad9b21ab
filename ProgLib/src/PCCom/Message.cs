/*
 * Parses and checks the header of a received PCCOM packet, which comes either in a standard
 * three-byte form or an extended five-byte form with 16-bit lengths. The constructor picks the
 * form from the packet size and from which header's length field agrees with its payload field. It
 * stores the length, ID and payload length for subclasses and rejects packets shorter than their
 * stated length. GetMessageType then maps the ID to a MessageTypes value for Factory.
 */
using System;
using System.Reflection;
using log4net;

namespace DRAVEVIO.NordeNo.ProgLib.PCCom
{
    public class Message
    {
        /// <summary>
        /// Three-way result of format detection; UNKNOWN keeps the standard reading and logs a
        /// warning.
        /// </summary>
        private enum Maybe
        {
            YES = 0,
            NO,
            UNKNOWN
        };

        public enum MessageTypes
        {
            SetParameterResponse = 0,
            ConsoleResponse,
            ExtendedParameterListResponse,
            ExtendedSymbolListResponse,
            GetSymbolResponse,
            InvalidMessage
        };

        protected int message_length
        {
            get;
            set;
        }
        protected int message_id
        {
            get;
            set;
        }

        protected int payload_length { get; set; }

        private static ILog _logger;
        /// <summary>
        /// The logger is created on first use, named after Message as the declaring type, and
        /// shared by all instances.
        /// </summary>
        private static ILog Log
        {
            get
            {
                if (_logger == null)
                {
                    _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                }

                return _logger;
            }
        }

        protected const int DATA_INDEX = 3;
        protected const int LIST_DATA_INDEX = 5;

        protected const int HEADER_SIZE = 3;
        protected const int EXTENDED_HEADER_SIZE = 5;
        protected const int ID_STRING_MAX_LENGTH = 50;

        public Message(byte[] packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Length < HEADER_SIZE)
            {
                throw new ArgumentException("packet does not contain full header");
            }

            Maybe extended = Maybe.UNKNOWN;
            // Below five bytes an extended header cannot fit, and above 64 bytes the packet cannot
            // be standard, so only sizes 5–64 need the field test.
            if (packet.Length < EXTENDED_HEADER_SIZE)
            {
                extended = Maybe.NO;
            }
            else if (packet.Length > Constants.PACKET_SIZE)
            {
                extended = Maybe.YES;
            }
            else
            {
                int standard_length = packet[Constants.PACKET_LENGTH_INDEX];
                int standard_id = packet[Constants.MSG_ID_INDEX];
                int standard_datalen = packet[Constants.MSG_LENGTH_INDEX];

                // The same bytes are read both ways. BitConverter uses host byte order, so on a
                // little-endian host byte 0 is the low byte of the extended length.
                int extended_length = BitConverter.ToUInt16(packet, Constants.PACKET_LENGTH_INDEX);
                int extended_id = packet[Constants.LIST_MSG_ID_INDEX];
                int extended_datalen = BitConverter.ToUInt16(packet, Constants.LIST_MSG_LENGTH_INDEX);

                // Extended is tried first. On a little-endian host, a standard packet starting 8,
                // 63, 5 gives an extended length of 8 + 63·256 = 16136, which fails unless bytes
                // 3–4 happen to encode 16131, while 8 = 5 + 3 passes the standard test. If neither
                // test matches, the result stays UNKNOWN.
                if (extended_length == (extended_datalen + EXTENDED_HEADER_SIZE))
                {
                    extended = Maybe.YES;
                }
                else if (standard_length == (standard_datalen + HEADER_SIZE))
                {
                    extended = Maybe.NO;
                }
            }

            // The standard values are stored first so that NO and UNKNOWN both end with the
            // one-byte reading; only YES overwrites them below.
            message_length = packet[Constants.PACKET_LENGTH_INDEX];
            message_id = packet[Constants.MSG_ID_INDEX];
            payload_length = packet[Constants.MSG_LENGTH_INDEX];
            if (extended == Maybe.UNKNOWN)
            {
                Log.WarnFormat("Not sure if packet is standard or extended format");
            }

            if (Maybe.YES == extended)
            {
                if (packet.Length < EXTENDED_HEADER_SIZE)
                {
                    throw new ArgumentException("extended packet does not contain full header");
                }
                message_length = BitConverter.ToUInt16(packet, Constants.PACKET_LENGTH_INDEX);
                message_id = packet[Constants.LIST_MSG_ID_INDEX];
                payload_length = BitConverter.ToUInt16(packet, Constants.LIST_MSG_LENGTH_INDEX);

                // Packets over 64 bytes skip the field test and meet this check directly, so their
                // header must still satisfy length = payload + 5.
                if (message_length != (payload_length + EXTENDED_HEADER_SIZE))
                {
                    throw new ArgumentException("extended packet has invalid header");
                }
            }

            //length of packet must be at least as long as expected length of message
            if (packet.Length < message_length)
            {
                Log.WarnFormat("packet length {0} does not match message length {1}.", packet.Length, message_length);
                throw new ArgumentException(string.Format("Packet length {0} is less than message length {1}",
                    packet.Length, message_length));
            }
        }

        /// <summary>
        /// Only five IDs map to classes, and any other ID, including every request ID, returns
        /// InvalidMessage after a warning. The two list types are matched on PSTX reply IDs, while
        /// set-parameter, console and get-symbol are matched on plain IDs.
        /// </summary>
        public MessageTypes GetMessageType()
        {
            Log.DebugFormat("Parsing message id {0}.", message_id);
            if (Constants.MessageIDs.ID_SET_PARAM_RES == message_id)
            {
                return MessageTypes.SetParameterResponse;
            }
            else if (Constants.MessageIDs.ID_CONSOLE_RES == message_id)
            {
                return MessageTypes.ConsoleResponse;
            }
            else if (Constants.MessageIDs.ID_PSTX_PARAM_LIST_RES == message_id)
            {
                return MessageTypes.ExtendedParameterListResponse;
            }
            else if (Constants.MessageIDs.ID_PSTX_SYMBOL_LIST_RES == message_id)
            {
                return MessageTypes.ExtendedSymbolListResponse;
            }
            else if (Constants.MessageIDs.ID_GET_SYMBOL_RES == message_id)
            {
                return MessageTypes.GetSymbolResponse;
            }
            
            Log.WarnFormat("Unknown message id {0}.", message_id);
            return MessageTypes.InvalidMessage;
        }
    }
}
