/*
 * Integration tests that run against a real SignalR server process, which EventServerProcess
 * starts and which the class shares as an xUnit fixture. Events are published through the first
 * connection, the server sends them to every client, and RecordingClient records whether each
 * event reached HandleEvent or a posted action, and on which thread. The tests cover routing by
 * subscription, the bounded and unbounded ways of delivering, connect failures, reconnecting after
 * the server restarts, stopping and disposing.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Sellerix.SignalR;
using Sellerix.SignalR.Abstractions;
using Xunit;
using static Sellerix.Protocol.Http.Client.EventsHandling.Tests.TestSupport;

namespace Sellerix.Protocol.Http.Client.EventsHandling.Tests
{
    /// <summary>
    /// One server serves the whole class, so a test that kills its server starts its own instead.
    /// </summary>
    public class ConnectionTests : IClassFixture<EventServerProcess>
    {
        private readonly EventServerProcess _server;

        public ConnectionTests(EventServerProcess server) => _server = server;

        [Fact]
        public async Task EachEventReachesTheClientOnlyThroughTheConnectionSubscribedToIt()
        {
            var client = new RecordingClient();
            using var handler = CreateUnbounded(_server.Url, client, "A", "B");
            await handler.ConnectAsync();

            // Both events go out through connection 0, and the server sends each of them to both
            // connections.
            await handler.Publish("A", 1, 2);
            await handler.Publish("B", 3);

            // Both connections get both messages in order, so a wrong subscription would be
            // counted before the second event.
            await WaitUntil(() => client.Handled.Count >= 2);
            // Ordering by the first byte makes the check independent of arrival order; a misrouted
            // event would put a duplicate into the first two entries, and the expected {1, 2}, {3}
            // would then fail.
            Assert.Equal(new[] { new byte[] { 1, 2 }, new byte[] { 3 } }, client.Handled.OrderBy(data => data[0]));
        }

        [Fact]
        public async Task BoundedToCurrentThreadRunsEventsOnTheCallersThread()
        {
            var client = new RecordingClient();
            var loop = StartMainLoop(out var loopThread);
            // Creating the handler through RunOn runs the factory on the loop thread, where
            // MainLoop is the current context.
            using var handler = await loop.RunOn(() => HttpEventsHandler.CreateBoundedToCurrentThread(
                Configuration(_server.Url, "A"), ConnectionHandlerFactory, client, NullLogger<HttpEventsHandler>.Instance));
            await handler.ConnectAsync();

            await handler.Publish("A", 1);
            await handler.Publish("A", 2);

            // Each posted action records the id of the thread it ran on, so both must match the
            // loop thread.
            await WaitUntil(() => client.PostedActionThreadIds.Count == 2);
            Assert.All(client.PostedActionThreadIds, id => Assert.Equal(loopThread.ManagedThreadId, id));
            // Events posted to the context go through GetEventHandlerAction, so HandleEvent must
            // never have been called.
            Assert.Empty(client.Handled);
            // Complete lets Run return, so the background loop thread ends.
            loop.Complete();
        }

        [Fact]
        public async Task BoundedToCurrentThreadWithoutContextHandlesEventsAtOnce()
        {
            var client = new RecordingClient();
            // A thread-pool thread from Task.Run has no SynchronizationContext, so there is
            // nothing to post to.
            using var handler = await Task.Run(() => HttpEventsHandler.CreateBoundedToCurrentThread(
                Configuration(_server.Url, "A"), ConnectionHandlerFactory, client, NullLogger<HttpEventsHandler>.Instance));
            await handler.ConnectAsync();

            await handler.Publish("A", 1);

            await WaitUntil(() => client.Handled.Count == 1);
            Assert.Empty(client.PostedActionThreadIds);
        }

        [Fact]
        public async Task ConnectionHandlersListEachConnectionOnceConnected()
        {
            using var handler = CreateUnbounded(_server.Url, new RecordingClient(), "A", "B");
            // Connection handlers appear only through ConnectAsync, so the list starts empty.
            Assert.Empty(handler.ConnectionHandlers);

            await handler.ConnectAsync();

            Assert.Equal(2, handler.ConnectionHandlers.Count);
            Assert.All(handler.ConnectionHandlers, connection =>
            {
                Assert.Equal(ConnectionState.Connected, connection.ConnectionState);
                // The server assigns the connection id during connecting, so a connected handler
                // has a non-empty id.
                Assert.NotEmpty(connection.ConnectionId);
            });
        }

        [Fact]
        public async Task FailedConnectGoesToTheCallerAndLeavesTheConnectionDisconnected()
        {
            // "/missing" shifts the hub path to one the server does not map, so the connect
            // request fails with HttpRequestException.
            using var handler = CreateUnbounded(_server.Url + "/missing", new RecordingClient(), "A");

            await Assert.ThrowsAsync<HttpRequestException>(() => handler.ConnectAsync());

            // The failed connection stays in the list, in the Disconnected state.
            Assert.Equal(ConnectionState.Disconnected, handler.ConnectionHandlers.Single().ConnectionState);
        }

        [Fact]
        public async Task SendBeforeConnectingThrows()
        {
            // The handler is built directly and never connected, so SendAsync has no started
            // connection to use.
            var connectionHandler = new ConnectionHandler(new HubConnectionFactory(), NullLogger<ConnectionHandler>.Instance);

            await Assert.ThrowsAsync<InvalidOperationException>(() => connectionHandler.SendAsync("Publish", "A", new byte[0]));
        }

        [Fact]
        public async Task ReconnectsWhenTheServerComesBack()
        {
            // This test kills its server, so it uses its own server rather than the shared
            // fixture.
            using var server = new EventServerProcess();
            var client = new RecordingClient();
            using var handler = CreateUnbounded(server.Url, client, "A", "B");
            await handler.ConnectAsync();
            var raised = new ConcurrentQueue<string>();
            handler.ConnectionHandlers[0].Reconnecting += _ => raised.Enqueue("Reconnecting");
            handler.ConnectionHandlers[0].Reconnected += _ => raised.Enqueue("Reconnected");
            // The second connection checks that a stop during reconnecting is kept.
            var stopped = (ConnectionHandler)handler.ConnectionHandlers[1];
            var raisedByStopped = new ConcurrentQueue<string>();
            stopped.Reconnecting += _ => raisedByStopped.Enqueue("Reconnecting");
            stopped.Reconnected += _ => raisedByStopped.Enqueue("Reconnected");

            server.Stop();
            // Once the server dies, each connection raises Reconnecting once.
            await WaitUntil(() => raised.Count == 1 && raisedByStopped.Count == 1);
            // A connection stopped while its reconnect loop retries must stay stopped.
            await stopped.StopConnectionAsync();
            // Start reuses the same Url, which the constructor fixed, so the retrying connections
            // can find the server again.
            server.Start();
            // A count of two means connection 0 has also raised Reconnected.
            await WaitUntil(() => raised.Count == 2);
            // Publish sends through connection 0, the one that has reconnected.
            await handler.Publish("A", 1);

            Assert.Equal(new[] { "Reconnecting", "Reconnected" }, raised);
            await WaitUntil(() => client.Handled.Count == 1);
            // Both loops retry every 500 ms, so a wrong reconnect would have happened by now.
            await Task.Delay(1000);
            // The stopped connection raised only Reconnecting, with no Reconnected after the
            // server came back.
            Assert.Equal(new[] { "Reconnecting" }, raisedByStopped);
            Assert.Equal(ConnectionState.Disconnected, stopped.ConnectionState);
        }

        [Fact]
        public async Task StopClosesEachConnectionWithoutReconnecting()
        {
            using var handler = CreateUnbounded(_server.Url, new RecordingClient(), "A", "B");
            await handler.ConnectAsync();
            var raised = new ConcurrentQueue<string>();
            foreach (var connection in handler.ConnectionHandlers)
            {
                connection.Closed += _ => raised.Enqueue("Closed");
                connection.Reconnecting += _ => raised.Enqueue("Reconnecting");
            }

            await handler.StopConnectionAsync();
            // A reconnect would have started and connected within this time.
            await Task.Delay(1000);

            // Each of the two connections raised Closed exactly once and never raised
            // Reconnecting.
            Assert.Equal(new[] { "Closed", "Closed" }, raised);
            Assert.All(handler.ConnectionHandlers, connection => Assert.Equal(ConnectionState.Disconnected, connection.ConnectionState));
        }

        [Fact]
        public async Task DisposeEmptiesConnectionHandlersAndStopsTheConnections()
        {
            var handler = CreateUnbounded(_server.Url, new RecordingClient(), "A", "B");
            await handler.ConnectAsync();
            // The list is copied before Dispose, because Dispose empties ConnectionHandlers.
            var connections = handler.ConnectionHandlers.ToArray();
            var closed = 0;
            foreach (var connection in connections)
            {
                connection.Closed += _ => Interlocked.Increment(ref closed);
            }

            // The list is empty as soon as Dispose returns, but Closed can arrive later, hence the
            // WaitUntil below.
            handler.Dispose();

            Assert.Empty(handler.ConnectionHandlers);
            await WaitUntil(() => closed >= connections.Length);
            Assert.All(connections, connection => Assert.Equal(ConnectionState.Disconnected, connection.ConnectionState));
        }
    }
}
