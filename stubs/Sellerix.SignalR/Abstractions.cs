// Stands in for the unpublished Sellerix.SignalR library: only the members that this project calls.
using System;
using System.Threading.Tasks;

namespace Sellerix.SignalR.Abstractions
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }

    public interface IConnection
    {
        string ConnectionId { get; }
        ConnectionState State { get; }
        event Func<Exception, Task> Closed;
        Task StartAsync();
        Task StopAsync();
        Task SendAsync(string methodName, object[] args);
        IDisposable On(string methodName, Type[] parameterTypes, Func<object[], Task> handler);
    }

    public interface IConnectionFactory
    {
        IConnection CreateConnection(string url, string hubName);
    }
}
