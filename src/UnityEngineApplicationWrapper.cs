/*
 * Attaches and detaches handlers on the public static quitting event of UnityEngine.Application,
 * found by reflection so no compile-time Unity reference is needed. The static constructor looks
 * up the event once. When the type or the event is missing, both methods do nothing.
 */
using System;
using System.Reflection;

namespace Sellerix.Protocol.Http.Client.EventsHandling
{
    public class UnityEngineApplicationWrapper
    {
        private static readonly EventInfo s_quittingEvent;

        static UnityEngineApplicationWrapper()
        {
            var applicationType = Type.GetType("UnityEngine.Application, UnityEngine");
            if (applicationType == null)
            {
                return;
            }

            s_quittingEvent = applicationType.GetEvent("quitting", BindingFlags.Static | BindingFlags.Public);
        }

        public static void AddQuittingHandler(Action handler)
        {
            if (s_quittingEvent == null)
            {
                return;
            }

            // The target is null because the event is static.
            s_quittingEvent.AddEventHandler(null, handler);
        }

        public static void RemoveQuittingHandler(Action handler)
        {
            if (s_quittingEvent == null)
            {
                return;
            }

            s_quittingEvent.RemoveEventHandler(null, handler);
        }
    }
}
