/*
 * Callback contract that receives a MsgResponse through a single method.
 */
namespace ObsaRia
{
    public interface IResponseHandler
    {
        void OnResponse(MsgResponse msgResponse);
    }
}
