/*
 * Delegate types for socket events; the client raises connection-state events with EventArgs.Empty
 * and incoming messages with ReceivedMessageEventArgs.
 */
using System;

namespace SimpleSocket
{
    public delegate void ClientConnectedEventHandler(object sender, ClientConnectedEventArgs args);
    public delegate void MessageReceivedEventHandler(object sender, ReceivedMessageEventArgs Args);
    public delegate void ConnectionStateEventHandler(object sender, EventArgs Args);
}
