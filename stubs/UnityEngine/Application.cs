// A plain stand-in for Unity's engine: only Application's quitting event, raised by Quit as the engine
// raises it when the game quits.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static event Action quitting;

        public static void Quit() => quitting?.Invoke();
    }
}
