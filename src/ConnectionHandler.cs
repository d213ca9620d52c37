/*
 * Keeps one live hub connection carrying a single event subscription, and re-establishes it
 * whenever it closes while the handler has not been stopped. Connecting and stopping both run
 * under a one-slot semaphore, so only one of them changes the active connection at a time. The
 * volatile internal state lets a stop cancel later reconnect attempts. Each started connection
 * gets a Closed handler that calls the private connect again with reconnecting set until a
 * connection is connected or connecting, or the handler is stopped. The three events report
 * reconnect start, reconnect success and an explicit stop.
 */
using Sellerix.SignalR.Abstractions;
using Sellerix.SignalR.Extension;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.Protocol.Http.Client.EventsHandling
{
    public class ConnectionHandler : IDisposable, IConnectionHandlerState
    {
        private readonly IConnectionFactory _connectionFactory;
        private readonly ILogger<ConnectionHandler> _logger;

        /// <summary>
        /// Read without taking the lock by the Closed handler and by connect attempts; volatile so
        /// each read sees the latest write. Only StopConnectionAsync sets it to Stoped.
        /// </summary>
        private volatile InternalState _internalState = InternalState.Connecting;

        private IConnection _activeConnection;

        /// <summary>
        /// One slot, so connect and stop never overlap.
        /// </summary>
        private SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public string ConnectionId => _activeConnection?.ConnectionId ?? string.Empty;

        /// <summary>
        /// Reports Disconnected while no connection is active; the reconnect loop relies on this to
        /// keep retrying.
        /// </summary>
        public ConnectionState ConnectionState => _activeConnection?.State ?? ConnectionState.Disconnected;

        public ConnectionHandler(IConnectionFactory factory, ILogger<ConnectionHandler> logger)
        {
            _connectionFactory = factory ?? throw new ArgumentNullException(nameof(factory));
            // Unlike the factory, the logger is not null-checked.
            _logger = logger;
        }

        /// <summary>
        /// Must register all actions before connect to hub.
        /// </summary>
        /// <returns>Task</returns>
        public Task ConnectAndSubscribeHubEvent<T>(string url, string hubName, string eventName, Action<T> action)
        {
            // A later call replaces the current connection, so only the most recent event
            // subscription stays live.
            return ConnectAndSubscribeHubEvent<T>(url, hubName, eventName, action, reconnecting: false);
        }

        private async Task ConnectAndSubscribeHubEvent<T>(string url, string hubName, string eventName, Action<T> action, bool reconnecting)
        {
            await _lock.WaitAsync();
            try
            {
                if (_activeConnection != null)
                {
                    // The previous connection is stopped and disposed first, so at most one
                    // connection is held at a time.
                    await StopConnectionUnsafeAsync();
                }

                // A reconnect that comes after StopConnectionAsync does not connect again.
                if (reconnecting && _internalState == InternalState.Stoped)
                {
                    return; // Cancelled
                }

                _internalState = reconnecting ? InternalState.Reconnecting : InternalState.Connecting;

                _logger.LogInformation("Starting Connection");
                IConnection connection = _connectionFactory.CreateConnection(url, hubName);

                // The handler is attached before StartAsync, so it is in place for the first
                // message.
                connection.On(eventName, action);

                try
                {
                    await connection.StartAsync();
                }
                catch
                {
                    // A connection that failed to start is disposed, so each failed attempt
                    // leaves none behind.
                    (connection as IDisposable)?.Dispose();
                    throw;
                }

                if (_internalState == InternalState.Stoped)
                {
                    await connection.StopAsync();
                    return; // Cancelled
                }

                // The lambda captures url, hubName, eventName and action, so every reconnect
                // restores the same subscription. It is attached only after a successful start, so
                // a failed start never triggers this loop.
                connection.Closed += async (exception) =>
                {
                    if (_internalState == InternalState.Stoped)
                    {
                        _logger.LogInformation("Connection was stoped. No reconnect attempt needed");
                        return;
                    }
                    if (exception == null)
                    {
                        _logger.LogInformation("Connection Closed without exception. Starting reconnect");
                    }
                    else
                    {
                        _logger.LogError($"Connection Closed with exception. Starting reconnect. Exception:\n{exception}");
                    }

                    Reconnecting?.Invoke(this);

                    // Retries every 500 ms with no limit until a connect succeeds or the handler is
                    // stopped; the next pass then sees Connected or Stoped and leaves the loop.
                    while (true)
                    {
                        try
                        {
                            if (_internalState == InternalState.Stoped ||
                                ConnectionState == ConnectionState.Connected || ConnectionState == ConnectionState.Connecting)
                            {
                                break;
                            }

                            // A failed attempt throws out of the call below after the outer catch
                            // has set Disconnected; it is then logged and retried after the delay.
                            await ConnectAndSubscribeHubEvent<T>(url, hubName, eventName, action, reconnecting: true);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError($"Exception while trying to reconnect wait and try to reconnect:\n{e}");
                            await TaskHelper.Delay(TimeSpan.FromMilliseconds(500));
                        }
                    }
                };
                // Published only after a successful start, so SendAsync rejects calls until then.
                _activeConnection = connection;
                _logger.LogInformation("Connection established");

                if (reconnecting)
                {
                    // Only the reconnect path raises Reconnected; the public connect path never
                    // does.
                    Reconnected?.Invoke(this);
                }
            }
            catch
            {
                // Any failure, including one while stopping the old connection, marks the handler
                // Disconnected and rethrows. The finally still releases the lock.
                _internalState = InternalState.Disconnected;
                throw;
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task SendAsync(string methodName, params object[] args)
        {
            // This method does not take the lock; it checks the state, and a send failure is only
            // logged, not rethrown, so callers cannot detect it.
            if (_activeConnection == null || ConnectionState != ConnectionState.Connected)
            {
                throw new InvalidOperationException("Connection is not connected");
            }

            try
            {
                await _activeConnection.SendAsync(methodName, args);
            }
            catch (Exception e)
            {
                _logger.LogError($"Exception while trying to send async:\n{e}");
            }
        }

        public async Task StopConnectionAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // Clearing the field before setting Stoped makes ConnectionState report
                // Disconnected. Setting Stoped before StopAsync means any Closed handler this stop
                // raises returns without reconnecting.
                IConnection connection = Interlocked.Exchange(ref _activeConnection, null);
                _internalState = InternalState.Stoped;
                if (connection != null)
                {
                    await connection.StopAsync();
                    (connection as IDisposable)?.Dispose();
                }
                // Raised even when no connection was active.
                Closed?.Invoke(this);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// The caller must already hold _lock. Unlike StopConnectionAsync, this leaves
        /// _internalState unchanged.
        /// </summary>
        private async Task StopConnectionUnsafeAsync()
        {
            IConnection connection = Interlocked.Exchange(ref _activeConnection, null);
            if (connection != null)
            {
                await connection.StopAsync();
                (connection as IDisposable)?.Dispose();
            }
        }

        public void Dispose()
        {
            // Does not wait for the stop to finish; a fault is only logged through the
            // continuation.
            StopConnectionAsync().ContinueWith(t =>
            {
                _logger.LogError($"Exception while disposing connection {t.Exception}");
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskHelper.DefaultScheduler);
        }


        /// <summary>
        /// Raised from the Closed handler before the first reconnect attempt.
        /// </summary>
        public event Action<ConnectionHandler> Reconnecting;
        public event Action<ConnectionHandler> Reconnected;
        /// <summary>
        /// Raised only by StopConnectionAsync, not when a connection drops.
        /// </summary>
        public event Action<ConnectionHandler> Closed;

        public enum InternalState
        {
            Connecting,
            Connected,
            Stoped,
            Disconnected,
            Reconnecting
        }
    }
}
