/*
 * Pairs a printout text with its timestamp as a plain settable holder; neither value is checked or
 * converted.
 */
namespace ObsaRia
{
    public class PrintOutMessage
    {
        string strPrintoutMessage;
        long lTimeStamp;

        public string PrintoutString
        {
            get { return strPrintoutMessage; }
            set { strPrintoutMessage = value; }
        }
        public long TimeStamp
        {
            get { return lTimeStamp; }
            set { lTimeStamp = value; }
        }
    }
}
