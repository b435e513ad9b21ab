/*
 * Turns received bytes into typed messages and builds outgoing request buffers. GetMessage(packet)
 * first parses the header with a plain Message to learn the ID. It then passes the same bytes to
 * the matching subclass, whose constructor parses the header again and reads its own fields.
 */
using System;
using log4net;

namespace DRAVEVIO.NordeNo.ProgLib.PCCom
{
    public class Factory
    {
        /// <summary>
        /// Each listed MessageTypes value maps to one class, and any other value throws
        /// ArgumentException. An unknown ID still comes back as an InvalidMessage object rather
        /// than an exception.
        /// </summary>
        public static Message GetMessage(Message.MessageTypes message_type, byte[] packet)
        {
            switch (message_type)
            {
                case Message.MessageTypes.ConsoleResponse:
                    return new ConsoleResponse(packet);
                case Message.MessageTypes.SetParameterResponse:
                    return new SetParameterResponse(packet);
                case Message.MessageTypes.ExtendedParameterListResponse:
                    return new ExtendedParameterListResponse(packet);
                case Message.MessageTypes.ExtendedSymbolListResponse:
                    return new ExtendedSymbolListResponse(packet);
                case Message.MessageTypes.GetSymbolResponse:
                    return new GetSymbolResponse(packet);
                case Message.MessageTypes.InvalidMessage:
                    return new InvalidMessage(packet);
                default:
                    throw new ArgumentException("Unrecognized message types: " + message_type.ToString());
            }
        }

        //this function determines message type based on the packet
        public static Message GetMessage(byte[] packet)
        {
            // Throws here, before any subclass is built, if the header is malformed or the packet
            // is shorter than its stated length.
            Message m = new Message(packet);
            return GetMessage(m.GetMessageType(), packet);
        }

        /// <summary>
        /// The three header bytes are stored as given and are not checked against the payload. For
        /// Message to read the result as standard, message_length should equal payload_length + 3.
        /// </summary>
        public static byte[] CreateRequestMessage(byte message_length, byte msg_id, byte payload_length, byte[] payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException("msg_data");
            }
            if (payload.Length > Constants.MAX_REQ_DATA_SIZE)
            {
                throw new ArgumentException("Data is too large to fit in PCCOM packet.");
            }

            // The buffer is always 64 bytes whatever the payload, and unused tail bytes stay zero;
            // a 61-byte payload fills it exactly.
            byte[] message_data = new byte[Constants.PACKET_SIZE];

            message_data[Constants.PACKET_LENGTH_INDEX] = message_length;
            message_data[Constants.MSG_ID_INDEX] = msg_id;
            message_data[Constants.MSG_LENGTH_INDEX] = payload_length;
            Array.Copy(payload, 0, message_data, 3, payload.Length);
            return message_data;
        }

    }
}
