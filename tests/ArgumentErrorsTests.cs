using System;
using Microsoft.Extensions.Logging.Abstractions;
using Sellerix.SignalR;
using Sellerix.SignalR.Configuration;
using Sellerix.SignalR.Configuration.Editor;
using Xunit;

namespace Sellerix.Protocol.Http.Client.EventsHandling.Tests
{
    public class ArgumentErrorsTests
    {
        private static readonly Func<SignalRConfigurionDetails, ConnectionHandler> s_factory =
            details => new ConnectionHandler(new HubConnectionFactory(), NullLogger<ConnectionHandler>.Instance);

        [Fact]
        public void CreateMethodsRejectNullArguments()
        {
            var configuration = new SignalRConfiguration();
            var client = new NullClient();
            var logger = NullLogger<HttpEventsHandler>.Instance;

            foreach (var create in new Func<IConfiguration, Func<SignalRConfigurionDetails, ConnectionHandler>, IHttpEventClient, HttpEventsHandler>[]
                {
                    (c, f, e) => HttpEventsHandler.CreateUnbounded(c, f, e, logger),
                    (c, f, e) => HttpEventsHandler.CreateBoundedToCurrentThread(c, f, e, logger)
                })
            {
                Assert.Equal("configuration", Assert.Throws<ArgumentNullException>(() => create(null, s_factory, client)).ParamName);
                Assert.Equal("connectionHandlerFactory", Assert.Throws<ArgumentNullException>(() => create(configuration, null, client)).ParamName);
                Assert.Equal("httpEventClient", Assert.Throws<ArgumentNullException>(() => create(configuration, s_factory, null)).ParamName);
            }
        }

        [Fact]
        public void ConnectAsyncRejectsConfigurationWithoutConnections()
        {
            var handler = HttpEventsHandler.CreateUnbounded(
                new SignalRConfiguration(), s_factory, new NullClient(), NullLogger<HttpEventsHandler>.Instance);

            var exception = Assert.Throws<ArgumentNullException>(() => { _ = handler.ConnectAsync(); });

            Assert.Equal("_configuration", exception.ParamName);
            Assert.Contains("missing connections list", exception.Message);
        }

        private class NullClient : IHttpEventClient
        {
            public void HandleEvent(byte[] eventData)
            {
            }

            public Action GetEventHandlerAction(byte[] eventData) => () => { };
        }
    }
}
