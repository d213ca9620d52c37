/*
 * Read-only view of a connection handler: its identifier, its state, and reconnect and close
 * events that pass the handler.
 */
using System;
using Sellerix.SignalR.Abstractions;

namespace Sellerix.Protocol.Http.Client.EventsHandling
{
    public interface IConnectionHandlerState
    {
        string ConnectionId { get; }
        ConnectionState ConnectionState { get; }
        event Action<ConnectionHandler> Reconnecting;
        event Action<ConnectionHandler> Reconnected;
        event Action<ConnectionHandler> Closed;
    }
}
