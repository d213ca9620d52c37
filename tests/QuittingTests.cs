/*
 * Checks that raising Unity's quitting event stops each of a handler's connections once, and that
 * a second Quit after both are closed adds no Closed. Quit is posted to a MainLoop thread, as
 * Unity raises it on its main thread.
 */
using System.Threading;
using System.Threading.Tasks;
using Sellerix.SignalR.Abstractions;
using UnityEngine;
using Xunit;
using static Sellerix.Protocol.Http.Client.EventsHandling.Tests.TestSupport;

namespace Sellerix.Protocol.Http.Client.EventsHandling.Tests
{
    /// <summary>
    /// Every HttpEventsHandler registers with the static quitting event until a quit or its
    /// Dispose, so a quit here must not run beside the other tests.
    /// </summary>
    [CollectionDefinition(nameof(QuittingTests), DisableParallelization = true)]
    [Collection(nameof(QuittingTests))]
    public class QuittingTests
    {
        [Fact]
        public async Task QuittingStopsEachConnectionOnce()
        {
            using var server = new EventServerProcess();
            using var handler = CreateUnbounded(server.Url, new RecordingClient(), "A", "B");
            await handler.ConnectAsync();
            var closed = 0;
            foreach (var connection in handler.ConnectionHandlers)
            {
                connection.Closed += _ => Interlocked.Increment(ref closed);
            }
            var loop = StartMainLoop(out var loopThread);

            // The first Quit must close both connections, which the counter shows by reaching 2.
            loop.Post(_ => Application.Quit(), null);
            await WaitUntil(() => closed == 2);
            // The second Quit comes after both connections have closed, so the counter must stay
            // at 2.
            loop.Post(_ => Application.Quit(), null);
            // Complete's marker runs after the second Quit's callback, so Join waits until that
            // Quit has fully run before the asserts.
            loop.Complete();
            loopThread.Join();

            Assert.Equal(2, closed);
            Assert.All(handler.ConnectionHandlers, connection => Assert.Equal(ConnectionState.Disconnected, connection.ConnectionState));
        }
    }
}
