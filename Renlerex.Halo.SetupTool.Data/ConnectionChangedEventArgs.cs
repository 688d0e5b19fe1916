/*
 * Reports a connection change as either a connected flag or the exception that ended it; Errored
 * is true only when an exception is given.
 */
using System;

namespace Renlerex.Halo.SetupTool.Data
{
    public class ConnectionChangedEventArgs : EventArgs
    {
        public ConnectionChangedEventArgs(bool connected)
        {
            Connected = connected;
        }
        public ConnectionChangedEventArgs(Exception error)
        {
            Exception = error;
        }

        public bool Connected { get; }
        public bool Errored => Connected == false && Exception != null;
        public Exception Exception { get; }
    }
}
