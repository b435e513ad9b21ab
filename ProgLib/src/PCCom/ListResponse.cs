/*
 * Reads the fields that every list reply shares, at offsets that follow the five-byte extended
 * header. The start index is at 5, the result code at 7 and the item count at 9, each as a signed
 * Int16, and item data from byte 11 is left for subclasses.
 */
using System;

namespace DRAVEVIO.NordeNo.ProgLib.PCCom
{
    public class ListResponse : IResponse
    {
        protected const int IDX_START_INDEX = 5;
        protected const int IDX_RESULT_CODE = 7;
        protected const int IDX_NUM_ITEMS = 9;
        protected const int IDX_PAYLOAD = 11;

        public int result_code; //either 0 for success, or < 0 for error
                                //this is public so that client can check
        protected int start_index;
        /// <summary>
        /// A zero or negative count makes the subclass loops read no items.
        /// </summary>
        protected int num_items;

        public ListResponse(byte[] packet)
            : base(packet)
        {
            result_code = BitConverter.ToInt16(packet, IDX_RESULT_CODE);
            start_index = BitConverter.ToInt16(packet, IDX_START_INDEX);
            num_items = BitConverter.ToInt16(packet, IDX_NUM_ITEMS);
        }
    }
}
