/*
 * Decodes a PSTX symbol-list reply into SymbolData records, using ListResponse's header fields and
 * 56-byte item blocks as the parameter list does. Symbols have no enum type, so byte 5 of each
 * block is never read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DRAVEVIO.NordeNo.ProgLib.PCCom
{
    public class ExtendedSymbolListResponse : ListResponse
    {
        private const int ATTRIBUTE_IDX = 0;
        private const int UNIT_TYPE_IDX = 2;
        private const int CTYPE_IDX = 4;
        private const int STRING_IDX = 6;

        /// <summary>
        /// Per block: attribute Int16 at 0, unit type Int16 at 2, C type byte at 4 and the name
        /// from 6. For i = 1 the block starts at 11 + 56 = 67.
        /// </summary>
        private const int SYMBOL_SIZE = 56;

        public struct SymbolData
        {
            public int attribute;
            public int c_type;
            public int unit_type;
            public int index;
            public string string_id;
        }

        private List<SymbolData> _symbols;
        public List<SymbolData> symbols
        {
            get { return _symbols; }
        }

        public ExtendedSymbolListResponse(byte[] packet) : base (packet)
        {
            _symbols = new List<SymbolData>();
            for (int i = 0; i < num_items; i++)
            {
                SymbolData s = new SymbolData();
                int base_idx = IDX_PAYLOAD + (i*SYMBOL_SIZE);
                s.attribute = BitConverter.ToInt16(packet, base_idx + ATTRIBUTE_IDX);
                s.c_type = packet[base_idx + CTYPE_IDX];
                s.unit_type = BitConverter.ToInt16(packet, base_idx + UNIT_TYPE_IDX);
                // This is start_index plus i, so it gives the symbol's position in the full list
                // rather than in this reply.
                s.index = start_index + i;
                StringBuilder build = new StringBuilder();
                //string terminated with non-printable character, but need to
                //prevent out-of-bounds read, so bound
                //total length of string at 49 characters
                for (int j = 0; packet[base_idx+STRING_IDX + j] != 0 && j < 49; j++)
                {
                    build.Append((char)packet[base_idx+STRING_IDX + j]);
                }
                s.string_id = build.ToString();
                _symbols.Add(s);
            }
        }
    }
}
