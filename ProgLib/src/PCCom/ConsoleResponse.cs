/*
 * Parses a console reply after Message checks the header: the command index comes from bytes 3–4
 * and the result code from bytes 5–6, each read as a signed 16-bit value.
 */
using System;

namespace DRAVEVIO.NordeNo.ProgLib.PCCom
{
    public class ConsoleResponse : IResponse
    {
        protected const int IDX_CMD_INDEX = 3;
        protected const int IDX_RESULT_CODE = 5;

        public int result_code;
        public int command_index;

        public ConsoleResponse(byte[] packet)
            : base(packet)
        {
            result_code = BitConverter.ToInt16(packet, IDX_RESULT_CODE);
            command_index = BitConverter.ToInt16(packet, IDX_CMD_INDEX);
        }
    }
}
