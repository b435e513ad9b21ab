/*
 * Turns raw byte frames received from the Player into updates on a shared SSCommunicationProtocol
 * instance, and turns argument lists into outgoing packets. InterpretPacket walks each frame,
 * whose first byte holds the frame's used length, and passes every message to ProcessMessage. A
 * message is an ID byte, a payload-length byte, then the payload. ProcessMessage switches on the
 * ID to one Handle method, which decodes fields through GetDataAtByteArrayIndexAndType, writes
 * results into the protocol instance's collections or calls its next request method, and moves the
 * shared index and byte budget past the message. The reverse path, CreatePacket with
 * CreateByteArray and GetSize, lays arguments out behind a three-byte header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;


namespace ObsaRia
{
    //Handles the data in from the Player, depacketizing them and returning the data.
    //It also creates a packet from the list of arguments and returns it as an array of bytes
    internal class PacketDataProcessor
    {
        //protocol instance
        private SSCommunicationProtocol objProtocolInstance;
        /// <summary>
        /// Taken only by HandleDatalogMessagePacket, around the refill of the single DataLogSample
        /// held by the protocol instance, so two threads interpreting packets through this
        /// processor cannot clear and fill that sample's value list at the same time.
        /// </summary>
        private object dataLock = new object();
        /// <summary>
        /// Taken only by HandleEventLogResponseMessage, so reading and updating the static
        /// EventCollection.EventLogFlag and the event lists happens for one event-log message at a
        /// time.
        /// </summary>
        private object eventLock = new object();

        //constructor
        public PacketDataProcessor(SSCommunicationProtocol protocolInstance)
        {
            // Every handler reads and writes through this instance; ProcessMessage returns without
            // decoding anything when it is null, and InterpretPacket then skips each message by
            // its length byte.
            objProtocolInstance = protocolInstance;
        }

        /// <summary>
        /// Adds group 0 named "All" to the shared group list. While it is the only entry,
        /// ReadParameterData and ReadSymbolData put every parameter and symbol into group 0
        /// whatever their own GroupIndex; once description responses add more groups, items go to
        /// the group at their own index.
        /// </summary>
        internal void CreateDefaultParameterSymbolGroup()
        {
            ParameterSymbolGroup defaultGroup = new ParameterSymbolGroup(0, "All");
            objProtocolInstance.ParameterSignalGroupsList.Add(defaultGroup);
        }

        //reads the byteArray and returns the corresponding value based on the cDataType.
        internal object GetDataAtByteArrayIndexAndType(byte[] srcByteArray, ushort cDataType, int index, int length)
        {
            // Decodes one field at index by data-type code and returns it boxed as the exact CLR
            // type callers unbox it to (short for SHORT_T, ushort for USHORT_T and so on), so a
            // caller's cast must match that type. Fixed-size types ignore length and read with
            // BitConverter in the machine's byte order; string types take length as a byte count.
            // An index too close to the array end makes BitConverter or the decoder throw.
            object returnValue;
            switch (cDataType)
            {
                case StanderdPSEProtocol.SPSE_DATA_TYPE_UCHAR_T:
                    // UCHAR_T is reinterpreted as signed, so byte 0xF0 comes back as sbyte -16;
                    // UINT8_T and BOOL_T below keep the raw byte.
                    returnValue = (sbyte)srcByteArray[index];
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_UINT8_T:
                case StanderdPSEProtocol.SPSE_DATA_TYPE_BOOL_T:
                    returnValue = srcByteArray[index];
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T:
                    returnValue = BitConverter.ToInt16(srcByteArray, index);
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_USHORT_T:
                    returnValue = BitConverter.ToUInt16(srcByteArray, index);
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_INT_T:
                // The listed CDataType enum codes all travel as four-byte signed integers, the
                // same width GetSize reports and CreateByteArray writes for them.
                case (ushort)CDataType.ENABLE_ENUM:
                case (ushort)CDataType.EOL_ENUM:
                case (ushort)CDataType.OP_ENUM:
                case (ushort)CDataType.FB_DP_ENUM:
                case (ushort)CDataType.FB_FLT_ENUM:
                case (ushort)CDataType.FB_IF_ENUM:
                case (ushort)CDataType.MB_BR_ENUM:
                case (ushort)CDataType.MB_FMT_ENUM:
                    returnValue = BitConverter.ToInt32(srcByteArray, index);
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_UINT_T:
                    returnValue = BitConverter.ToUInt32(srcByteArray, index);
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_FLOAT_T:
                    returnValue = BitConverter.ToSingle(srcByteArray, index);
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_UINT64_T:
                    // The first four bytes are scaled by 1000000 and the next four added, so msb 3
                    // and lsb 250 give 3000250, returned boxed as long. Computing in ulong keeps
                    // the product from overflowing 32 bits, and any uint times 1000000 still fits
                    // in a long.
                    ulong msbVal = BitConverter.ToUInt32(srcByteArray, index) * 1000000UL;
                    uint lsbVal = BitConverter.ToUInt32(srcByteArray, index + 4);
                    returnValue = (long)msbVal + lsbVal;
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR:
                    // A negative length, such as a handler's length byte minus its header when the
                    // byte is smaller than the header, is logged and yields null instead of
                    // reaching the array allocation below.
                    if (length < 0)
                    {
                        Logger.WriteMessage("GetDataAtByteArrayIndexAndType:CHAR_PTR:string length negative");
                        return null;
                    }
                    Decoder decoder = Encoding.ASCII.GetDecoder();
                    // ASCII gives one char per byte, so the buffer holds exactly length chars;
                    // bytes above 0x7F decode to '?'.
                    char[] charArray = new char[length];
                    decoder.GetChars(srcByteArray, index, length, charArray, 0);
                    StringBuilder builder = new StringBuilder();
                    builder.Append(charArray);
                    // Trailing NUL terminators are trimmed, so a 10-byte field holding "run" plus
                    // seven zeros returns "run"; NULs in the middle survive, which
                    // HandleVersionRequestResponse relies on to split several strings.
                    returnValue = builder.ToString().TrimEnd('\0');
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR_UNICODE:
                    if (length < 0)
                    {
                        Logger.WriteMessage("GetDataAtByteArrayIndexAndType:CHAR_PTR_UNICODE:string length negative");
                        return null;
                    }
                    Decoder unicodeDecoder = Encoding.Unicode.GetDecoder();
                    // Encoding.Unicode is UTF-16 little-endian, two bytes per char, so length 8
                    // yields four chars; a trailing odd byte produces no char here. Trailing NULs
                    // are trimmed as in the ASCII case.
                    char[] charUnicodeArray = new char[length / 2];
                    unicodeDecoder.GetChars(srcByteArray, index, length, charUnicodeArray, 0);
                    StringBuilder unicodeBuilder = new StringBuilder();
                    unicodeBuilder.Append(charUnicodeArray);
                    returnValue = unicodeBuilder.ToString().TrimEnd('\0');
                    break;
                default:
                    // Unrecognised codes give null; HandleGetParameterResponse logs that case,
                    // while callers that unbox the result straight to a value type would throw.
                    returnValue = null;
                    break;
            }
            return returnValue;
        }

        //create a byte array based on the cDataType of the source object
        internal void CreateByteArray(ref byte[] destByteArray, ushort cDataType, object source, int destIndex)
        {
            // Writes source into destByteArray at destIndex by type code; the array is passed by
            // ref but never reassigned, so the caller must size it beforehand. Numeric cases
            // convert through source.ToString() and Parse, so any boxed value whose text fits the
            // target type works (an int 5 for SHORT_T), while text out of range throws
            // OverflowException. The initial 64-byte srcArray is replaced in every numeric branch.
            byte[] srcArray = new byte[64];
            switch (cDataType)
            {
                case StanderdPSEProtocol.SPSE_DATA_TYPE_UCHAR_T:
                    // UCHAR_T needs a boxed sbyte and UINT8_T/BOOL_T a boxed byte: these are
                    // direct unboxing casts, so a boxed int here throws InvalidCastException
                    // rather than converting.
                    destByteArray[destIndex] = (byte)(sbyte)source;
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_UINT8_T:
                    destByteArray[destIndex] = (byte)source;
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_BOOL_T:
                    destByteArray[destIndex] = (byte)source;
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T:
                    // Each numeric branch copies the whole GetBytes result, so it writes exactly
                    // GetSize(cDataType) bytes starting at destIndex.
                    srcArray = BitConverter.GetBytes(Int16.Parse(source.ToString()));
                    Array.Copy(srcArray, 0, destByteArray, destIndex, srcArray.Length);
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_USHORT_T:
                    srcArray = BitConverter.GetBytes(UInt16.Parse(source.ToString()));
                    Array.Copy(srcArray, 0, destByteArray, destIndex, srcArray.Length);
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_INT_T:
                case (ushort)CDataType.ENABLE_ENUM:
                case (ushort)CDataType.EOL_ENUM:
                case (ushort)CDataType.OP_ENUM:
                case (ushort)CDataType.FB_DP_ENUM:
                case (ushort)CDataType.FB_FLT_ENUM:
                case (ushort)CDataType.FB_IF_ENUM:
                case (ushort)CDataType.MB_BR_ENUM:
                case (ushort)CDataType.MB_FMT_ENUM:
                    srcArray = BitConverter.GetBytes(Int32.Parse(source.ToString()));
                    Array.Copy(srcArray, 0, destByteArray, destIndex, srcArray.Length);
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_UINT_T:
                    srcArray = BitConverter.GetBytes(UInt32.Parse(source.ToString()));
                    Array.Copy(srcArray, 0, destByteArray, destIndex, srcArray.Length);
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_FLOAT_T:
                    srcArray = BitConverter.GetBytes(float.Parse(source.ToString()));
                    Array.Copy(srcArray, 0, destByteArray, destIndex, srcArray.Length);
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_UINT64_T:
                    // UINT64_T is written as the eight bytes of one Int64 value.
                    srcArray = BitConverter.GetBytes(Int64.Parse(source.ToString()));
                    Array.Copy(srcArray, 0, destByteArray, destIndex, srcArray.Length);
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR:
                    // Strings are written as their ASCII bytes with no terminator or length
                    // prefix; CreatePacket advances by str.Length, which matches because ASCII
                    // encodes one byte per char.
                    Encoding encoder = Encoding.ASCII;
                    string str = source.ToString();
                    byte[] srcByteArray = encoder.GetBytes(str);
                    Array.Copy(srcByteArray, 0, destByteArray, destIndex, srcByteArray.Length);
                    break;
                // Other codes, CHAR_PTR_UNICODE among them, write nothing and leave those bytes of
                // the buffer as they were.
                default:
                    break;
            }
        }

        //get the size of the argument in bytes
        internal int GetSize(ushort cDataType)
        {
            // Returns the wire width in bytes of a fixed-size type code; strings and unknown codes
            // give 0, so CreatePacket sizes CHAR_PTR by string length and
            // HandleDatalogMessagePacket floors the width at 4 with Math.Max.
            int returnValue;
            switch (cDataType)
            {
                case StanderdPSEProtocol.SPSE_DATA_TYPE_UCHAR_T:
                case StanderdPSEProtocol.SPSE_DATA_TYPE_UINT8_T:
                case StanderdPSEProtocol.SPSE_DATA_TYPE_BOOL_T:
                    returnValue = 1;
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T:
                    returnValue = 2;
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_USHORT_T:
                    returnValue = 2;
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_INT_T:
                case (ushort)CDataType.ENABLE_ENUM:
                case (ushort)CDataType.EOL_ENUM:
                case (ushort)CDataType.OP_ENUM:
                case (ushort)CDataType.FB_DP_ENUM:
                case (ushort)CDataType.FB_FLT_ENUM:
                case (ushort)CDataType.FB_IF_ENUM:
                case (ushort)CDataType.MB_BR_ENUM:
                case (ushort)CDataType.MB_FMT_ENUM:
                    returnValue = 4;
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_UINT_T:
                    returnValue = 4;
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_FLOAT_T:
                    returnValue = 4;
                    break;
                case StanderdPSEProtocol.SPSE_DATA_TYPE_UINT64_T:
                    returnValue = 8;
                    break;
                default:
                    returnValue = 0;
                    break;
            }
            return returnValue;
        }

        //create a packet that is ready to send for the argument list with packetID
        internal void CreatePacket(ref byte[] PacketBuffer, ushort messageID, List<Argument> lstArgs,
            out int intPacketIndex)
        {
            // Because intPacketIndex is set to 0 here, the header always takes the first-branch
            // layout: byte 0 the total length, byte 1 the message ID, byte 2 the payload length,
            // arguments from byte 3. Example: a SHORT_T then an INT_T argument land at bytes 3-4
            // and 5-8, the payload length is 6, byte 0 gains 9 and intPacketIndex comes back as 9,
            // the first free byte.
            intPacketIndex = 0;
            uint uintArgumentCount = 0;
            int i = 0;
            int intArgIndex = 0;
            int intPacketSize = 0;
            if (intPacketIndex == 0)
            {
                // Only the low byte of messageID is stored, so IDs above 255 are truncated.
                PacketBuffer[1 + intPacketIndex] = (byte)messageID;
            }
            else
            {
                PacketBuffer[intPacketIndex] = (byte)messageID;
            }

            // A null argument list counts as zero arguments.
            if (lstArgs != null)
            {
                uintArgumentCount = (uint)lstArgs.Count;
            }

            if (uintArgumentCount == 0)
            {
                if (intPacketIndex == 0)
                {
                    // With no arguments the packet is just the three header bytes: length 3, the
                    // ID and a zero payload length. Byte 0 is set outright here, whereas the
                    // argument path below adds to its existing value.
                    PacketBuffer[0] = 3;
                    PacketBuffer[2] = 0;
                }
                else
                {
                    PacketBuffer[0] += 3;
                    PacketBuffer[intPacketIndex + 1] = 0;
                }
                return;
            }
            // Arguments are written back to back in list order; intArgIndex is where the next one
            // goes and intPacketSize the running payload total, and both advance by the same
            // width.
            for (i = 0; i < uintArgumentCount; i++)
            {
                Argument argToBePicked = lstArgs[i];

                if (i == 0)
                {
                    if (intPacketIndex == 0)
                        intArgIndex = intPacketIndex + 3;
                    else
                        intArgIndex = intPacketIndex + 2;
                }

                // CreateByteArray writes at intArgIndex; the width added below must equal what it
                // wrote, or later arguments would overlap or leave gaps.
                CreateByteArray(ref PacketBuffer, argToBePicked.cDataType, argToBePicked.Data, intArgIndex);
                // String width is str.Length, matching the one-byte-per-char ASCII write; the cast
                // to string throws if Data is not a string.
                if (argToBePicked.cDataType == StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR)
                {
                    string str = (string)argToBePicked.Data;
                    intArgIndex += str.Length;
                    intPacketSize += str.Length;

                }
                else
                {
                    // boolFourBytesWidth reserves four bytes even for a one- or two-byte type;
                    // only GetSize bytes are written, so the rest keeps whatever the buffer held.
                    // Example: a UINT8_T with this flag takes bytes 3-6 and the next argument
                    // starts at 7.
                    if (argToBePicked.boolFourBytesWidth)
                    {
                        intArgIndex += 4;
                        intPacketSize += 4;
                    }
                    else
                    {
                        intArgIndex += GetSize(argToBePicked.cDataType);
                        intPacketSize += GetSize(argToBePicked.cDataType);
                    }

                }
            }
            if (intPacketIndex == 0)
            {
                // The payload length is stored as one byte, so payloads beyond 255 bytes wrap.
                PacketBuffer[2 + intPacketIndex] = (byte)intPacketSize;
            }
            else
            {
                PacketBuffer[intPacketIndex + 1] = (byte)intPacketSize;
            }
            // Adds the three header bytes plus the payload to byte 0, truncated to a byte.
            if (intPacketIndex == 0)
                PacketBuffer[0] += (byte)(3 + intPacketSize);
            else
                PacketBuffer[0] += (byte)(intPacketSize + 2);

            // Returns the index just past the last argument, which equals 3 + intPacketSize for
            // this layout.
            intPacketIndex = intArgIndex;
        }

        //reads the packet and returns the values; value will be non-null only 
        //for get calls. For other calls call back interface will be used
        //to notify the application. This uses the messageID in the packet to identify
        //the propper call. null is returned by default in this function.
        //total length tells that the number of bytes of data available in the packet
        internal MsgResponse InterpretPacket(byte[] packet,
            int BufferLength)
        {
            // Walks every message in a buffer of one or more frames. A frame's first byte holds
            // its used length L counting itself, then come messages, then padding up to
            // PACKET_SIZE when L is smaller. Returns the MsgResponse of the last message handled,
            // or null when that handler produced none, so responses from earlier messages in the
            // same buffer are overwritten. Exceptions are logged and rethrown.
            MsgResponse response = null;
            try
            {
                //get total length in the packet
                int totalBytesLeft = BufferLength;
                int currentIndex = 0;
                int intBytesForInterpretation;
                // A zero first length byte means nothing to parse, and null is returned before the
                // loop.
                int intResponseLength = packet[0];
                if (intResponseLength == 0)
                {
                    Logger.WriteMessage(LogType.Warning, "Packet Length is Zero");
                    return null;
                }

                // The length byte counts itself, so L-1 message bytes follow; currentIndex starts
                // just past it.
                intBytesForInterpretation = intResponseLength - 1;
                currentIndex = 1;

                while (totalBytesLeft > 0)
                {
                    //continue to interpret the packet
                    while (intBytesForInterpretation > 0)
                    {
                        int messageIndex = currentIndex;
                        // Each handler advances currentIndex and decrements the budget by the
                        // message's length byte plus 2 (the ID and length bytes). Example: a
                        // message at index 1 with length byte 6 moves currentIndex to 9 and takes
                        // 8 from the budget.
                        response = ProcessMessage(ref packet, ref currentIndex, ref intBytesForInterpretation);
                        // A message that its handler did not take (unknown id, early return) is
                        // skipped by its own length.
                        if (currentIndex == messageIndex)
                        {
                            // Early returns of this kind come from ProcessMessage with no protocol
                            // instance, HandleGetParameterResponse, HandleGetSymbolResponse or
                            // HandleEnumStringResponseMessage when a collection is null, and
                            // HandleDatalogMessagePacket when a symbol is not found; without this
                            // step the loop would reread the same message forever.
                            intBytesForInterpretation -= packet[messageIndex + 1] + 2;
                            currentIndex += packet[messageIndex + 1] + 2;
                        }
                    }

                    // A short frame is followed by padding: the index jumps to the next frame
                    // boundary and the whole PACKET_SIZE comes off the remaining total. Example:
                    // with L = 20 in the first frame, currentIndex reaches 20 after the messages
                    // and moves on by PACKET_SIZE-20 to the next frame's length byte.
                    if (intResponseLength < Packet.PACKET_SIZE)
                    {
                        int remaingBytesInPacket = Packet.PACKET_SIZE - intResponseLength;
                        currentIndex = currentIndex + remaingBytesInPacket;
                        totalBytesLeft = totalBytesLeft - intResponseLength;
                        totalBytesLeft = totalBytesLeft - remaingBytesInPacket;

                    }
                    else
                    {
                        // A frame that fills PACKET_SIZE or more has no padding, so only L bytes
                        // are removed and currentIndex already points at the next frame's length
                        // byte.
                        totalBytesLeft = totalBytesLeft - intResponseLength; //remove the interpreted packet from total length
                    }

                    // Reads the next frame's length byte and sets up the budget and index just
                    // past it, as for the first frame.
                    if (totalBytesLeft > 0)
                    {
                        intResponseLength = packet[currentIndex];
                        intBytesForInterpretation = packet[currentIndex] - 1;
                        currentIndex = currentIndex + 1;
                    }
                    // A zero length in a later frame is only logged: its budget becomes -1 so no
                    // message is read, and the frame is then dropped as padding on the next pass.
                    if (totalBytesLeft > 0 && intResponseLength == 0)
                    {
                        Logger.WriteMessage(LogType.Warning, "Packet Length is Zero");
                    }
                }
            }
            catch (Exception exception)
            {
                // Rethrows after logging, so the caller sees the failure;
                // HandleConsoleCommandResponse is the only Handle method that catches its own
                // exceptions instead.
                ErrorHandler.LogError(exception, false);
                throw exception;
            }

            return response; //value will be null only for request calls not get calls.
        }

        //handle the message in the packet starting from intCurrentMessageIndex
        //Reference: PCL:PacketDataProsssor
        private MsgResponse ProcessMessage(ref byte[] packet, ref int intCurrentMessageIndex,
            ref int intBytesForInterpretation)
        {
            MsgResponse response = null;
            try
            {
                // Returning here leaves intCurrentMessageIndex unchanged, which InterpretPacket
                // detects and skips by the length byte.
                if (objProtocolInstance == null)
                {
                    return response;
                }
                // The first byte of each message is its ID; the length byte follows at +1 and the
                // payload starts at +2, the offsets every handler below uses. IDs not listed fall
                // through the switch with response null and the index unmoved.
                int intMsgID = packet[intCurrentMessageIndex];
                switch (intMsgID)
                {
                    case StanderdPSEProtocol.SPSE_MSG_ID_DATALOGMESSAGE_RESPONSE:
                        HandleDatalogMessagePacket(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_SYMBOLLIST_RESPONSE:
                        HandleSymbolListResponse(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_GETSYMBOL_RESPONSE:
                        response = HandleGetSymbolResponse(packet, ref intCurrentMessageIndex,
                            ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_COMMANDLIST_RESPONSE:
                        HandleCommandListResponse(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_CONSOLECOMMAND_RESPONSE:
                        response = HandleConsoleCommandResponse(packet, ref intCurrentMessageIndex,
                            ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_DATALOGINFO_MESSAGE:
                        response = HandleDataLogInfoMsg(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_DATALOGTASKLIST_RESPONSE:
                        HandleDataLogTaskListResponse(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_PARAMETERLIST_RESPONSE:
                        HandleParameterListResponse(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_PARAMETERSUBELEMENTLIST_RESPONSE:
                        HandleParameterSubElementListResponse(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_GETPARAMETER_RESPONSE:
                        response = HandleGetParameterResponse(packet, ref intCurrentMessageIndex,
                            ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_SETPARAMETER_RESPONSE:
                        response = HandleSetParameterResponse(packet, ref intCurrentMessageIndex,
                            ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_UNITLIST_RESPONSE:
                        HandleUnitListResponse(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_LANGUAGESUPPORT_RESPONSE:
                        HandleLanguageSupportResponse(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_DETAILEDDESCRIPTIONLIST_RESPONSE:
                        HandleDescriptionListResponse(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_DETAILEDDESCRIPTIONSTRING_RESPONSE:
                        HandleDescriptionStringResponse(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_SYSTEMMESSAGE_RESPONSE:
                        response = HandleSystemMessageResponse(packet, ref intCurrentMessageIndex,
                            ref intBytesForInterpretation);
                        break;
                    // GETCRITICALINFO and VERSIONREQUEST responses share one handler and so one
                    // payload layout.
                    case StanderdPSEProtocol.SPSE_MSG_ID_GETCRITICALINFO_RESPONSE:
                        HandleVersionRequestResponse(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_VERSIONREQUEST_RESPONSE:
                        HandleVersionRequestResponse(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_PRINTOUT_MESSAGE:
                        response = HandlePrintoutMessage(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_GETEVENTLOG_RESPONSE:
                        response = HandleEventLogResponseMessage(packet, ref intCurrentMessageIndex,
                            ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_EVENTIDLIST_RESPONSE:
                        HandleEventIDResponseMessage(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_GETRTC_RESPONSE:
                        response = HandleGetRtcResponseMessage(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_SETRTC_RESPONSE:
                        response = HandleSetRtcResponseMessage(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_FIRMWAREUPDATE_RESPONSE:
                        response = HandleFirmwareUpdateResponseMessage(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                    case StanderdPSEProtocol.SPSE_MSG_ID_ENUMSTRING_RESPONSE:
                        response = HandleEnumStringResponseMessage(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                        break;
                }
            }
            catch (Exception exception)
            {
                // Logging here and again in InterpretPacket writes one failure to the error log
                // twice.
                ErrorHandler.LogError(exception, false);
                throw exception;
            }
            return response;
        }

        /// <summary>
        /// Payload: event index (short) at +0, result code at +2, event ID (ushort) at +4. On OKAY
        /// it appends an Event with that ID and index to EventIDList and calls GetEventIDList on
        /// the protocol instance after each entry; any other result code stores nothing and issues
        /// no call. The message is skipped by its length either way.
        /// </summary>
        private void HandleEventIDResponseMessage(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short eventIndex = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentMessageIndex + 2, 0);

            short resultCode = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentMessageIndex + 2 + 2, 0);

            ushort eventID = (ushort)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_USHORT_T,
                intCurrentMessageIndex + 2 + 4, 0);

            if (resultCode == StanderdPSEProtocol.SPSE_RESULT_CODE_OKAY)
            {
                // The Event's second argument is the OKAY result code itself, whereas the
                // event-log handler passes the event's flags in that position.
                Event eventItem = new Event(eventID, StanderdPSEProtocol.SPSE_RESULT_CODE_OKAY);
                eventItem.Index = eventIndex;
                objProtocolInstance.EventCollection.EventIDList.Add(eventItem);
                objProtocolInstance.GetEventIDList();
            }

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);

        }

        /// <summary>
        /// Handles one event-log entry under eventLock. Payload: index selector (short) at +0,
        /// result code at +2, then for OKAY or NACK_BUSY a timestamp (uint) at +4, event ID at +8
        /// and flags at +10. The selector decides what happens: ALLEVENTS and UNREADEVENTS entries
        /// are stored and GetUnreadEvent is called again, GETEVENTIDDESCR builds a CLEAR_EVENT_LOG
        /// response, and end or error codes reset the static EventCollection.EventLogFlag or report
        /// to the collection's ResponseHandler.
        /// </summary>
        private MsgResponse HandleEventLogResponseMessage(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            MsgResponse response = null;
            lock (eventLock)
            {
                byte packetLength = packet[intCurrentMessageIndex + 1];

                short eventIndex = (short)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                    intCurrentMessageIndex + 2, 0);

                short resultCode = (short)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                    intCurrentMessageIndex + 2 + 2, 0);

                ushort eventID = 0;
                short eventFlags = 0;
                UInt32 timeStamp = 0;

                // Fields after the result code are read for NACK_BUSY too, although only the OKAY
                // branch below uses them; other codes keep the zero defaults.
                if (resultCode == StanderdPSEProtocol.SPSE_RESULT_CODE_OKAY || resultCode == StanderdPSEProtocol.SPSE_RESULT_CODE_NACK_BUSY)
                {
                    timeStamp = (uint)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_UINT_T,
                    intCurrentMessageIndex + 2 + 4, 0);

                    eventID = (ushort)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_USHORT_T,
                    intCurrentMessageIndex + 2 + 8, 0);

                    eventFlags = (short)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                    intCurrentMessageIndex + 2 + 10, 0);
                }

                if (resultCode == StanderdPSEProtocol.SPSE_RESULT_CODE_OKAY)
                {
                    Event eventItem = new Event(eventID, eventFlags);
                    eventItem.TimeStamp = timeStamp;
                    eventItem.Description = objProtocolInstance.EventCollection.GetEventDescriptionFromID(eventID);

                    // Setting the static EventLogFlag here makes UNREADEVENTS entries that follow,
                    // while it stays set, go only to the log and not to the unread list.
                    if (eventIndex == StanderdPSEProtocol.SPSE_EVENT_FIELD_ALLEVENTS)
                    {
                        EventCollection.EventLogFlag = true;
                        objProtocolInstance.EventCollection.AddEventToLog(eventItem);
                        objProtocolInstance.GetUnreadEvent();
                    }
                    else
                    {
                        if (eventIndex == StanderdPSEProtocol.SPSE_EVENT_FIELD_UNREADEVENTS)
                        {
                            // With the flag clear, an unread entry is added both to the log and to
                            // the unread list; with it set, only to the log.
                            if (EventCollection.EventLogFlag)
                            {
                                objProtocolInstance.EventCollection.AddEventToLog(eventItem);
                            }
                            else
                            {
                                objProtocolInstance.EventCollection.AddEventToLog(eventItem);
                                objProtocolInstance.EventCollection.AddEventToUnreadEventsList(eventItem);
                            }
                            objProtocolInstance.GetUnreadEvent();
                        }
                        else if (eventIndex == StanderdPSEProtocol.SPSE_EVENT_FIELD_GETEVENTIDDESCR)
                        {
                            // The GETEVENTIDDESCR selector returns a response to the caller
                            // instead of storing the event; CLEAR_EVENT_LOG is its ReturnData on
                            // OKAY and in the fallback branch below.
                            response = new MsgResponse();
                            response.MsgID = MessageID.EVENT_LOG_RESPONSE;
                            response.ReturnData = EventFieldTypes.CLEAR_EVENT_LOG;
                            response.ResultCode = (ResultCodeType)resultCode;
                        }

                    }
                }
                else if (resultCode == StanderdPSEProtocol.SPSE_RESULT_CODE_EVENT_NOT_AVAILABLE)
                {
                    //no events/unread events
                    if (EventCollection.EventLogFlag)
                    {
                        // EVENT_NOT_AVAILABLE ends the list: if the flag was set it is cleared and
                        // nothing is reported; otherwise, when a ResponseHandler is registered, an
                        // UNREAD_EVENT response is both passed to it and returned.
                        EventCollection.EventLogFlag = false;
                    }
                    else
                    {
                        if (objProtocolInstance.EventCollection.ResponseHandler != null)
                        {
                            response = new MsgResponse();
                            response.MsgID = MessageID.EVENT_LOG_RESPONSE;
                            response.ReturnData = EventFieldTypes.UNREAD_EVENT;
                            objProtocolInstance.EventCollection.ResponseHandler.OnResponse(response);
                        }
                    }

                }
                else if (resultCode == StanderdPSEProtocol.SPSE_RESULT_CODE_NACK_BUSY_STREAMING)
                {
                    // NACK_BUSY_STREAMING clears the flag when it was set or the selector is
                    // ALLEVENTS; otherwise only an UNREADEVENTS selector reports UNREAD_EVENT
                    // through ResponseHandler, as above.
                    if (EventCollection.EventLogFlag == true || eventIndex == StanderdPSEProtocol.SPSE_EVENT_FIELD_ALLEVENTS)
                    {
                        EventCollection.EventLogFlag = false;
                    }
                    else
                    {
                        if (eventIndex == StanderdPSEProtocol.SPSE_EVENT_FIELD_UNREADEVENTS)
                        {
                            if (objProtocolInstance.EventCollection.ResponseHandler != null)
                            {
                                response = new MsgResponse();
                                response.MsgID = MessageID.EVENT_LOG_RESPONSE;
                                response.ReturnData = EventFieldTypes.UNREAD_EVENT;
                                objProtocolInstance.EventCollection.ResponseHandler.OnResponse(response);
                            }
                        }
                    }
                }
                else
                {
                    // Any other result code clears the flag on the same condition and then always
                    // creates a response; for selectors other than GETEVENTIDDESCR its ReturnData
                    // becomes the selector value only when a ResponseHandler exists, otherwise the
                    // response is returned with ReturnData unset.
                    if (EventCollection.EventLogFlag == true || eventIndex == StanderdPSEProtocol.SPSE_EVENT_FIELD_ALLEVENTS)
                    {
                        EventCollection.EventLogFlag = false;
                    }
                    response = new MsgResponse();
                    response.MsgID = MessageID.EVENT_LOG_RESPONSE;
                    if (eventIndex == StanderdPSEProtocol.SPSE_EVENT_FIELD_GETEVENTIDDESCR)
                    {
                        response.ReturnData = EventFieldTypes.CLEAR_EVENT_LOG;
                        response.ResultCode = (ResultCodeType)resultCode;
                    }
                    else
                    {
                        if (objProtocolInstance.EventCollection.ResponseHandler != null)
                        {
                            response.ReturnData = eventIndex;
                            objProtocolInstance.EventCollection.ResponseHandler.OnResponse(response);
                        }
                    }

                }

                // The skip runs inside the lock after every branch, so each event-log message
                // advances by its length byte plus 2.
                intBytesForInterpretation -= (packetLength + 2);
                intCurrentMessageIndex += (packetLength + 2);
                return response;
            }
        }



        /// <summary>
        /// Reassembles a printout text that spans several messages into
        /// EventCollection.PrintOutMessage. A first-packet message carries the total length (short)
        /// at +2, a scaled timestamp at +4 and text from +12; continuation messages carry text from
        /// +2. The text length passed is the remaining payload minus 1, dropping its last byte. The
        /// response is built once the collected string reaches PrintOutMessageLength - 1 chars:
        /// with a total of 41, a 25-char first part plus a 15-char second part completes it.
        /// </summary>
        private MsgResponse HandlePrintoutMessage(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            MsgResponse response = null;

            byte packetLength = packet[intCurrentMessageIndex + 1];

            short flag = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentMessageIndex + 2, 0);

            int charLength = 0;
            int strLength = 0;
            int charIndex = 0;

            if (flag == StanderdPSEProtocol.SPSE_PRINTOUT_FIRST_PACKET)
            {
                // charLength is stored only on a first packet; continuation packets compare
                // against the value saved by the last first packet.
                charLength = (short)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                    intCurrentMessageIndex + 2 + 2, 0);

                strLength = packetLength - 12;
                charIndex = intCurrentMessageIndex + 2 + 12;
            }
            else
            {
                strLength = packetLength - 2;
                charIndex = intCurrentMessageIndex + 2 + 2;
            }

            string str = (string)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR,
                    charIndex, strLength - 1);

            if (flag == StanderdPSEProtocol.SPSE_PRINTOUT_FIRST_PACKET)
            {
                objProtocolInstance.EventCollection.PrintOutMessageLength = charLength;
                objProtocolInstance.EventCollection.PrintOutMessage = new PrintOutMessage();
                objProtocolInstance.EventCollection.PrintOutMessage.PrintoutString = str;
                // The timestamp uses the UINT64 decoding, so its eight bytes arrive as the scaled
                // two-part value described in GetDataAtByteArrayIndexAndType.
                long timeStamp = (long)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_UINT64_T,
                    intCurrentMessageIndex + 2 + 4, 0);
                objProtocolInstance.EventCollection.PrintOutMessage.TimeStamp = timeStamp;
            }
            else
            {
                objProtocolInstance.EventCollection.PrintOutMessage.PrintoutString += str;
            }

            // The completion test is equality, so text collected past the expected length produces
            // no response until the next first packet resets the string.
            if (objProtocolInstance.EventCollection.PrintOutMessageLength - 1 == objProtocolInstance.EventCollection.PrintOutMessage.PrintoutString.Length)
            {
                response = new MsgResponse();
                response.MsgID = MessageID.PRINTOUT_MESSAGE;
                response.ReturnData = objProtocolInstance.EventCollection.PrintOutMessage;
            }

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);

            return response;
        }

        /// <summary>
        /// Payload: a uint interface version at +0, then NUL-separated ASCII strings filling the
        /// rest: serial number, board revision, boot firmware version and application firmware
        /// version, in that order. Fields absent from the payload are set to empty strings, so a
        /// payload holding only two strings leaves both firmware versions empty.
        /// </summary>
        private void HandleVersionRequestResponse(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            string buildText = "";
            int bufferLength = 0;

            // For ASCII the char count equals the byte count, so bufferLength is packetLength - 4,
            // the bytes after the version field.
            bufferLength = Encoding.ASCII.GetDecoder().GetCharCount(packet, 
                      intCurrentMessageIndex + 2 + 4,
                      packetLength - 4);

            buildText = (string)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR,
                intCurrentMessageIndex + 2 + 4,
                bufferLength);
            objProtocolInstance.VersionInformation.CommunicationInterfaceVersion = (uint)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_UINT_T, intCurrentMessageIndex + 2, 0);
            // Trailing NULs are removed first so padding does not yield extra empty entries; Split
            // on the remaining NULs then gives one entry per field, e.g. "A1\0B2" splits into A1
            // and B2.
            string[] strArray = buildText.TrimEnd('\0').Split('\0');
            if (strArray.Length > 0)
            {
                objProtocolInstance.VersionInformation.MainBoardSerialNumber = strArray[0];
            }
            else
            {
                objProtocolInstance.VersionInformation.MainBoardSerialNumber = "";
            }

            if (strArray.Length > 1)
            {
                objProtocolInstance.VersionInformation.MainBoardRevision = strArray[1];
            }
            else
            {
                objProtocolInstance.VersionInformation.MainBoardRevision = "";
            }
            if (strArray.Length > 2)
            {
                objProtocolInstance.VersionInformation.BootFirmwareVersion = strArray[2];
            }
            else
            {
                objProtocolInstance.VersionInformation.BootFirmwareVersion = "";
            }
            if (strArray.Length > 3)
            {
                objProtocolInstance.VersionInformation.ApplicationFirmwareVersion = strArray[3];
            }
            else
            {
                objProtocolInstance.VersionInformation.ApplicationFirmwareVersion = "";
            }

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);


        }

        /// <summary>
        /// Always returns a SYSTEM_MSG_RESPONSE. Starting from NONE, byte +2 equal to 1 sets
        /// PARAMETER_HAS_CHANGED and byte +3 equal to 1 ORs in IsSystemBusy, so both bytes at 1
        /// give the two flags together; any value other than 1 counts as not set.
        /// </summary>
        private MsgResponse HandleSystemMessageResponse(byte[] packet, ref int intCurrentMessageIndex,
          ref int intBytesForInterpretation)
        {
            MsgResponse response = null;

            byte packetLength = packet[intCurrentMessageIndex + 1];

            byte datasetupchanged = packet[intCurrentMessageIndex + 2];

            uint status = packet[intCurrentMessageIndex + 3];

            response = new MsgResponse();
            response.MsgID = MessageID.SYSTEM_MSG_RESPONSE;
            response.ReturnData = SystemMsgResponseFields.NONE;

            if (datasetupchanged == 0x01)
            {
                response.ReturnData = SystemMsgResponseFields.PARAMETER_HAS_CHANGED;
            }
            if (status == 0x01)
            {
                response.ReturnData = (SystemMsgResponseFields)response.ReturnData | SystemMsgResponseFields.IsSystemBusy;

            }

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);

            return response;

        }

        /// <summary>
        /// Receives one chunk of a UTF-16 description and appends it to a group name, parameter,
        /// unit or event selected by descrType, then asks for the next chunk or the next item via
        /// GetDescriptionString. Payload: chunk index at +0, status at +2, descrType at +4, item
        /// index at +6, total size at +10, text from +12. The chunk count is the size divided by 24
        /// rounded up, so size 50 gives 3 chunks, numbered 0 to 2.
        /// </summary>
        private void HandleDescriptionStringResponse(byte[] packet, ref int intCurrentMessageIndex, 
            ref int intBytesForInterpretation)
        {
            int intCurrentIndex = intCurrentMessageIndex + 2;
            int remainingSymbolsCount = 0;
            int intDescrStrLength = 0;
            int remaingBytesCount = 0;

            byte packetLength = packet[intCurrentMessageIndex + 1];

            short indexOfFirstEntry = (short)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                    intCurrentIndex, 0);

            remaingBytesCount = (short)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                    intCurrentIndex + 2, 0);

            short descrType = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentIndex + 2 + 2, 0);

            short groupIndex = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentIndex + 2 + 4, 0);

            // Math.Ceiling over a double keeps a partial last chunk: 48 gives 2, 49 gives 3.
            remainingSymbolsCount = (short)Math.Ceiling((double)((short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentIndex + 2 + 8, 0)) / 24.0f);

            // The last chunk drops two more bytes, one UTF-16 char, from its text; the other
            // chunks use the full payload after the 12-byte header.
            if (remainingSymbolsCount == (indexOfFirstEntry + 1))
            {
                intDescrStrLength = packetLength - 12 - 2;
            }
            else
            {
                intDescrStrLength = packetLength - 12;
            }

            // A status of -2 sets the chunk count to 0, so the continuation checks below never
            // request another chunk of the same item.
            if (remaingBytesCount == -2)
            {
                remainingSymbolsCount = 0;
            }
            else if (remaingBytesCount == StanderdPSEProtocol.SPSE_STATUS_ERROR)
            {
                // An error status skips the message before any text is decoded, so no further
                // GetDescriptionString call is made from this message.
                intBytesForInterpretation = intBytesForInterpretation - (packetLength + 2);
                intCurrentMessageIndex = intCurrentMessageIndex + (packetLength + 2);
                return;
            }

            string descrEntry = (string)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR_UNICODE,
                intCurrentIndex + 2 + 10,
                intDescrStrLength);

            // descrEntry is null only when the computed length is negative, that is a length byte
            // under 12 (or 14 on a last chunk); that case is logged by type name and the message
            // skipped.
            if (descrEntry == null)
            {
                Logger.WriteMessage(LogType.Error, "Error in retrieving the description string for type: " 
                    + Enum.GetName(typeof(LangDescriptionList), descrType));
                intBytesForInterpretation = intBytesForInterpretation - (packetLength + 2);
                intCurrentMessageIndex = intCurrentMessageIndex + (packetLength + 2);
                return;
            }


            switch (descrType)
            {
                // Group names arrive chunk by chunk; once a group is complete the next group index
                // is requested, and unlike the other types no count limits that request here.
                case StanderdPSEProtocol.SPSE_DESCR_SYMBOL_GROUP:
                    if (remaingBytesCount == StanderdPSEProtocol.SPSE_STATUS_OK)
                    {
                        // A group index at or beyond the list's count adds a new group at the end
                        // whatever its index value, so list position matches Index only when
                        // groups arrive in order.
                        if (objProtocolInstance.ParameterSignalGroupsList.Count > groupIndex)
                        {
                            ParameterSymbolGroup parameterSymbolGroup = objProtocolInstance.ParameterSignalGroupsList[groupIndex];
                            if (parameterSymbolGroup != null)
                            {
                                // The first chunk for an existing group, such as the default group
                                // 0 named All, is appended to its current name as well.
                                parameterSymbolGroup.Name = parameterSymbolGroup.Name + descrEntry; 
                            }
                        }
                        else
                        {
                            objProtocolInstance.ParameterSignalGroupsList.Add(new ParameterSymbolGroup(groupIndex, descrEntry));
                        }

                        if (remainingSymbolsCount > (indexOfFirstEntry + 1))
                        {
                            objProtocolInstance.GetDescriptionString(StanderdPSEProtocol.SPSE_DESCR_SYMBOL_GROUP,
                                groupIndex, (ushort)(indexOfFirstEntry + 1));
                        }
                        else
                        {
                            indexOfFirstEntry = 0;
                            objProtocolInstance.GetDescriptionString(StanderdPSEProtocol.SPSE_DESCR_SYMBOL_GROUP,
                                (ushort)(groupIndex + 1), (ushort)(indexOfFirstEntry));
                        }
                    }
                    else if (remaingBytesCount == StanderdPSEProtocol.SPSE_STATUS_ERROR)
                    {
                        break;
                    }
                    break;
                // For parameters the item index at +6 is the parameter index passed to
                // GetParameterObject; a null Description is replaced and any other appended, so
                // chunks concatenate in arrival order. Requests stop once the next index reaches
                // GetParametersCount().
                case StanderdPSEProtocol.SPSE_DESCR_PARAMETER:
                    if (remaingBytesCount == StanderdPSEProtocol.SPSE_STATUS_OK)
                    {
                        if (objProtocolInstance.ParameterCollection.GetParameterObject(groupIndex).Description == null)
                        {
                            objProtocolInstance.ParameterCollection.GetParameterObject(groupIndex).Description 
                                = descrEntry;
                        }
                        else
                        {
                            objProtocolInstance.ParameterCollection.GetParameterObject(groupIndex).Description
                                += descrEntry;
                        }
                    }

                    if (remainingSymbolsCount > (indexOfFirstEntry + 1))
                    {
                        objProtocolInstance.GetDescriptionString(StanderdPSEProtocol.SPSE_DESCR_PARAMETER,
                            groupIndex, (ushort)(indexOfFirstEntry + 1));
                    }
                    else
                    {
                        if ((groupIndex + 1) < objProtocolInstance.ParameterCollection.GetParametersCount())
                        {
                            indexOfFirstEntry = 0;
                            objProtocolInstance.GetDescriptionString(StanderdPSEProtocol.SPSE_DESCR_PARAMETER,
                                (ushort)(groupIndex + 1), (ushort)(indexOfFirstEntry));
                        }
                    }
                    break;
                // Units work the same, with the item index used as a position in UnitList; the
                // next unit is requested while that index is below UnitList.Count.
                case StanderdPSEProtocol.SPSE_DESCR_UNIT:
                    if (remaingBytesCount == StanderdPSEProtocol.SPSE_STATUS_OK)
                    {
                        if (objProtocolInstance.UnitList[groupIndex].Description == null)
                        {
                            objProtocolInstance.UnitList[groupIndex].Description
                                = descrEntry;
                        }
                        else
                        {
                            objProtocolInstance.UnitList[groupIndex].Description+= descrEntry;
                            
                        }
                    }

                    if (remainingSymbolsCount > (indexOfFirstEntry + 1))
                    {
                        objProtocolInstance.GetDescriptionString(StanderdPSEProtocol.SPSE_DESCR_UNIT,
                            (ushort)groupIndex, (ushort)(indexOfFirstEntry + 1));
                    }
                    else
                    {
                        if ((groupIndex + 1) < objProtocolInstance.UnitList.Count)
                        {
                            indexOfFirstEntry = 0;
                            objProtocolInstance.GetDescriptionString(StanderdPSEProtocol.SPSE_DESCR_UNIT,
                                (ushort)(groupIndex + 1), (ushort)(indexOfFirstEntry));
                        }
                    }
                    break;
                 // Events likewise index EventIDList by position and stop at its Count.
                 case StanderdPSEProtocol.SPSE_DESCR_EVENT:
                    if (remaingBytesCount == StanderdPSEProtocol.SPSE_STATUS_OK)
                    {
                        if (objProtocolInstance.EventCollection.EventIDList[groupIndex].Description == null)
                        {
                            objProtocolInstance.EventCollection.EventIDList[groupIndex].Description
                                = descrEntry;
                        }
                        else
                        {
                            objProtocolInstance.EventCollection.EventIDList[groupIndex].Description += descrEntry;

                        }
                    }

                    if (remainingSymbolsCount > (indexOfFirstEntry + 1))
                    {
                        objProtocolInstance.GetDescriptionString(StanderdPSEProtocol.SPSE_DESCR_EVENT,
                            (ushort)groupIndex, (ushort)(indexOfFirstEntry + 1));
                    }
                    else
                    {
                        if ((groupIndex + 1) < objProtocolInstance.EventCollection.EventIDList.Count)
                        {
                            indexOfFirstEntry = 0;
                            objProtocolInstance.GetDescriptionString(StanderdPSEProtocol.SPSE_DESCR_EVENT,
                                (ushort)(groupIndex + 1), (ushort)(indexOfFirstEntry));
                        }
                    }
                    break;
                default:
                    // Unsupported types are logged but still skipped by length, and no further
                    // request is made.
                    Logger.WriteMessage(LogType.Error, "HandleDescriptionStringResponse: unsupported List Type");
                    break;
            }
            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);
        }

        /// <summary>
        /// Payload: a short count at +0, then that many shorts from +2, each appended to
        /// LanguageSupportedListTypes in order. Example: count 2 reads shorts at +2 and +4. A count
        /// of 0 or below adds nothing.
        /// </summary>
        private void HandleDescriptionListResponse(byte[] packet, ref int intCurrentMessageIndex,
            ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short count = (short)GetDataAtByteArrayIndexAndType(packet,StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentMessageIndex + 2, 0);

            int tempIndex = intCurrentMessageIndex + 2 + 2;
            int i = 0;

            while(i < count)
            {
                short descriptionType = (short)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, tempIndex, 0);

                objProtocolInstance.LangSupportHandler.LanguageSupportedListTypes.Add(descriptionType);
                i++;
                tempIndex += 2;
            }
            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);

        }


       /// <summary>
       /// Payload: a short count at +0, then count two-byte ASCII language names from +2, each
       /// added to LanguagesList with trailing NULs trimmed, e.g. bytes 'e','n' give en.
       /// </summary>
       private void HandleLanguageSupportResponse(byte[] packet, ref int intCurrentMessageIndex,
            ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short count = (short)GetDataAtByteArrayIndexAndType(packet, StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentMessageIndex + 2, 0);

            int tempIndex = intCurrentMessageIndex + 2 + 2;
            int i = 0;

            while (i < count)
            {
                string languageName = (string)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR, tempIndex, 2);

                objProtocolInstance.LangSupportHandler.LanguagesList.Add(languageName);
                i++;
                tempIndex += 2;
            }
            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);
        }

        /// <summary>
        /// Payload: parameter index at +0 and result code at +2. The response carries the parameter
        /// object for that index whatever the result code, so callers must read ResultCode to know
        /// whether the set succeeded. The message is skipped before the response is built.
        /// </summary>
        private MsgResponse HandleSetParameterResponse(byte[] packet, ref int intCurrentMessageIndex,
            ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short paramIndex = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentMessageIndex + 2, 0);
            short resultCode = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentMessageIndex + 2 + 2, 0);

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);

            return new MsgResponse()
            {
                MsgID = MessageID.SET_PARAMETER_RESPONSE,
                ReturnData = objProtocolInstance.ParameterCollection.GetParameterObject(paramIndex),
                ResultCode = (ResultCodeType)resultCode
            };
        }

        /// <summary>
        /// Each unit-list message carries one unit; with status OK at +2 it is stored by
        /// ReadUnitData and GetUnitList is called on the protocol instance, while any other status
        /// stores nothing and makes no call. ReadUnitData does not move the index, so the one
        /// advance below covers the whole message.
        /// </summary>
        private void HandleUnitListResponse(byte[] packet, ref int intCurrentMessageIndex,
            ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short status = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 2, 0);

            if (status == StanderdPSEProtocol.SPSE_STATUS_OK)
            {
                ReadUnitData(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                objProtocolInstance.GetUnitList(); 
            }
            else
            {
                //Error status handling is not impemted in the Player
            }

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);

        }

        /// <summary>
        /// Reads the unit index at +0 and its ASCII name from +4, the payload after the index and
        /// status shorts, i.e. packetLength - 4 bytes; a length byte of 10 gives a six-byte name
        /// with trailing NULs trimmed. The unit is appended to UnitList, whose position
        /// HandleDescriptionStringResponse later uses as the unit index.
        /// </summary>
        private void ReadUnitData(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            short index = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2, 0);

            //two for short for remaining units
            //two for packet length
            byte packetLength = packet[intCurrentMessageIndex + 1];
            int strLength = packetLength - 2 - 2;

            string unitString = (string)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR,
                intCurrentMessageIndex + 2 + 4, strLength);
            Unit currentUnit = new Unit(index, unitString);
            objProtocolInstance.UnitList.Add(currentUnit);
        }

        /// <summary>
        /// Payload: parameter index at +0, result code at +2, then one value per entry of
        /// ParameterSubElementList from +4, each read with the parameter's own CType and spaced
        /// four bytes apart. Example: three SHORT_T sub-elements are read at +4, +8 and +12,
        /// leaving the upper two bytes of each slot unread. The loop index i becomes the
        /// ParameterSubElementNameId passed to SetSubElementValue, so the list order must match
        /// that enum.
        /// </summary>
        private MsgResponse HandleGetParameterResponse
            (byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            MsgResponse response = null;
            // Returning null here skips the advance, which InterpretPacket then makes by the
            // length byte.
            if (objProtocolInstance == null || objProtocolInstance.ParameterCollection == null)
            {
                return null;
            }
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short paramIndex = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentMessageIndex + 2, 0);
            short resultCode = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentMessageIndex + 2 + 2, 0);
            if (resultCode == StanderdPSEProtocol.SPSE_RESULT_CODE_OKAY)
            {
                Parameter parameterObject = objProtocolInstance.ParameterCollection.GetParameterObject(paramIndex);
                ushort dataType = (ushort)(parameterObject.CType);
                int tempIndex = intCurrentMessageIndex + 2 + 4;

                for (int i = 0; i < objProtocolInstance.ParameterCollection.ParameterSubElementList.Count; i++)
                {
                    object value = GetDataAtByteArrayIndexAndType(packet, dataType, tempIndex, 0);

                    // An unsupported CType gives null, which is logged and still stored for that
                    // sub-element.
                    if (value == null)
                    {
                        Logger.WriteMessage("Sublement value is null, index" + i.ToString());
                    }
                    tempIndex = tempIndex + 4;
                    parameterObject.SetSubElementValue((ParameterSubElementNameId) (i),  value);
                }

                response = new MsgResponse();
                response.MsgID = MessageID.GET_PARAMETER_RESPONSE;
                response.ReturnData = parameterObject;
                response.ResultCode = (ResultCodeType)resultCode;
                
            }
            else
            {
                // On a non-OK result the response carries null data and the device's result code.
                response = new MsgResponse();
                response.MsgID = MessageID.GET_PARAMETER_RESPONSE;
                response.ReturnData = null;
                response.ResultCode = (ResultCodeType)resultCode;
            }
            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);
            
            return response;
        }


       /// <summary>
       /// Receives one name of one enum value for a parameter or symbol and chains the next
       /// request. Payload: item index at +0, result code at +2, a remaining count at +4, the enum
       /// value (int) at +6, and the UTF-16 name from +12 whose length drops the 12-byte header and
       /// a trailing two-byte terminator. The method always returns null; its effect is the stored
       /// name and the follow-up call.
       /// </summary>
       private MsgResponse HandleEnumStringResponseMessage(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            MsgResponse response = null;
            if (objProtocolInstance == null || objProtocolInstance.ParameterCollection == null)
            {
                return null;
            }

            int insideIndx = intCurrentMessageIndex + 2;
            
            byte packetLength = packet[intCurrentMessageIndex + 1];

            int strLength = 0;

            short symbolNparamIndex = (short)GetDataAtByteArrayIndexAndType(packet,StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                insideIndx, 0);
            
            short resultCode = (short)GetDataAtByteArrayIndexAndType(packet,StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                insideIndx + 2, 0);

            short remainingSymbolOrParameters = (short)GetDataAtByteArrayIndexAndType(packet, StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                insideIndx + 4, 0);

            if (resultCode == StanderdPSEProtocol.SPSE_STATUS_OK)
            {
                int enumVlaue = (int)GetDataAtByteArrayIndexAndType( packet, StanderdPSEProtocol.SPSE_DATA_TYPE_INT_T,
                insideIndx + 6, 0);

                strLength = packetLength - 12 - 2; //last char is /0

                string enumName = (string)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR_UNICODE,
                    insideIndx + 12, strLength);

                objProtocolInstance.ParamNSymbolEnumValueNamesCollection.AddEnumValueName(symbolNparamIndex, enumVlaue, enumName);
                // Asks for the next name of the same item, passing the count of names stored so
                // far as its position: after the third name is stored, position 3 is requested.
                objProtocolInstance.GetParameterNSymbolEnumStrings(symbolNparamIndex, objProtocolInstance.ParamNSymbolEnumValueNamesCollection.GetEnumValueNamesCount(symbolNparamIndex));
            }
            else if (resultCode == StanderdPSEProtocol.SPSE_RESULT_CODE_END_OF_ENUM_LIST)
            {
                // END_OF_ENUM_LIST moves on to the next item index at position 0.
                objProtocolInstance.GetParameterNSymbolEnumStrings((short)(symbolNparamIndex + 1), 0);
            }
            else if (resultCode == StanderdPSEProtocol.SPSE_RESULT_CODE_EMPTY_LIST)
            {
                // EMPTY_LIST moves on only when this item already has names; an item with none
                // leads to no further request from here.
                if (objProtocolInstance.ParamNSymbolEnumValueNamesCollection.GetEnumValueNamesCount(symbolNparamIndex) > 0)
                {
                    objProtocolInstance.GetParameterNSymbolEnumStrings((short)(symbolNparamIndex + 1), 0);
                }
                else
                {
                    //This indicates that the number of Parameter/Symbol objects was one less than indicated by the
                    //Init message. Adjust by deleting the previously added Parameter/Symbol objects.
                }
            }

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);

            return response;
        }


        /// <summary>
        /// One sub-element per message: status OK at +2 stores it via ReadParameterSubElementData
        /// and calls GetParameterSubElementList, SPSE_STATUS_ERROR calls
        /// InitializeParameterSubElements on the parameter collection instead, and other statuses
        /// do nothing. The list built here sets how many values HandleGetParameterResponse reads
        /// for each parameter.
        /// </summary>
        private void HandleParameterSubElementListResponse(byte[] packet, ref int intCurrentMessageIndex,
         ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short status = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 2, 0);

            if (status == StanderdPSEProtocol.SPSE_STATUS_OK)
            {
                ReadParameterSubElementData(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                objProtocolInstance.GetParameterSubElementList();
            }
            else if (status == StanderdPSEProtocol.SPSE_STATUS_ERROR)
            {
                objProtocolInstance.ParameterCollection.InitializeParameterSubElements();
            }
            else
            {
                //Error status handling is not impemted in the Player
            }

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);

        }

        /// <summary>
        /// Reads the index at +0 and an ASCII name of packetLength - 4 bytes from +4; a length byte
        /// of 4 or less gives a null name rather than an empty string, and the sub-element is
        /// appended either way.
        /// </summary>
        private void ReadParameterSubElementData(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            //two for packet length
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short index = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2, 0);

            int strLength = packetLength - 4;

            string parameterSubElementString = null;

            if (strLength > 0)
            {
                parameterSubElementString = (string)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR,
                intCurrentMessageIndex + 2 + 4, strLength);
            }
            else
            {
                    parameterSubElementString = null;
            }

            ParameterSubElement parameterSubElement = new ParameterSubElement(index, parameterSubElementString);
                objProtocolInstance.ParameterCollection.ParameterSubElementList.Add(parameterSubElement);
        }


        /// <summary>
        /// Same one-item-per-message shape as the unit list: with status OK at +2,
        /// ReadParameterData stores the parameter and GetParameterList is called; other statuses
        /// store nothing.
        /// </summary>
        private void HandleParameterListResponse(byte[] packet, ref int intCurrentMessageIndex,
             ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short status = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 2, 0);

            if (status == StanderdPSEProtocol.SPSE_STATUS_OK)
            {
                ReadParameterData(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                objProtocolInstance.GetParameterList();
            }
            else
            {
                //Error status handling is not impemted in the Player
            }

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);

        }

        /// <summary>
        /// Payload: index at +0, attributes at +4, unit index at +6, C type at +8 and the ASCII
        /// name from +10 of packetLength - 10 bytes, so a length byte of 26 gives a 16-byte name.
        /// The parameter, tagged with the fixed string PSE, goes into the group chosen below; when
        /// that group index is beyond the group list, or AddGroup returns false, the parameter is
        /// not added.
        /// </summary>
        private void ReadParameterData(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short index = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2, 0);

            short attributes = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 4, 0);

            short unitIndex = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 6, 0);
            
            short cType = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 8, 0);

            int strLength = packetLength - 4 - 6;

            string paramName = (string)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR,
                intCurrentMessageIndex + 2 + 10, strLength);

            Parameter parameter = new Parameter(index, paramName, cType, attributes, unitIndex, "PSE");

            //addding to the last group if index discontinuity occurs
            //this is because the device is returning 0 index after 0xFF.
            int tempGroupIndex = parameter.GroupIndex;
            // With only the default group present, every parameter goes to group 0 regardless of
            // GroupIndex.
            if (objProtocolInstance.ParameterSignalGroupsList.Count == 1)
            {
                tempGroupIndex = 0;
            }

            if (objProtocolInstance.ParameterSignalGroupsList.Count > tempGroupIndex)
            {
                ParameterSymbolGroup group = objProtocolInstance.ParameterSignalGroupsList[tempGroupIndex];

                if (group != null && objProtocolInstance.ParameterCollection.AddGroup(group))
                {
                    objProtocolInstance.ParameterCollection.AddParameter(group.Index, parameter);
                }
            }

        }

        /// <summary>
        /// Payload: symbol index at +0, result code at +2 and, on OKAY, one value at +4 decoded
        /// with the symbol's CType. The value is written into the shared Symbol object, which is
        /// also the response's ReturnData; any other code gives null data with the result code.
        /// </summary>
        private MsgResponse HandleGetSymbolResponse(byte[] packet, ref int intCurrentMessageIndex,
            ref int intBytesForInterpretation)
        {
            MsgResponse response = null;

            if (objProtocolInstance == null || objProtocolInstance.SymbolCollection == null)
            {
                return null;
            }

            byte packetLength = packet[intCurrentMessageIndex + 1];

            short symIndex = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2, 0);
            short resultCode = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 2, 0);

            if (resultCode == StanderdPSEProtocol.SPSE_RESULT_CODE_OKAY)
            {
                // GetSymbolObject's result is dereferenced directly, so the index must name a
                // symbol already received through the symbol list.
                Symbol symbolObject = objProtocolInstance.SymbolCollection.GetSymbolObject(symIndex);
                ushort dataType = (ushort)(symbolObject.CType);

                object value = GetDataAtByteArrayIndexAndType(packet, dataType,
                    intCurrentMessageIndex + 2 + 4, 0);

                symbolObject.Value = value;

                response = new MsgResponse();
                response.MsgID = MessageID.GET_SYMBOL_RESPONSE;
                response.ReturnData = symbolObject;
                response.ResultCode = (ResultCodeType)resultCode;
            }
            else
            {
                response = new MsgResponse();
                response.MsgID = MessageID.GET_SYMBOL_RESPONSE;
                response.ReturnData = null;
                response.ResultCode = (ResultCodeType)resultCode;
            }
            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);

            return response;
        }

        /// <summary>
        /// One task per message: with status OK at +2, ReadTaskData appends it to the task list and
        /// GetDatalogTaskList is called; other statuses store nothing and make no call.
        /// </summary>
        private void HandleDataLogTaskListResponse(byte[] packet, ref int intCurrentMessageIndex,
            ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short status = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 2, 0);

            if (status == StanderdPSEProtocol.SPSE_STATUS_OK)
            {
                ReadTaskData(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                objProtocolInstance.GetDatalogTaskList();
            }
            else
            {
                //Error status handling is not impemted in the Player
            }

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);

        }

        /// <summary>
        /// Reads the task index at +0 and an ASCII text of packetLength - 4 bytes from +4, the
        /// bytes after the index and status shorts, and appends a DatalogTask built from them.
        /// </summary>
        private void ReadTaskData(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            //two for packet length
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short index = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2, 0);

            //two for short for remaining units
            //two for packet lenth
            int strLength = packetLength - 4;

            string command = (string)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR,
                intCurrentMessageIndex + 2+ 4, strLength);

            DatalogTask taskItem = new DatalogTask(index, command);

            objProtocolInstance.DatalogTaskCollection.TaskList.Add(taskItem);
        }


        /// <summary>
        /// Records which symbols the following datalog samples contain. Payload: signal count
        /// (short) at +0, sampling interval (int) at +2, then count short symbol indexes from +6.
        /// They fill arrDatalogSignalIndexes from position 0, and numLoggedSignalCount tells
        /// HandleDatalogMessagePacket how many values each sample holds.
        /// </summary>
        private MsgResponse HandleDataLogInfoMsg(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            MsgResponse response = new MsgResponse();

            Logger.WriteMessage(LogType.Info, "DatalogInfo message recieved from target");

            byte packetLength = packet[intCurrentMessageIndex + 1];

            short datalogSignalCount = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2, 0);

            int samplingTime = (int)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_INT_T, intCurrentMessageIndex + 4, 0);

            // Rejects a negative count, one larger than the index array, or one whose indexes
            // would run past the buffer: for a message starting at buffer index 10 with count 3,
            // the indexes span bytes 18 to 23, so packet.Length must be at least 24. A rejected
            // message leaves the previous datalog setup in place and returns null.
            if (datalogSignalCount < 0
                || datalogSignalCount > objProtocolInstance.DataLog.DataLogInfo.arrDatalogSignalIndexes.Length
                || intCurrentMessageIndex + 8 + (datalogSignalCount * 2) > packet.Length)
            {
                Logger.WriteMessage(LogType.Warning, "DatalogInfo signal count out of range: " + datalogSignalCount.ToString());
                intBytesForInterpretation -= (packetLength + 2);
                intCurrentMessageIndex += (packetLength + 2);
                return null;
            }
            
            short tempSigCnt = datalogSignalCount;

            short tempSigIndexArrayPos = (short)(intCurrentMessageIndex + 8);
           
            // The count and interval are stored before the indexes are read; array entries beyond
            // the new count keep older values but are never read by the sample handler.
            objProtocolInstance.DataLog.DataLogInfo.numLoggedSignalCount = datalogSignalCount;
            objProtocolInstance.DataLog.DataLogInfo.samplingIntervalTime = (uint)samplingTime;

            int i = 0;
            while (tempSigCnt > 0)
            {
                short signalIndex = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, tempSigIndexArrayPos, 0);

                objProtocolInstance.DataLog.DataLogInfo.arrDatalogSignalIndexes[i] = signalIndex;
                ++i;
                tempSigIndexArrayPos += 2;
                --tempSigCnt;
            }

            response.MsgID = MessageID.DATALOG_INFO_MSG;
            response.ReturnData = null; //Added to match with blocking read

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);
            return response;
        }


        /// <summary>
        /// Fills the shared CmdResponse object from a command reply and returns it in a
        /// CONSOLE_COMMAND_RESPONSE. Payload: command index at +0, return code at +2 and a value
        /// from +4. Every path, including the catch, ends at the same skip below, so this handler
        /// always advances past its message.
        /// </summary>
        private MsgResponse HandleConsoleCommandResponse(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            MsgResponse response = null;
            byte packetLength = packet[intCurrentMessageIndex + 1];

            try
            {
                short intCommandIndex = (short)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2, 0);

                short return_code = (short)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 2, 0);

                objProtocolInstance.CommandCollection.CmdResponse.ResultCode = (ResultCodeType)return_code;
                objProtocolInstance.CommandCollection.CmdResponse.SyntaxError = false;

                if (return_code == StanderdPSEProtocol.SPSE_RESULT_CODE_OKAY)
                {
                    // The command is found by its Index field, not by list position; an index not
                    // in CommandList gives -1, the indexer throws, and the catch below turns that
                    // into the unsupported-result reply.
                    int tempIndex = objProtocolInstance.CommandCollection.CommandList.FindIndex(
                        delegate(ConsoleCommand consoleCommand) { return consoleCommand.Index == intCommandIndex; });

                    ushort returnType = objProtocolInstance.CommandCollection.CommandList[tempIndex].RetType;
                    objProtocolInstance.CommandCollection.CmdResponse.ReturnValueType = returnType;

                    // A return type equal to the call-return value type carries no value, so only
                    // the shared response is returned.
                    if (returnType == StanderdPSEProtocol.SPSE_CMD_CALL_RETURN_VALUETYPE)
                    {
                        response = new MsgResponse();
                        response.MsgID = MessageID.CONSOLE_COMMAND_RESPONSE;
                        response.ReturnData = objProtocolInstance.CommandCollection.CmdResponse;
                    }
                    else
                    {
                        // Return types are data-type codes shifted up by one, so returnType - 1 is
                        // the decode type: a return type of INT_T + 1 reads an int at +4. Scalar
                        // values are appended as text to the existing ReturnValue, which must be a
                        // string or null for the cast to succeed; null concatenates as empty.
                        if ((returnType > StanderdPSEProtocol.SPSE_CMD_CALL_RETURN_VALUETYPE) &&
                            (returnType < StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR + 1))
                        {
                            object value = GetDataAtByteArrayIndexAndType(packet, (ushort)(returnType - 1),
                                intCurrentMessageIndex + 2 + 4, 0);
                            string str = (string)objProtocolInstance.CommandCollection.CmdResponse.ReturnValue;
                            objProtocolInstance.CommandCollection.CmdResponse.ReturnValue = str + value.ToString();
                        }
                        else if (returnType == StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR + 1)
                        {
                            // A string return replaces ReturnValue instead of appending, using all
                            // payload bytes after the two shorts.
                            object value = GetDataAtByteArrayIndexAndType(packet, (ushort)(returnType - 1),
                                    intCurrentMessageIndex + 2 + 4, packetLength - 2 - 2);
                            objProtocolInstance.CommandCollection.CmdResponse.ReturnValue = value;

                        }
                        else if (returnType == StanderdPSEProtocol.SPSE_QUERY_CALL_VALUETYPE)
                        {
                            // Query calls take their decode type from the command in progress,
                            // CmdUnderProgress.RetType, used directly without the minus one.
                            ushort dataType = objProtocolInstance.CommandCollection.CmdUnderProgress.RetType;
                            object value = GetDataAtByteArrayIndexAndType(packet, dataType,
                                intCurrentMessageIndex + 2 + 4, 0);
                            string str = (string)objProtocolInstance.CommandCollection.CmdResponse.ReturnValue;
                            objProtocolInstance.CommandCollection.CmdResponse.ReturnValue = str + value.ToString();
                        }
                        response = new MsgResponse();
                        response.MsgID = MessageID.CONSOLE_COMMAND_RESPONSE;
                        response.ReturnData = objProtocolInstance.CommandCollection.CmdResponse;
                    }
                }
                else if (return_code <= StanderdPSEProtocol.SPSE_RESULT_CODE_ERROR_PROCESSING_INTERRUPTED
                    && return_code >= StanderdPSEProtocol.SPSE_RESULT_CODE_ERROR_TERMINATED)
                {
                    // Result codes in the terminated-to-interrupted range still return the shared
                    // response, with its value type set to UCHAR_T.
                    objProtocolInstance.CommandCollection.CmdResponse.ReturnValueType =
                        StanderdPSEProtocol.SPSE_DATA_TYPE_UCHAR_T;
                    response = new MsgResponse();
                    response.MsgID = MessageID.CONSOLE_COMMAND_RESPONSE;
                    response.ReturnData = objProtocolInstance.CommandCollection.CmdResponse;
                }
                else
                {
                    // Any other code returns a plain string instead of CmdResponse, while setting
                    // the shared value type to the string return type.
                    objProtocolInstance.CommandCollection.CmdResponse.ReturnValueType =
                        (ushort)(StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR + 1);
                    response = new MsgResponse();
                    response.MsgID = MessageID.CONSOLE_COMMAND_RESPONSE;
                    response.ReturnData =  "Not a supported result code";
                }
            }
            catch (Exception exception)
            {
                // Exceptions from decoding or lookup are logged here and not rethrown, unlike
                // ProcessMessage and InterpretPacket, so interpretation continues with the next
                // message.
                objProtocolInstance.CommandCollection.CmdResponse.ReturnValueType =
                        (ushort)(StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR + 1);
                response = new MsgResponse();
                response.MsgID = MessageID.CONSOLE_COMMAND_RESPONSE;
                response.ReturnData = "Not a supported result code";
                ErrorHandler.LogError(exception, false);
            }

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);
            return response;
        }

        /// <summary>
        /// One console command per message: with status OK at +2, ReadCommandData appends it and
        /// GetConsoleCommandList is called; other statuses add nothing.
        /// </summary>
        private void HandleCommandListResponse(byte[] packet, ref int intCurrentMessageIndex,
           ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short status = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 2, 0);

            if (status == StanderdPSEProtocol.SPSE_STATUS_OK)
            {
                ReadCommandData(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                objProtocolInstance.GetConsoleCommandList();
            }
            else
            {
                //Error status handling is not impemted in the Player
            }

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);

        }

        /// <summary>
        /// Payload: command index at +0, a fixed 10-byte ASCII name at +4, return type at +14,
        /// argument count at +16, then one ushort argument type per argument from +18. Example:
        /// argCount 2 reads types at +18 and +20; a count of 0 or less gives an empty list.
        /// </summary>
        private void ReadCommandData(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short index = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2, 0);

            int cmdLength = 10;
            string command = (string)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR,
                intCurrentMessageIndex + 2 + 4, cmdLength);

            ushort retType = (ushort)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_USHORT_T, intCurrentMessageIndex + 2 + 14, 0);

            short argCount = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 16, 0);

            List<ushort> argDataTypes = new List<ushort>();

            int tempIndex = intCurrentMessageIndex + 2 + 18;
            for (int i = 1; i <= argCount; i++)
            {
                ushort argType = (ushort)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_USHORT_T, tempIndex, 0);
                argDataTypes.Add(argType);
                // The step is GetSize(USHORT_T), two bytes per argument type.
                tempIndex = tempIndex + GetSize(StanderdPSEProtocol.SPSE_DATA_TYPE_USHORT_T);
            }

            ConsoleCommand consoleCommand = new ConsoleCommand(index, retType, argCount, command, argDataTypes);

            objProtocolInstance.CommandCollection.CommandList.Add(consoleCommand);
        }

        /// <summary>
        /// One symbol per message: with status OK at +2, ReadSymbolData stores it and GetSymbolList
        /// is called; other statuses store nothing and make no call.
        /// </summary>
        private void HandleSymbolListResponse(byte[] packet, ref int intCurrentMessageIndex,
          ref int intBytesForInterpretation)
        {
            byte packetLength = packet[intCurrentMessageIndex + 1];

            short status = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 2, 0);

            if (status == StanderdPSEProtocol.SPSE_STATUS_OK)
            {
                ReadSymbolData(packet, ref intCurrentMessageIndex, ref intBytesForInterpretation);
                objProtocolInstance.GetSymbolList();
            }
            else
            {
                //Error status handling is not impemted in the Player
            }

            intBytesForInterpretation -= (packetLength + 2);
            intCurrentMessageIndex += (packetLength + 2);
        }

        /// <summary>
        /// Uses the same field offsets as ReadParameterData: index +0, attributes +4, unit index
        /// +6, C type +8, ASCII name from +10 of packetLength - 10 bytes. The symbol then goes into
        /// a group chosen as for parameters and is not added when the group index is past the list
        /// or AddGroup returns false.
        /// </summary>
        private void ReadSymbolData(byte[] packet, ref int intCurrentMessageIndex, ref int intBytesForInterpretation)
        {
            short index = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2, 0);

            short attributes = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 4, 0);

            short unitIndex = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 6, 0);

            short cType = (short)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T, intCurrentMessageIndex + 2 + 8, 0);

            byte packetLength = packet[intCurrentMessageIndex + 1];
            int strLength = packetLength - 10;

            string symName = (string)GetDataAtByteArrayIndexAndType(packet,
                StanderdPSEProtocol.SPSE_DATA_TYPE_CHAR_PTR,
                intCurrentMessageIndex + 2 + 10, strLength);

            Symbol symbol = new Symbol(index, attributes, unitIndex, cType, symName);

            //Below code in the if condition block adds the Symblo to the new Group dynamically
            //because, some implementations of the FIOS will have indexes of the symbol not in order
            //which results in the symbols not falling under any Group, hence leading the parse exceptions.
            //The below condition adds the symbol to its group in the case of lapse in its serial number. 
            //Later, the Group can be sorted using the group index property of the Group object.
            int tempGroupIndex = symbol.GroupIndex;
            //node:Group-serial numbers-created as 0 and grouped all symbols into one group if there is only one group in the list.
            if(objProtocolInstance.ParameterSignalGroupsList.Count == 1)
            {
                tempGroupIndex = 0;
            }
           if (objProtocolInstance.ParameterSignalGroupsList.Count > tempGroupIndex)
            {
                ParameterSymbolGroup group = objProtocolInstance.ParameterSignalGroupsList[tempGroupIndex];
                
                if ( group !=null && objProtocolInstance.SymbolCollection.AddGroup(group))
                {
                    objProtocolInstance.SymbolCollection.AddSymbol(group.Index, symbol);
                }
            }

        }

        /// <summary>
        /// Decodes one datalog sample into the single DataLogSample owned by the protocol instance
        /// and passes it to AddSampleToBuffer. Payload: an eight-byte scaled timestamp at +0, then
        /// one value per logged signal from +8 in four-byte slots, each decoded with the CType of
        /// the symbol named in arrDatalogSignalIndexes. Example: with two signals, values sit at +8
        /// and +12. The same object is cleared and refilled for every message.
        /// </summary>
        private void HandleDatalogMessagePacket(byte[] packet, ref int intCurrentMessageIndex,
            ref int intBytesForInterpretation)
        {
            lock (dataLock)
            {
                byte packetLength = packet[intCurrentMessageIndex + 1];
                short sigCount = objProtocolInstance.DataLog.DataLogInfo.numLoggedSignalCount;

                long timestamp = (long)GetDataAtByteArrayIndexAndType(packet,
                    StanderdPSEProtocol.SPSE_DATA_TYPE_UINT64_T, intCurrentMessageIndex + 2, 0);

                DatalogSample sample = objProtocolInstance.DataLog.DataLogSample;
                sample.TimeStamp = timestamp;
                sample.lstSignalValues.Clear();
                sample.bSampleMissing = false;

                int tempIndex = intCurrentMessageIndex + 2 + 8;
                int i = 0;
                // The count check runs after the timestamp has been written and the value list
                // cleared, so a rejected message leaves the shared sample empty with the new
                // timestamp, and no sample is added.
                if (sigCount < 0 || sigCount > objProtocolInstance.DataLog.DataLogInfo.arrDatalogSignalIndexes.Length)
                {
                    Logger.WriteMessage("Datalog signal count out of range: " + sigCount.ToString());
                    intBytesForInterpretation -= (packetLength + 2);
                    intCurrentMessageIndex += (packetLength + 2);
                    return;
                }
                while(sigCount > 0)
                {
                    int signalIndex = objProtocolInstance.DataLog.DataLogInfo.arrDatalogSignalIndexes[i];
                    //get the datatype for the signal

                    if (objProtocolInstance == null || objProtocolInstance.SymbolCollection == null)
                    {
                        // This return and the one for an unknown symbol skip the advance, so
                        // InterpretPacket moves past the message by its length; the partly filled
                        // sample is not added to the buffer.
                        return;
                    }

                    Symbol tempSymbol = objProtocolInstance.SymbolCollection.GetSymbolObject(signalIndex);

                    if (tempSymbol == null)
                    {
                        Logger.WriteMessage("Symbol index not found: " + signalIndex.ToString());
                        return;
                    }

                    ushort tempDataType = (ushort)tempSymbol.CType;

                    // The bound uses at least four bytes, the slot width, so a one-byte type near
                    // the end is also rejected; it is checked against the buffer's length, not the
                    // message's own length byte.
                    if (tempIndex + Math.Max(GetSize(tempDataType), 4) > packet.Length)
                    {
                        Logger.WriteMessage("Datalog sample exceeds packet length at signal index: " + signalIndex.ToString());
                        intBytesForInterpretation -= (packetLength + 2);
                        intCurrentMessageIndex += (packetLength + 2);
                        return;
                    }

                    //get the value 
                    object value = GetDataAtByteArrayIndexAndType(packet,
                        tempDataType,
                        tempIndex, 0);

                    sample.lstSignalValues.Add(value);

                    // Every value takes a four-byte slot regardless of GetSize, the same stride
                    // HandleGetParameterResponse uses.
                    tempIndex = tempIndex + 4;
                    --sigCount;
                    ++i;
                }
                objProtocolInstance.DataLog.AddSampleToBuffer(sample);

                intBytesForInterpretation -= (packetLength + 2);
                intCurrentMessageIndex += (packetLength + 2);
            }
        }

        /// <summary>
        /// Returns the int at payload +0 as ReturnData of a GET_RTC_RESPONSE; no result code is
        /// read for this message.
        /// </summary>
        private MsgResponse HandleGetRtcResponseMessage(byte[] packet, ref int intCurrentMessageIndex,
            ref int intBytesForInterpretation)
        {
            byte intPacketLength = packet[intCurrentMessageIndex + 1];

            int time = (int)GetDataAtByteArrayIndexAndType(packet, StanderdPSEProtocol.SPSE_DATA_TYPE_INT_T, intCurrentMessageIndex + 2, 0);

            MsgResponse objResponse = new MsgResponse();
            objResponse.MsgID = MessageID.GET_RTC_RESPONSE;
            objResponse.ReturnData = time;

            intBytesForInterpretation -= (intPacketLength + 2);
            intCurrentMessageIndex += (intPacketLength + 2);

            return objResponse;
        }

        /// <summary>
        /// The payload holds only a result code at +0; the response carries it with null data.
        /// </summary>
        private MsgResponse HandleSetRtcResponseMessage(byte[] packet, ref int intCurrentMessageIndex,
            ref int intBytesForInterpretation)
        {
            byte intPacketLength = packet[intCurrentMessageIndex + 1];
            
            short resultCode = (short)GetDataAtByteArrayIndexAndType(packet, StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentMessageIndex + 2, 0);
            
            MsgResponse objResponse = new MsgResponse();
            objResponse.MsgID = MessageID.SET_RTC_RESPONSE;
            objResponse.ReturnData = null;
            objResponse.ResultCode = (ResultCodeType)resultCode;

            intBytesForInterpretation -= (intPacketLength + 2);
            intCurrentMessageIndex += (intPacketLength + 2);

            return objResponse;
           
        }

        /// <summary>
        /// Same shape as the set-RTC reply: the result code at +0 goes into a
        /// FIRMWARE_UPDATE_RESPONSE with null data.
        /// </summary>
        private MsgResponse HandleFirmwareUpdateResponseMessage(byte[] packet, ref int intCurrentMessageIndex,
            ref int intBytesForInterpretation)
        {
            byte intPacketLength = packet[intCurrentMessageIndex + 1];

            short resultCode = (short)GetDataAtByteArrayIndexAndType(packet, StanderdPSEProtocol.SPSE_DATA_TYPE_SHORT_T,
                intCurrentMessageIndex + 2, 0);

            MsgResponse objResponse = new MsgResponse();
            objResponse.MsgID = MessageID.FIRMWARE_UPDATE_RESPONSE;
            objResponse.ReturnData = null;
            objResponse.ResultCode = (ResultCodeType)resultCode;

            intBytesForInterpretation -= (intPacketLength + 2);
            intCurrentMessageIndex += (intPacketLength + 2);

            return objResponse;

        }
    }
}
