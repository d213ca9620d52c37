/*
 * Opens one SignalR connection per configured endpoint and subscribes each to a byte-array event
 * whose payloads go to an event executor. The executor is picked by the static factories: one
 * posts each event's handler action to the synchronization context that was current at creation,
 * and the other calls the event client directly. ConnectAsync fills the shared handler array that
 * ConnectionHandlers exposes. StopConnectionAsync, the quitting callback and Dispose read that
 * array to stop the connections. The quitting hook is registered in the constructor and removed on
 * quitting or on Dispose.
 */
using Microsoft.Extensions.Logging;
using Sellerix.SignalR.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sellerix.SignalR.Abstractions;
using Sellerix.SignalR.Configuration.Editor;

namespace Sellerix.Protocol.Http.Client.EventsHandling
{
    public class HttpEventsHandler : IDisposable
    {
        /// <summary>
        /// Called once per configuration entry in ConnectAsync, and its result is stored at that
        /// entry's index.
        /// </summary>
        private readonly Func<SignalRConfigurionDetails, ConnectionHandler> _connectionHandlerFactory;

        private readonly IConfiguration _configuration;
        private readonly IHttpEventExecutor _httpEventExecutor;
        private readonly ILogger<HttpEventsHandler> _logger;
        /// <summary>
        /// Null until ConnectAsync's background task allocates it, and set back to null by Dispose;
        /// a slot stays null until its factory call returns.
        /// </summary>
        private ConnectionHandler[] _connectionHandlers;

        /// <summary>
        /// Slots can still be null while connecting, and the list is empty before the background
        /// task of ConnectAsync has run.
        /// </summary>
        public IReadOnlyList<IConnectionHandlerState> ConnectionHandlers
            => _connectionHandlers ?? Array.Empty<IConnectionHandlerState>();

        internal HttpEventsHandler(
            IConfiguration configuration,
            Func<SignalRConfigurionDetails, ConnectionHandler> connectionHandlerFactory,
            IHttpEventExecutor httpEventExecutor,
            ILogger<HttpEventsHandler> logger)
        {
            _configuration = configuration;
            _httpEventExecutor = httpEventExecutor;
            _connectionHandlerFactory = connectionHandlerFactory;
            _logger = logger;
            // Does nothing when the Unity application type is not found at runtime.
            UnityEngineApplicationWrapper.AddQuittingHandler(OnQuiting);
        }

        public Task ConnectAsync()
        {
            var connections = _configuration.Connections;
            // A null list throws synchronously, before any work is queued.
            if (connections == null)
            {
                throw new ArgumentNullException(
                    nameof(_configuration),
                    $"Can't use {_configuration} because of missing connections list in it");
            }

            // An empty list only logs; the task below still runs and leaves a zero-length array.
            if (connections.Length == 0)
            {
                _logger.LogWarning("[HttpEventsHandler] No connections configurations. Nothing to do");
            }

            return Task.Run(async () =>
            {
                // The array is created inside the task, so ConnectionHandlers can still be empty
                // right after ConnectAsync returns.
                _connectionHandlers = new ConnectionHandler[connections.Length];
                // Select's index keeps each handler at its configuration's position. All connects
                // run concurrently, and if one fails the task faults after all have finished, with
                // the other handlers still stored.
                await Task.WhenAll(connections.Select(async (details, index) =>
                {
                    var connectionHandler = _connectionHandlerFactory(details);
                    _connectionHandlers[index] = connectionHandler;
                    await connectionHandler.ConnectAndSubscribeHubEvent<byte[]>(
                        details.Url,
                        details.HubName,
                        details.EventName,
                        _httpEventExecutor.HandleEvent);
                }));
            });
        }

        public async Task StopConnectionAsync()
        {
            if (_connectionHandlers == null || _connectionHandlers.Length == 0)
            {
                return;
            }

            // Stops every handler in parallel, skipping slots that no factory call filled; if any
            // stop fails, the returned task faults after all of them finish.
            await Task.WhenAll(_connectionHandlers.Select(connectionHandler => connectionHandler?.StopConnectionAsync() ?? Task.CompletedTask));
        }

        private void OnQuiting()
        {
            // Unhooking first means the callback runs at most once per registration.
            UnityEngineApplicationWrapper.RemoveQuittingHandler(OnQuiting);
            // The continuation runs only on failure and logs on the synchronization context that
            // is current when quitting fires.
            StopConnectionAsync().ContinueWith(t =>
            {
                if (t.Exception != null) _logger.LogError(t.Exception.ToString());
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void Dispose()
        {
            // Unhooks quitting so the application shutdown no longer reaches this instance.
            UnityEngineApplicationWrapper.RemoveQuittingHandler(OnQuiting);
            if (_connectionHandlers == null || _connectionHandlers.Length == 0)
            {
                return;
            }

            // Each stop is started without being awaited, and that handler is then disposed at
            // once.
            Array.ForEach(_connectionHandlers, connectionHandler =>
            {
                connectionHandler?.StopConnectionAsync();
                connectionHandler?.Dispose();
            });
            // Clearing the field makes later stop or dispose calls return early.
            _connectionHandlers = null;
        }

        public static HttpEventsHandler CreateBoundedToCurrentThread(
            IConfiguration configuration,
            Func<SignalRConfigurionDetails, ConnectionHandler> connectionHandlerFactory,
            IHttpEventClient httpEventClient,
            ILogger<HttpEventsHandler> logger)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (connectionHandlerFactory == null) throw new ArgumentNullException(nameof(connectionHandlerFactory));
            if (httpEventClient == null) throw new ArgumentNullException(nameof(httpEventClient));
            // With no context, or with only the base context, there is no single thread to marshal
            // to, so events are handled unbounded instead.
            if (SynchronizationContext.Current == null ||
                SynchronizationContext.Current.GetType() == typeof(SynchronizationContext))
            {
                return CreateUnbounded(configuration, connectionHandlerFactory, httpEventClient, logger);
            }

            // Captures the caller's context so that event actions run on the thread that created
            // this handler.
            return new HttpEventsHandler(
                configuration,
                connectionHandlerFactory,
                new SingleThreadEventExecutor(SynchronizationContext.Current, httpEventClient),
                logger);
        }

        public static HttpEventsHandler CreateUnbounded(IConfiguration configuration,
            Func<SignalRConfigurionDetails, ConnectionHandler> connectionHandlerFactory,
            IHttpEventClient httpEventClient, ILogger<HttpEventsHandler> logger)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (connectionHandlerFactory == null) throw new ArgumentNullException(nameof(connectionHandlerFactory));
            if (httpEventClient == null) throw new ArgumentNullException(nameof(httpEventClient));

            return new HttpEventsHandler(configuration, connectionHandlerFactory,
                new UnboundedEventExecutor(httpEventClient), logger);
        }
    }

    internal interface IHttpEventExecutor
    {
        void HandleEvent(byte[] eventData);
    }

    internal class TaskHelper
    {
        public static Task Delay(TimeSpan delay) => Task.Delay(delay);

        public static TaskScheduler DefaultScheduler => TaskScheduler.Default;
    }

    internal class SingleThreadEventExecutor : IHttpEventExecutor
    {
        private readonly SynchronizationContext _synchronizationContext;
        private readonly IHttpEventClient _eventClient;
        private readonly SendOrPostCallback _sendOrPostCallback;

        public SingleThreadEventExecutor(SynchronizationContext synchronizationContext, IHttpEventClient eventClient)
        {
            _eventClient = eventClient;
            // One cached callback serves every Post by invoking the Action passed as its state.
            _sendOrPostCallback = state => ((Action)state)();
            _synchronizationContext = synchronizationContext;
        }

        public void HandleEvent(byte[] eventData)
        {
            // The action is resolved on the thread that raised the event; only its invocation is
            // posted, asynchronously, to the captured context.
            var eventHandlerAction = _eventClient.GetEventHandlerAction(eventData);
            _synchronizationContext.Post(_sendOrPostCallback, eventHandlerAction);
        }
    }

    public class UnboundedEventExecutor : IHttpEventExecutor
    {
        private readonly IHttpEventClient _eventClient;

        public UnboundedEventExecutor(IHttpEventClient eventClient) => _eventClient = eventClient;

        /// <summary>
        /// Runs directly on whatever thread the connection raises the event from.
        /// </summary>
        public void HandleEvent(byte[] eventData) => _eventClient.HandleEvent(eventData);
    }
}
