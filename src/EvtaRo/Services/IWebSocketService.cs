/*
 * Tracks WebSocket connections by id, exposes a ConnectionRemoved event, and reports whether any
 * connection is still active.
 */
using System.Net.WebSockets;

namespace EvtaRo.Services
{
    public interface IWebSocketService
    {
        event Action ConnectionRemoved;

        void AddConnection(string connectionId, WebSocket webSocket);

        void RemoveConnection(string connectionId, WebSocket websocket);

        bool HasActiveConnections();
    }
}
