/*
 * Parses a get-symbol reply: the symbol index at bytes 3–4 and the result code at 5–6 as signed
 * 16-bit values, then a raw value from byte 7 whose width follows from the payload length.
 */
using System;
using log4net;

namespace DRAVEVIO.NordeNo.ProgLib.PCCom
{
    public class GetSymbolResponse : IResponse
    {
        private const int IDX_SYMBOL_INDEX = 3;
        private const int IDX_RESULT_CODE = 5;
        private const int IDX_VALUE = 7;
        public int result_code;
        public int symbol_index;
        public ulong integer_value;

        public GetSymbolResponse(byte[] packet)
            : base(packet)
        {
            result_code = BitConverter.ToInt16(packet, IDX_RESULT_CODE);
            symbol_index = BitConverter.ToInt16(packet, IDX_SYMBOL_INDEX);
            // The value size is the payload length minus the four bytes of index and result code,
            // so a payload of 8 gives a 4-byte UInt32. Other sizes give 0; the byte cast turns a
            // payload under 4 into a large size that also falls to the default.
            switch ((byte)(payload_length - 4))
            {
                case 1:
                    integer_value = packet[IDX_VALUE];
                    break;
                case 2:
                    integer_value = BitConverter.ToUInt16(packet, IDX_VALUE);
                    break;
                case 4:
                    integer_value = BitConverter.ToUInt32(packet, IDX_VALUE);
                    break;
                case 8:
                    integer_value = BitConverter.ToUInt64(packet, IDX_VALUE);
                    break;
                default:
                    integer_value = 0;
                    break;
            }
        }
    }
}
