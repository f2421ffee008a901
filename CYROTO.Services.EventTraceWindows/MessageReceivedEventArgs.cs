/*
 * Event data carrying one text message, which ToString returns unchanged.
 */
using System;

namespace CYROTO.Services.EventTraceWindows
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public string Message { get; set; }
        /// <summary>
        /// Chains to the string constructor so Message starts empty rather than null.
        /// </summary>
        public MessageReceivedEventArgs() : this(String.Empty)
        { }
        public MessageReceivedEventArgs(string message)
        {
            Message = message;
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
