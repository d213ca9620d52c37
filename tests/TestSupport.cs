/*
 * Helpers for the tests: a server process that can be stopped and restarted on a fixed url, a
 * client that records how each event arrived, and builders that wire configurations and
 * ConnectionHandlers into HttpEventsHandler. Publishing always goes through the first connection,
 * and the server sends the data to every client. Waiting is done by polling a condition, and the
 * example's MainLoop runs on a thread of its own to play Unity's main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Sellerix.Protocol.Http.Client.EventsHandling.Example;
using Sellerix.SignalR;
using Sellerix.SignalR.Configuration;
using Sellerix.SignalR.Configuration.Editor;

namespace Sellerix.Protocol.Http.Client.EventsHandling.Tests
{
    /// <summary>
    /// Runs the stand-in event server (stubs/EventServer) as its own process on a free 127.0.0.1 port.
    /// </summary>
    public sealed class EventServerProcess : IDisposable
    {
        private Process _process;

        public EventServerProcess()
        {
            // Port 0 makes the system pick a free port; the listener is stopped at once so that
            // the server process can bind the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The url is fixed here, so Start after Stop brings the server back at the same
            // address.
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            Start();
        }

        public string Url { get; }

        public void Start()
        {
            // The server dll is looked for in the test output directory, and it logs only
            // warnings.
            _process = Process.Start("dotnet", new[]
            {
                Path.Combine(AppContext.BaseDirectory, "EventServer.dll"), "--urls", Url, "--Logging:LogLevel:Default", "Warning"
            });
            var uri = new Uri(Url);
            // The connect is retried every 100 ms; once attempt reaches 300, about 30 s in, the
            // filter no longer matches and the SocketException propagates.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient(uri.Host, uri.Port).Dispose();
                    return;
                }
                catch (SocketException) when (attempt < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Stop()
        {
            // WaitForExit makes sure the process is gone before Stop returns, so a following Start
            // can bind the same port.
            _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose() => Stop();
    }

    public class RecordingClient : IHttpEventClient
    {
        /// <summary>
        /// Both queues are concurrent because events are recorded on connection or loop threads
        /// while the test thread polls them.
        /// </summary>
        public ConcurrentQueue<byte[]> Handled { get; } = new ConcurrentQueue<byte[]>();
        public ConcurrentQueue<int> PostedActionThreadIds { get; } = new ConcurrentQueue<int>();

        public void HandleEvent(byte[] eventData) => Handled.Enqueue(eventData);

        /// <summary>
        /// The action records only the id of the thread it runs on and ignores the event data,
        /// which is how the bounded tests check the thread.
        /// </summary>
        public Action GetEventHandlerAction(byte[] eventData) =>
            () => PostedActionThreadIds.Enqueue(Environment.CurrentManagedThreadId);
    }

    public static class TestSupport
    {
        /// <summary>
        /// details is ignored, and each call gets a new ConnectionHandler with its own
        /// HubConnectionFactory.
        /// </summary>
        public static readonly Func<SignalRConfigurionDetails, ConnectionHandler> ConnectionHandlerFactory =
            details => new ConnectionHandler(new HubConnectionFactory(), NullLogger<ConnectionHandler>.Instance);

        /// <summary>
        /// The hub name "events" matches the path the server maps, and each event name becomes one
        /// connection.
        /// </summary>
        public static IConfiguration Configuration(string url, params string[] eventNames) => new SignalRConfiguration
        {
            Connections = eventNames
                .Select(eventName => new SignalRConfigurionDetails { Url = url, HubName = "events", EventName = eventName })
                .ToArray()
        };

        public static HttpEventsHandler CreateUnbounded(string url, IHttpEventClient client, params string[] eventNames) =>
            HttpEventsHandler.CreateUnbounded(Configuration(url, eventNames), ConnectionHandlerFactory, client, NullLogger<HttpEventsHandler>.Instance);

        /// <summary>
        /// The cast is needed because SendAsync is called on ConnectionHandler.
        /// </summary>
        public static Task Publish(this HttpEventsHandler handler, string eventName, params byte[] data) =>
            ((ConnectionHandler)handler.ConnectionHandlers[0]).SendAsync("Publish", eventName, data);

        public static async Task WaitUntil(Func<bool> condition)
        {
            // The condition is checked before each delay, so one that already holds returns at
            // once; 300 waits of 50 ms give the 15 s in the message.
            for (var attempt = 0; !condition(); attempt++)
            {
                if (attempt == 300)
                {
                    throw new TimeoutException("The condition was not met in 15 s");
                }
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Starts the example's MainLoop on a thread of its own, as Unity's main thread.
        /// </summary>
        public static MainLoop StartMainLoop(out Thread thread)
        {
            var loop = new MainLoop();
            thread = new Thread(() =>
            {
                // The context is set on the loop thread itself, so code run there through RunOn
                // finds MainLoop as its current context.
                SynchronizationContext.SetSynchronizationContext(loop);
                loop.Run();
            })
            { IsBackground = true };
            thread.Start();
            return loop;
        }

        public static Task<T> RunOn<T>(this MainLoop loop, Func<T> function)
        {
            // RunContinuationsAsynchronously keeps the awaiting test code from running inside the
            // loop's callback when SetResult is called, so the loop does not stay blocked by that
            // code.
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            loop.Post(_ => result.SetResult(function()), null);
            return result.Task;
        }
    }
}
