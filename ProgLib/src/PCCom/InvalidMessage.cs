/*
 * Holds a packet whose ID maps to no class; only header parsing runs.
 */
namespace DRAVEVIO.NordeNo.ProgLib.PCCom
{
    public class InvalidMessage : Message
    {
        public InvalidMessage(byte[] packet)
            : base(packet)
        {
        }
    }
}
