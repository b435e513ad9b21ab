/*
 * Base for reply types; adds nothing to Message's header parsing.
 */
namespace DRAVEVIO.NordeNo.ProgLib.PCCom
{
    public class IResponse : Message
    {
        public IResponse(byte[] packet) : base(packet)
        {
        }
    }
}
