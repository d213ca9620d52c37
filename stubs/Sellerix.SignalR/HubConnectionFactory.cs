// Stands in for the unpublished Sellerix.SignalR library: only the members that this project calls,
// handing the work to Microsoft.AspNetCore.SignalR.Client.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Sellerix.SignalR.Abstractions;

namespace Sellerix.SignalR
{
    public class HubConnectionFactory : IConnectionFactory
    {
        public IConnection CreateConnection(string url, string hubName)
        {
            var hubConnection = new HubConnectionBuilder()
                .WithUrl(url.TrimEnd('/') + "/" + hubName.TrimStart('/'))
                .Build();
            return new HubConnectionAdapter(hubConnection);
        }

        private class HubConnectionAdapter : IConnection, IDisposable
        {
            private readonly HubConnection _hubConnection;

            public HubConnectionAdapter(HubConnection hubConnection) => _hubConnection = hubConnection;

            public string ConnectionId => _hubConnection.ConnectionId;

            public ConnectionState State
            {
                get
                {
                    switch (_hubConnection.State)
                    {
                        case HubConnectionState.Connected:
                            return ConnectionState.Connected;
                        case HubConnectionState.Disconnected:
                            return ConnectionState.Disconnected;
                        default:
                            return ConnectionState.Connecting;
                    }
                }
            }

            public event Func<Exception, Task> Closed
            {
                add => _hubConnection.Closed += value;
                remove => _hubConnection.Closed -= value;
            }

            public Task StartAsync() => _hubConnection.StartAsync();

            public Task StopAsync() => _hubConnection.StopAsync();

            public Task SendAsync(string methodName, object[] args) => _hubConnection.SendCoreAsync(methodName, args);

            public IDisposable On(string methodName, Type[] parameterTypes, Func<object[], Task> handler)
            {
                return _hubConnection.On(methodName, parameterTypes, (args, state) => handler(args), null);
            }

            public void Dispose() => _hubConnection.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
