// Not a Unity API: what the stand-in's web requests expose to tests that step frames faster than real time.
// A request's response arrives on the thread pool in real time and is handed to the main thread for the next
// frame; a test can wait for that hand-over before stepping, so frames and network stay in step.
using System;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class WebRequests
    {
        static readonly object gate = new object();
        static int pending;

        /// <summary>Requests sent whose outcome has not yet been handed to the main thread.</summary>
        public static int Pending { get { lock (gate) return pending; } }

        /// <summary>Blocks (without running frames) until every request sent so far has handed its outcome to
        /// the main thread, where the next frame delivers it; false if <paramref name="timeout"/> ran out first.</summary>
        public static bool WaitForResponses(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            lock (gate)
            {
                while (pending > 0)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(gate, left)) return pending == 0;
                }
                return true;
            }
        }

        internal static void Sent()
        {
            lock (gate) pending++;
        }

        internal static void HandedOver()
        {
            lock (gate)
            {
                pending--;
                Monitor.PulseAll(gate);
            }
        }
    }
}
