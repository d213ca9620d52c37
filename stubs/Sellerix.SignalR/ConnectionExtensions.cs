// Stands in for the unpublished Sellerix.SignalR library: only the members that this project calls.
using System;
using System.Threading.Tasks;
using Sellerix.SignalR.Abstractions;

namespace Sellerix.SignalR.Extension
{
    public static class ConnectionExtensions
    {
        public static IDisposable On<T>(this IConnection connection, string eventName, Action<T> handler)
        {
            return connection.On(eventName, new[] { typeof(T) }, args =>
            {
                handler((T)args[0]);
                return Task.CompletedTask;
            });
        }
    }
}
