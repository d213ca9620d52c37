/*
 * Checks argument validation: each factory method must throw ArgumentNullException naming the
 * parameter that was null, and ConnectAsync must refuse a configuration whose Connections was
 * never set.
 */
using System;
using Microsoft.Extensions.Logging.Abstractions;
using Sellerix.SignalR.Configuration;
using Sellerix.SignalR.Configuration.Editor;
using Xunit;
using static Sellerix.Protocol.Http.Client.EventsHandling.Tests.TestSupport;

namespace Sellerix.Protocol.Http.Client.EventsHandling.Tests
{
    public class ArgumentErrorsTests
    {
        [Fact]
        public void CreateMethodsRejectNullArguments()
        {
            var configuration = new SignalRConfiguration();
            var client = new RecordingClient();
            var logger = NullLogger<HttpEventsHandler>.Instance;

            // Both factories go through the same three checks; each call passes exactly one null,
            // so ParamName shows which check fired.
            foreach (var create in new Func<IConfiguration, Func<SignalRConfigurionDetails, ConnectionHandler>, IHttpEventClient, HttpEventsHandler>[]
                {
                    (c, f, e) => HttpEventsHandler.CreateUnbounded(c, f, e, logger),
                    (c, f, e) => HttpEventsHandler.CreateBoundedToCurrentThread(c, f, e, logger)
                })
            {
                Assert.Equal("configuration", Assert.Throws<ArgumentNullException>(() => create(null, ConnectionHandlerFactory, client)).ParamName);
                Assert.Equal("connectionHandlerFactory", Assert.Throws<ArgumentNullException>(() => create(configuration, null, client)).ParamName);
                Assert.Equal("httpEventClient", Assert.Throws<ArgumentNullException>(() => create(configuration, ConnectionHandlerFactory, null)).ParamName);
            }
        }

        [Fact]
        public void ConnectAsyncRejectsConfigurationWithoutConnections()
        {
            // A new SignalRConfiguration leaves Connections null, yet creating the handler
            // succeeds, so only ConnectAsync can raise the error.
            var handler = HttpEventsHandler.CreateUnbounded(
                new SignalRConfiguration(), ConnectionHandlerFactory, new RecordingClient(), NullLogger<HttpEventsHandler>.Instance);

            // Assert.Throws is synchronous, so the exception must come from the ConnectAsync call
            // itself and not from a faulted task; the discard leaves the task unawaited.
            var exception = Assert.Throws<ArgumentNullException>(() => { _ = handler.ConnectAsync(); });

            Assert.Equal("_configuration", exception.ParamName);
            Assert.Contains("missing connections list", exception.Message);
        }
    }
}
