using System;

namespace Sellerix.Protocol.Http.Client.EventsHandling
{
    /// <summary>
    /// The caller's receiver of events, handed in to HttpEventsHandler.
    /// </summary>
    public interface IHttpEventClient
    {
        /// <summary>
        /// Handles the event at once, on the thread that received it.
        /// </summary>
        void HandleEvent(byte[] eventData);

        /// <summary>
        /// Returns the action that handles the event; it is posted to the caller's
        /// SynchronizationContext and runs there.
        /// </summary>
        Action GetEventHandlerAction(byte[] eventData);
    }
}
