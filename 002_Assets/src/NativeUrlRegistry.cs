namespace GarveBex {
    namespace Support {
        using System;
        using System.Collections.Generic;
        using AOT;
        using Bind = GarveBex.Bind.NativeBindingHelpers;

        internal class NativeUrlRegistry {

            [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            delegate void UrlCallback(IntPtr url);
            [System.Runtime.InteropServices.DllImport("beldenix.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
            private static extern void CS_GarveBex_Support_UnityNative_RegisterMethod(int id, IntPtr functionPointer) ;
            // Keeps the delegates alive.
            static readonly List<Delegate> callbacks = new List<Delegate>();

            [MonoPInvokeCallback(typeof(UrlCallback))]
            public static void OnUrlReceived(IntPtr url) {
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
                callbacks.Add(callback);
                System.IntPtr functionPointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(callback);
                CS_GarveBex_Support_UnityNative_RegisterMethod(0, functionPointer);
            }
        }

        internal class NativeLogRegistry {

            [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            delegate void LogCallback2(int code, IntPtr ip1, IntPtr ip2, int type);
            [System.Runtime.InteropServices.DllImport("beldenix.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
            private static extern void CS_GarveBex_Support_UnityLogger_RegisterMethod(int id, IntPtr functionPointer) ;
            // Keeps the delegates alive.
            static readonly List<Delegate> callbacks = new List<Delegate>();

            [MonoPInvokeCallback(typeof(LogCallback2))]
            public static void OnLogReceived(int code, IntPtr ip1, IntPtr ip2, int type) {
                  string firstText = Bind.PtrToString(ip1);
                  string secondText = Bind.PtrToString(ip2);

                if (!Bind.IsMainThread()) {
                    Bind.RunOnMainThread(() => { Dispatch(code, firstText, secondText, type); });
                    return;
                }

                Dispatch(code, firstText, secondText, type);
            }

            private static void Dispatch(int code, string ip1, string ip2, int type) {
                ConsoleLogger2.LogMessage(code, ip1, ip2, type);
            }

            public static void RegisterCallback() {
                var callback = new LogCallback2(OnLogReceived);
                callbacks.Add(callback);
                System.IntPtr functionPointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(callback);
                CS_GarveBex_Support_UnityLogger_RegisterMethod(0, functionPointer);
            }
        }
    }
}
