/*
 * Parses a set-parameter reply after Message checks the header: the parameter index from bytes 3–4
 * and the result code from bytes 5–6, both read as signed 16-bit values.
 */
using System;

namespace DRAVEVIO.NordeNo.ProgLib.PCCom
{
    public class SetParameterResponse : IResponse
    {
        public const int IDX_PARAM_INDEX = 3;
        public const int IDX_RESULT_CODE = 5;
        
        public int result_code;
        public int parameter_index;

        public SetParameterResponse(byte[] packet)
            : base(packet)
        {
            result_code = BitConverter.ToInt16(packet, IDX_RESULT_CODE);
            parameter_index = BitConverter.ToInt16(packet, IDX_PARAM_INDEX);
        }
    }
}
