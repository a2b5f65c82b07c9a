/*
 * An exception whose message always says that the server closed the connection.
 */
using System;

namespace Mibemex.Patcher
{
    public class ConnectionClosedException : Exception
    {
        public ConnectionClosedException() : base("The server closed the connection.")
        {
        }
    }
}
