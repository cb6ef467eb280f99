using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace GarveBex.Bind
{
    /// <summary>
    /// The managed side of the native binding: strings across the boundary both ways, the queue of work that
    /// native threads hand to the main thread (drained once a frame by the SDK's manager), and the guarded calls
    /// back into native.
    /// </summary>
    public static class NativeBindingHelpers
    {
        static readonly ConcurrentQueue<Action> mainThreadQueue = new ConcurrentQueue<Action>();
        static readonly List<IntPtr> frameStrings = new List<IntPtr>();
        static readonly object nativeLock = new object();
        static int mainThreadId = -1;
        static bool nativeBound;

        /// <summary>Marks the native library bound (or not): calls back into native are dropped while unbound.</summary>
        public static void SetNativeBound(bool bound) => nativeBound = bound;

        /// <summary>Takes the calling thread as the main thread.</summary>
        public static void CaptureMainThread() => mainThreadId = Thread.CurrentThread.ManagedThreadId;

        public static bool IsMainThread() => Thread.CurrentThread.ManagedThreadId == mainThreadId;

        /// <summary>A UTF-8 string from native memory; null for a null pointer.</summary>
        public static string PtrToString(IntPtr pointer) => pointer == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(pointer);

        /// <summary>A UTF-8 copy of <paramref name="value"/> in native memory (null stays null). A string for this
        /// frame only is freed at the next <see cref="PumpMainThread"/>; otherwise the receiver owns it.</summary>
        public static IntPtr StringToPtr(string value, bool thisFrameOnly)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }
            IntPtr pointer = Marshal.StringToCoTaskMemUTF8(value);
            if (thisFrameOnly)
            {
                lock (frameStrings)
                {
                    frameStrings.Add(pointer);
                }
            }
            return pointer;
        }

        public static void RunOnMainThread(Action action) => mainThreadQueue.Enqueue(action);

        /// <summary>Calls back into native, one call at a time, only while the library is bound; a failing call
        /// is logged rather than thrown into the caller.</summary>
        public static void CallNative(Action call)
        {
            if (!nativeBound)
            {
                return;
            }
            lock (nativeLock)
            {
                try
                {
                    call();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>Once a frame, on the main thread: runs the queued work and frees the last frame's strings.</summary>
        public static void PumpMainThread()
        {
            CaptureMainThread();
            int count = mainThreadQueue.Count;
            for (int i = 0; i < count && mainThreadQueue.TryDequeue(out Action action); i++)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            lock (frameStrings)
            {
                foreach (IntPtr pointer in frameStrings)
                {
                    Marshal.FreeCoTaskMem(pointer);
                }
                frameStrings.Clear();
            }
        }
    }
}
