// Stand-in for Steamworks.NET, the Steam client's sign-in and overlay service, with only the members
// the launcher calls. There is no Steam client here: Init succeeds, nothing posts callbacks, and
// RunCallbacks hands any queued callback to the handlers made with Callback<T>.Create.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public struct GameOverlayActivated_t
    {
        public byte m_bActive;
    }

    public static class SteamAPI
    {
        internal static readonly Queue<object> Queued = new Queue<object>();

        public static bool Init()
        {
            // Always succeeds in this stub, whereas the real SteamAPI.Init returns false when no
            // Steam client is running.
            return true;
        }

        public static void Shutdown()
        {
            lock (Queued) Queued.Clear();
        }

        public static void RunCallbacks()
        {
            while (true)
            {
                object item;
                lock (Queued)
                {
                    if (Queued.Count == 0) return;
                    item = Queued.Dequeue();
                }
                Callback.Deliver(item);
            }
        }
    }

    public static class SteamUtils
    {
        public static bool BOverlayNeedsPresent()
        {
            // A fixed false here, whereas in Steamworks it reports whether the overlay needs a
            // frame presented.
            return false;
        }
    }

    public abstract class Callback
    {
        private static readonly List<Callback> Registered = new List<Callback>();

        protected Callback()
        {
            lock (Registered) Registered.Add(this);
        }

        internal abstract void Run(object item);

        internal static void Deliver(object item)
        {
            Callback[] handlers;
            lock (Registered) handlers = Registered.ToArray();
            foreach (var handler in handlers) handler.Run(item);
        }
    }

    public sealed class Callback<T> : Callback
    {
        public delegate void DispatchDelegate(T param);

        private readonly DispatchDelegate _func;

        private Callback(DispatchDelegate func)
        {
            _func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T>(func);
        }

        internal override void Run(object item)
        {
            if (item is T) _func((T)item);
        }
    }
}
