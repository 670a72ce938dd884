/*
 * Carries a string payload to the handlers of an event.
 */
using System;

namespace NVXTool
{
    public class DataEventArgs : EventArgs
    {
        public string Data;

        public DataEventArgs(string Data)
        {
            this.Data = Data;
        }
    }
}
