/*
 * Keeps the web app's web sockets by connection id in a concurrent dictionary and raises
 * ConnectionRemoved when one is taken out. ShutdownService relies on that event to decide when to
 * exit.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace EvtaRo.Services
{
    public class WebSocketService : IWebSocketService
    {
        private readonly ConcurrentDictionary<string, WebSocket> _connections = new();

        public event Action? ConnectionRemoved;

        public void AddConnection(string connectionId, WebSocket webSocket)
        {
            // Adding under an existing id replaces that socket and raises no event.
            _connections[connectionId] = webSocket;
        }

        public void RemoveConnection(string connectionId, WebSocket websocket)
        {
            // The event fires only when the id was present, so removing the same id twice notifies
            // once.
            if (_connections.TryRemove(connectionId, out _))
            {
                ConnectionRemoved?.Invoke();
            }
        }

        public bool HasActiveConnections()
        {
            // Only sockets in the Open state count; closed ones still in the dictionary do not
            // keep the program alive.
            return _connections.Values.Any(s => s.State == WebSocketState.Open);
        }
    }
}
