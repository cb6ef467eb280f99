/*
 * Lets native code in beldenix.dll call back into managed code for two purposes: opening a URL and
 * logging a message. Each registry wraps a static handler in a delegate, keeps it in a static list
 * and passes its function pointer to the native side under id 0. When native code calls the
 * handler, the native string arguments become managed strings, and the call is queued onto the
 * main thread if it arrived elsewhere. URLs then go to BrowserLauncher2.OpenUrl, and log messages,
 * with level, file and line, go to ConsoleLogger2.LogMessage.
 */
namespace GarveBex {
    namespace Support {
        using System;
        using System.Collections.Generic;
        using AOT;
        using Bind = GarveBex.Bind.NativeBindingHelpers;

        internal class NativeUrlRegistry {

            /// <summary>
            /// The native side calls this pointer with the Cdecl convention, so both ends must
            /// agree on it.
            /// </summary>
            [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            delegate void UrlCallback(IntPtr url);
            [System.Runtime.InteropServices.DllImport("beldenix.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
            private static extern void CS_GarveBex_Support_UnityNative_RegisterMethod(int id, IntPtr functionPointer) ;
            // Keeps the delegates alive.
            static readonly List<Delegate> callbacks = new List<Delegate>();

            /// <summary>
            /// The attribute lets AOT builds marshal this static method as a native callback.
            /// </summary>
            [MonoPInvokeCallback(typeof(UrlCallback))]
            public static void OnUrlReceived(IntPtr url) {
                  // The string is converted on the calling thread, so the queued lambda captures a
                  // managed string rather than the raw pointer.
                  string urlText = Bind.PtrToString(url);

                if (!Bind.IsMainThread()) {
                    Bind.RunOnMainThread(() => { Dispatch(urlText); });
                    return;
                }

                Dispatch(urlText);
            }

            private static void Dispatch(string url) {
                BrowserLauncher2.OpenUrl(url);
            }

            public static void RegisterCallback() {
                var callback = new UrlCallback(OnUrlReceived);
                // Each call adds another delegate and registers id 0 again, so the list grows by
                // one per call.
                callbacks.Add(callback);
                System.IntPtr functionPointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(callback);
                CS_GarveBex_Support_UnityNative_RegisterMethod(0, functionPointer);
            }
        }

        internal class NativeLogRegistry {

            [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            delegate void LogCallback(int level, IntPtr message, IntPtr file, int line);
            [System.Runtime.InteropServices.DllImport("beldenix.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
            private static extern void CS_GarveBex_Support_UnityLogger_RegisterMethod(int id, IntPtr functionPointer) ;
            // Keeps the delegates alive.
            static readonly List<Delegate> callbacks = new List<Delegate>();

            [MonoPInvokeCallback(typeof(LogCallback))]
            public static void OnLogReceived(int level, IntPtr message, IntPtr file, int line) {
                  // Both pointers are converted before any thread hop, so the deferred dispatch
                  // uses only managed values.
                  string messageText = Bind.PtrToString(message);
                  string fileText = Bind.PtrToString(file);

                if (!Bind.IsMainThread()) {
                    Bind.RunOnMainThread(() => { Dispatch(level, messageText, fileText, line); });
                    return;
                }

                Dispatch(level, messageText, fileText, line);
            }

            private static void Dispatch(int level, string message, string file, int line) {
                ConsoleLogger2.LogMessage(level, message, file, line);
            }

            /// <summary>
            /// Works like NativeUrlRegistry.RegisterCallback, but calls the logger's native
            /// registration entry point.
            /// </summary>
            public static void RegisterCallback() {
                var callback = new LogCallback(OnLogReceived);
                callbacks.Add(callback);
                System.IntPtr functionPointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(callback);
                CS_GarveBex_Support_UnityLogger_RegisterMethod(0, functionPointer);
            }
        }
    }
}
