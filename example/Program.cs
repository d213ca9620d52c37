// The library's example: does a Unity game's part. Arguments: the server url, the hub name and one or
// more event names, one connection each. Each typed line "eventName text" is sent to the hub's
// Publish; the line "quit" quits as Unity does, and the end of input disposes the handler and exits.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Sellerix.SignalR;
using Sellerix.SignalR.Configuration;
using Sellerix.SignalR.Configuration.Editor;

namespace Sellerix.Protocol.Http.Client.EventsHandling.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With fewer than three arguments there is no event name, so no connection could be
            // configured; exit code 2 marks a usage error, against 0 after a normal run.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: <server url> <hub name> <event name>...");
                return 2;
            }

            // The using declaration disposes the logger factory only when Main returns, which is
            // after mainLoop.Run has ended.
            using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole());
            var mainLoop = new MainLoop();
            // This must come before CreateBoundedToCurrentThread, so that the handler is created
            // while MainLoop is the current context;
            // BoundedToCurrentThreadWithoutContextHandlesEventsAtOnce shows that without a
            // context, events go to HandleEvent at once.
            SynchronizationContext.SetSynchronizationContext(mainLoop);

            // Each event name becomes its own entry with the same url and hub; for example, the
            // arguments "url hub A B" give two entries, for A and for B.
            var configuration = new SignalRConfiguration
            {
                Connections = args.Skip(2)
                    .Select(eventName => new SignalRConfigurionDetails { Url = args[0], HubName = args[1], EventName = eventName })
                    .ToArray()
            };
            // The factory ignores its details argument, and each call builds a new
            // ConnectionHandler with its own HubConnectionFactory.
            var handler = HttpEventsHandler.CreateBoundedToCurrentThread(
                configuration,
                details => new ConnectionHandler(new HubConnectionFactory(), loggerFactory.CreateLogger<ConnectionHandler>()),
                new ConsoleEventClient(),
                loggerFactory.CreateLogger<HttpEventsHandler>());

            // Both variables are read and written only inside callbacks posted to mainLoop, so
            // only the thread running Run touches them and they need no locking.
            var quitting = false;
            var closedAfterQuit = 0;
            // The startup work is posted rather than run here, so that the awaits inside it resume
            // on the loop thread through MainLoop; it starts only once Run is called at the end of
            // Main.
            mainLoop.Post(async _ =>
            {
                try
                {
                    // A failed connect is only printed, and the loop below still goes through
                    // whatever ConnectionHandlers holds;
                    // FailedConnectGoesToTheCallerAndLeavesTheConnectionDisconnected shows that a
                    // failed connection stays listed.
                    await handler.ConnectAsync();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Connect failed: {e.Message}");
                }

                // The event name comes from Connections at the same index, so the labels are right
                // only while ConnectionHandlers keeps the configuration's order.
                for (var index = 0; index < handler.ConnectionHandlers.Count; index++)
                {
                    var connection = handler.ConnectionHandlers[index];
                    var eventName = configuration.Connections[index].EventName;
                    Console.WriteLine($"{eventName}: connection {connection.ConnectionId} {connection.ConnectionState}");
                    // eventName is declared inside the loop body, so each connection's handlers
                    // capture their own name.
                    connection.Reconnecting += c => Console.WriteLine($"{eventName}: Reconnecting {c.ConnectionId}");
                    connection.Reconnected += c => Console.WriteLine($"{eventName}: Reconnected {c.ConnectionId}");
                    connection.Closed += c =>
                    {
                        // The counting is posted so that it runs on the loop thread beside the
                        // other uses of quitting and closedAfterQuit, whatever thread raises
                        // Closed.
                        Console.WriteLine($"{eventName}: Closed {c.ConnectionId}");
                        // After quit, the program exits once every connection is closed.
                        mainLoop.Post(__ =>
                        {
                            // Closes that happen before quit are not counted, because quitting is
                            // still false; with two event names, the second Closed after quit
                            // posts Complete.
                            if (quitting && ++closedAfterQuit == handler.ConnectionHandlers.Count)
                            {
                                mainLoop.Complete();
                            }
                        }, null);
                    };
                }

                // Console.ReadLine blocks, so input is read on a thread of its own and each line
                // is posted to the loop; IsBackground keeps this thread from holding the process
                // open after Main returns.
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null && line != "quit")
                    {
                        // The lambda would otherwise capture line itself, which the while
                        // condition reassigns, so a posted Send could read a later line or null.
                        var typed = line;
                        mainLoop.Post(__ => Send(handler, typed), null);
                    }

                    // ReadLine gives null at the end of input. Dispose is posted before Complete's
                    // marker, so Run runs Dispose and only then returns.
                    if (line == null)
                    {
                        mainLoop.Post(__ => handler.Dispose(), null);
                        mainLoop.Complete();
                        return;
                    }

                    // Unity raises quitting on its main thread.
                    mainLoop.Post(__ =>
                    {
                        // The flag is set before Quit, so the Closed callbacks that Quit's
                        // stopping triggers are counted; Run goes on until every connection has
                        // closed.
                        quitting = true;
                        UnityEngine.Application.Quit();
                    }, null);
                }) { IsBackground = true }.Start();
            }, null);

            mainLoop.Run();
            return 0;
        }

        private static async void Send(HttpEventsHandler handler, string line)
        {
            // The line is split at its first space only: "A hello world" gives event "A" and text
            // "hello world", while "A" alone gives empty data.
            var parts = line.Split(' ', 2);
            try
            {
                // Every line goes out through the first connection whatever its event name; the
                // server's Publish sends the data to all clients as the named event, so the
                // connection subscribed to that name receives it.
                await ((ConnectionHandler)handler.ConnectionHandlers[0])
                    .SendAsync("Publish", parts[0], Encoding.UTF8.GetBytes(parts.Length > 1 ? parts[1] : string.Empty));
            }
            catch (InvalidOperationException e)
            {
                // SendBeforeConnectingThrows shows that SendAsync throws InvalidOperationException
                // on a connection that was never started, so a line typed after a failed connect
                // is reported here.
                Console.WriteLine(e.Message);
            }
        }
    }

    /// <summary>
    /// Runs posted callbacks in order on the thread that calls Run, as Unity's main thread does.
    /// </summary>
    public class MainLoop : SynchronizationContext
    {
        /// <summary>
        /// Post may add from any thread, while Take blocks the Run thread until a callback is
        /// queued.
        /// </summary>
        private readonly BlockingCollection<Action> _callbacks = new BlockingCollection<Action>();
        /// <summary>
        /// Only the callback that Complete posts writes this field, and it runs on Run's own
        /// thread, so the loop sees the change on its next check.
        /// </summary>
        private bool _completed;

        /// <summary>
        /// Post only queues the callback; nothing runs until Run takes it, in the order it was
        /// posted.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object state) => _callbacks.Add(() => callback(state));

        /// <summary>
        /// Run returns once the callbacks posted before this call have run.
        /// </summary>
        public void Complete() => Post(_ => _completed = true, null);

        public void Run()
        {
            // The flag is checked after each callback, so callbacks posted after Complete's marker
            // stay in the queue and never run.
            while (!_completed)
            {
                _callbacks.Take()();
            }
        }
    }

    public class ConsoleEventClient : IHttpEventClient
    {
        /// <summary>
        /// The event bytes are decoded as UTF-8 text; this is the path used when events are handled
        /// at once on the receiving thread.
        /// </summary>
        public void HandleEvent(byte[] eventData) => Console.WriteLine($"Event: {Encoding.UTF8.GetString(eventData)}");

        /// <summary>
        /// The same printing is deferred, and the returned action runs wherever the handler posts
        /// it, which is the MainLoop thread in this program.
        /// </summary>
        public Action GetEventHandlerAction(byte[] eventData) => () => HandleEvent(eventData);
    }
}
