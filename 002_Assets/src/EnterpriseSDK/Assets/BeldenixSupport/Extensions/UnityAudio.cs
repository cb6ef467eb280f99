/*
 * Lets native code in beldenix.dll drive audio playback through the managed AudioFacade.
 * RegisterAudioCallbacks must run first: it gives native code five function pointers, in slots 0
 * to 4 for create, play, pause, set volume and release, and keeps their delegates referenced. Each
 * public Handle method is a native entry point that runs its private twin directly on the main
 * thread, or queues it through RunOnMainThread from any other thread. Create and release also turn
 * native callback pointers into managed Actions, and each Action sends its result back through a
 * matching CallN export.
 */
namespace GarveBex.Support
{
    class UnityAudioBridge
    {
        /// <summary>
        /// Native signature for slot 0. Parameter order and types must match what the native caller
        /// passes, and Cdecl fixes the calling convention of the pointer built from it; loop
        /// arrives as an int flag and url as a pointer to native string data.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void AudioCreateHandler(
        int id,
        System.IntPtr url,
        int loop,
        System.IntPtr stateCallback,
        System.IntPtr messageCallback,
        System.IntPtr errorCallback
        );
        /// <summary>
        /// MonoPInvokeCallback lets an ahead-of-time compiled runtime expose this method to native
        /// code, so it must stay static and keep the exact shape of AudioCreateHandler.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(AudioCreateHandler))]
        public static void HandleCreateAudio(
        int id,
        System.IntPtr url,
        int loop,
        System.IntPtr stateCallback,
        System.IntPtr messageCallback,
        System.IntPtr errorCallback
        ) {
            // The url pointer is converted before any thread hop, so a queued lambda captures a
            // managed string rather than the raw native pointer.
            var audioUrl = GarveBex.Bind.NativeBindingHelpers.PtrToString(url);
            
            // From a worker thread the call is queued for the main thread and the handler returns
            // without running CreateAudio itself; on the main thread CreateAudio runs
            // synchronously before the handler returns.
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => CreateAudio(
                id,
                audioUrl,
                loop,
                stateCallback,
                messageCallback,
                errorCallback
                ));
                return;
            }
            
            CreateAudio(
            id,
            audioUrl,
            loop,
            stateCallback,
            messageCallback,
            errorCallback
            );
        }
        /// <summary>
        /// Builds three managed callbacks from native function pointers and starts loading through
        /// AudioFacade.LoadAudio; the play, pause, volume and release entry points later pass this
        /// same id on to AudioFacade.
        /// </summary>
        private static void CreateAudio(
        int id,
        string url,
        int loop,
        System.IntPtr stateCallback,
        System.IntPtr messageCallback,
        System.IntPtr errorCallback
        ) {
            // Any nonzero flag means loop: 1 and -1 both give true, and only 0 gives false.
            var audioLoop = loop != 0;
            // Each native callback pointer is wrapped once and captured by its lambda, so every
            // later state report goes out through the same handle's Pointer.
            var stateHandle = new GarveBex.Bind.NativeHandle(stateCallback);
            var onState = new System.Action<bool, bool, double, double>((bool isPlaying, bool isBuffering, double position, double duration) => {
                // The export takes ints rather than bools: a report of playing, not buffering, at
                // 12.5 of 60.0 is sent as (1, 0, 12.5, 60.0).
                var playingValue = isPlaying ? 1: 0;
                var bufferingValue = isBuffering ? 1: 0;
                GarveBex.Bind.NativeBindingHelpers.CallNative(() => CS_GarveBex_Support_UnityAudio_CallN_BoolBoolDoubleDoubleVoid(stateHandle.Pointer, playingValue, bufferingValue, position, duration));
            }
            );
            var messageHandle = new GarveBex.Bind.NativeHandle(messageCallback);
            var onMessage = new System.Action<string>((string message) => {
                var messagePointer = GarveBex.Bind.NativeBindingHelpers.StringToPtr(message, true);
                GarveBex.Bind.NativeBindingHelpers.CallNative(() => CS_GarveBex_Support_UnityAudio_CallN_StringVoid(messageHandle.Pointer, messagePointer));
            }
            );
            var errorHandle = new GarveBex.Bind.NativeHandle(errorCallback);
            var onError = new System.Action<string, int>((string error, int code) => {
                var errorPointer = GarveBex.Bind.NativeBindingHelpers.StringToPtr(error, true);
                // The numeric code is forwarded unchanged beside the converted text, so
                // ("timeout", 3) reaches native code as a pointer to "timeout" and 3.
                GarveBex.Bind.NativeBindingHelpers.CallNative(() => CS_GarveBex_Support_UnityAudio_CallN_StringIntVoid(errorHandle.Pointer, errorPointer, code));
            }
            );
            AudioFacade.LoadAudio(id, url, audioLoop, onState, onMessage, onError);
        }

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void AudioPlayHandler(
        int id
        );
        /// <summary>
        /// Slot 1 entry point; it has no pointer argument to convert, so the id alone is captured
        /// for the main-thread hop.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(AudioPlayHandler))]
        public static void HandlePlayAudio(
        int id
        ) {
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => PlayAudio(
                id
                ));
                return;
            }
            
            PlayAudio(
            id
            );
        }
        private static void PlayAudio(
        int id
        ) {
            AudioFacade.PlayAudio(id);
        }

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void AudioPauseHandler(
        int id
        );
        [AOT.MonoPInvokeCallback(typeof(AudioPauseHandler))]
        public static void HandlePauseAudio(
        int id
        ) {
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => PauseAudio(
                id
                ));
                return;
            }
            
            PauseAudio(
            id
            );
        }
        private static void PauseAudio(
        int id
        ) {
            AudioFacade.PauseAudio(id);
        }

        /// <summary>
        /// Volume and duration are doubles passed untouched to AudioFacade.SetVolume; this bridge
        /// does no clamping or validation.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void AudioSetVolumeHandler(
        int id,
        double volume,
        double duration
        );
        [AOT.MonoPInvokeCallback(typeof(AudioSetVolumeHandler))]
        public static void HandleSetAudioVolume(
        int id,
        double volume,
        double duration
        ) {
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => SetAudioVolume(
                id,
                volume,
                duration
                ));
                return;
            }
            
            SetAudioVolume(
            id,
            volume,
            duration
            );
        }
        private static void SetAudioVolume(
        int id,
        double volume,
        double duration
        ) {
            AudioFacade.SetVolume(id, volume, duration);
        }

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void AudioReleaseHandler(
        int id,
        System.IntPtr completionCallback
        );
        /// <summary>
        /// The completion pointer is captured raw in the queued lambda and is wrapped in a
        /// NativeHandle only when ReleaseAudio runs on the main thread.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(AudioReleaseHandler))]
        public static void HandleReleaseAudio(
        int id,
        System.IntPtr completionCallback
        ) {
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => ReleaseAudio(
                id,
                completionCallback
                ));
                return;
            }
            
            ReleaseAudio(
            id,
            completionCallback
            );
        }
        private static void ReleaseAudio(
        int id,
        System.IntPtr completionCallback
        ) {
            var completionHandle = new GarveBex.Bind.NativeHandle(completionCallback);
            // Reports the release outcome: success is sent as 1 or 0 and the error text as a
            // pointer, so a failed release with "busy" reaches native code as (0, pointer to
            // "busy").
            var onComplete = new System.Action<bool, string>((bool success, string error) => {
                var successValue = success ? 1: 0;
                var errorPointer = GarveBex.Bind.NativeBindingHelpers.StringToPtr(error, true);
                GarveBex.Bind.NativeBindingHelpers.CallNative(() => CS_GarveBex_Support_UnityAudio_CallN_BoolStringVoid(completionHandle.Pointer, successValue, errorPointer));
            }
            );
            AudioFacade.ReleaseAudio(id, onComplete);
        }

        /// <summary>
        /// Native exports that let managed callbacks invoke a stored native function pointer. Each
        /// name suffix lists the argument kinds, with every bool passed as int and every string as
        /// IntPtr.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityAudio_CallN_StringVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityAudio_CallN_StringVoid(System.IntPtr callback, System.IntPtr first);
        
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityAudio_CallN_StringIntVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityAudio_CallN_StringIntVoid(System.IntPtr callback, System.IntPtr first, int second);
        
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityAudio_CallN_BoolBoolDoubleDoubleVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityAudio_CallN_BoolBoolDoubleDoubleVoid(System.IntPtr callback, int first, int second, double third, double fourth);
        
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityAudio_CallN_BoolStringVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityAudio_CallN_BoolStringVoid(System.IntPtr callback, int first, System.IntPtr second);
        
        /// <summary>
        /// Stores a managed function pointer in the given native slot; the indices used in
        /// RegisterAudioCallbacks decide which native operation reaches which handler.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityAudio_RegisterMethod", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityAudio_RegisterMethod(int index, System.IntPtr method);
        
        /// <summary>
        /// Holds every delegate whose pointer was given to native code, so the garbage collector
        /// cannot reclaim one while native code may still call it. Entries are never removed, and
        /// each further call to RegisterAudioCallbacks adds five more.
        /// </summary>
        static readonly System.Collections.Generic.List<System.Delegate> registeredDelegates = new System.Collections.Generic.List<System.Delegate>();
        
        /// <summary>
        /// Must run before native code invokes any audio operation. Each step builds the delegate,
        /// roots it in registeredDelegates, takes its pointer and registers it; swapping two
        /// indices would send, for example, a pause request to the play handler.
        /// </summary>
        public static void RegisterAudioCallbacks() {
            var createHandler = new AudioCreateHandler(HandleCreateAudio);
            registeredDelegates.Add(createHandler);
            var createPointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(createHandler);
            CS_GarveBex_Support_UnityAudio_RegisterMethod(0, createPointer);
            var playHandler = new AudioPlayHandler(HandlePlayAudio);
            registeredDelegates.Add(playHandler);
            var playPointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(playHandler);
            CS_GarveBex_Support_UnityAudio_RegisterMethod(1, playPointer);
            var pauseHandler = new AudioPauseHandler(HandlePauseAudio);
            registeredDelegates.Add(pauseHandler);
            var pausePointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(pauseHandler);
            CS_GarveBex_Support_UnityAudio_RegisterMethod(2, pausePointer);
            var volumeHandler = new AudioSetVolumeHandler(HandleSetAudioVolume);
            registeredDelegates.Add(volumeHandler);
            var volumePointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(volumeHandler);
            CS_GarveBex_Support_UnityAudio_RegisterMethod(3, volumePointer);
            var releaseHandler = new AudioReleaseHandler(HandleReleaseAudio);
            registeredDelegates.Add(releaseHandler);
            var releasePointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(releaseHandler);
            CS_GarveBex_Support_UnityAudio_RegisterMethod(4, releasePointer);
        }
    }
}
