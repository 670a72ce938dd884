/*
 * Carries a connection state flag to the handlers of an event.
 */
using System;

namespace NVXTool
{
    public class ConnectEventArgs : EventArgs
    {
        public bool IsConnected;

        public ConnectEventArgs(bool IsConnected)
        {
            this.IsConnected = IsConnected;
        }
    }
}
