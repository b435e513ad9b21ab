/*
 * Carries the outcome of one message: its Common.MessageID, a Common.ResultCodeType result code,
 * and an untyped ReturnData object that callers must cast to use. The properties only store and
 * return their backing fields.
 */
using Common;
namespace ObsaRia
{
    public class MsgResponse
    {
        public Common.MessageID MsgID
        {
            get { return msgID; }
            set { msgID = value; }
        }
        public object ReturnData
        {
            get
            {
                return returnData;
            }
            set
            {
                returnData = value;
            }
        }
        public Common.ResultCodeType ResultCode
        {
            get
            { return resultCode; }
            set
            { resultCode = value; }
        }
        private Common.MessageID msgID;
        private object returnData;
        private Common.ResultCodeType resultCode;
    }
}
