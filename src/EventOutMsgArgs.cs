/*
 * Event arguments that carry one text message to event handlers.
 */
using System;

namespace WebPrintTool
{    
    public class EventOutMsgArgs : EventArgs
    {
        public string Msg { get; set; }
    }
}
