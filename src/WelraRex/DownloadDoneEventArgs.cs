/*
 * Event payload carrying one text message, fixed when the object is created.
 */
using System;

namespace WelraRex
{
    public class DownloadDoneEventArgs : EventArgs
    {
        public string Message { get; private set; }

        public DownloadDoneEventArgs(string message)
        {
            // Stored unchecked, so a null message passes through as is.
            Message = message;
        }
    }
}
