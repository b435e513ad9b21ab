using System;
using System.Windows;
using System.Windows.Controls;


namespace Common
{
    /// <summary>
    /// This Class created to handle the exception thrown when Softstarter is not connected
    /// </summary>
    public class SoftstarterNotConnectedException : Exception
    {
        /// <summary>
        /// Message returns this field, so the parameterless constructor yields a null Message.
        /// </summary>
        private string exceptionMsg;

        public SoftstarterNotConnectedException()
        { 
        }

        public SoftstarterNotConnectedException(string msg)
        {
            this.exceptionMsg = msg;
        }
        public override string Message
        {
            get { return this.exceptionMsg; }
        }
    }
}
