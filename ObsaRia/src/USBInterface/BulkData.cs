/*
 * Allocates byte buffers for USB bulk transfers. Datalog packets get a buffer sized by a static,
 * adjustable packet count, and other packets get a single 64-byte buffer.
 */
using System;

namespace ObsaRia.USBInterface
{
    internal class BulkData
    {
        internal const int DataLogPacket = 1;
        internal const int OtherPacket = 2;
        internal byte[] _byteArray;
        /// <summary>
        /// Shared by all later DataLogPacket allocations, and defaults to one 64-byte packet.
        /// </summary>
        private static uint uiDatalogBufferSize = 64U;

        internal static void SetDatalogEndPoint1BufferSize(uint numOfPacketsToBuffer)
        {
            if (numOfPacketsToBuffer <= 0U)
                throw new ArgumentException("Number of packets to buffer cannot be less than or equal to zero", "numOfPacketsToBuffer");
            // For example, 4 packets gives 256 bytes, and instances built before the change keep
            // their old size.
            BulkData.uiDatalogBufferSize = numOfPacketsToBuffer * 64U;
        }

        internal BulkData(int nType)
        {
            // Any type other than DataLogPacket or OtherPacket leaves _byteArray null.
            switch (nType)
            {
                case DataLogPacket:
                    this._byteArray = new byte[(int)BulkData.uiDatalogBufferSize];
                    break;
                case OtherPacket:
                    this._byteArray = new byte[64];
                    break;
            }
        }
    }
}
