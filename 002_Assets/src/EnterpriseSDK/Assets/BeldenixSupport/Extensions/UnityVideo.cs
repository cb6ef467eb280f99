/*
 * Lets native code in beldenix.dll create and control video players through the managed
 * VideoBridge, using the same five-slot layout as the audio bridge. RegisterVideoCallbacks
 * installs function pointers in slots 0 to 4 for create, play, pause, set volume and release, and
 * keeps their delegates referenced. Each Handle entry point forwards to a private method, directly
 * on the main thread or queued through RunOnMainThread otherwise. CreateVideo and ReleaseVideo
 * wrap native callback pointers in Actions that VideoBridge calls back, and each reply leaves
 * through a UnityVideo CallN export.
 */
namespace GarveBex.Support
{
    class UnityVideoBridge
    {
        /// <summary>
        /// Eleven parameters whose order and widths must match the native caller exactly; width,
        /// height, textureId and mode are plain ints that this bridge never interprets, and url
        /// points to native string data.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void VideoCreateHandler(
        int id,
        int width,
        int height,
        int textureId,
        System.IntPtr url,
        int loop,
        int mode,
        System.IntPtr stateCallback,
        System.IntPtr sizeCallback,
        System.IntPtr messageCallback,
        System.IntPtr errorCallback
        );
        /// <summary>
        /// Static and marked MonoPInvokeCallback so ahead-of-time builds can produce a
        /// native-callable stub for it; its parameter list must stay identical to
        /// VideoCreateHandler.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(VideoCreateHandler))]
        public static void HandleCreateVideo(
        int id,
        int width,
        int height,
        int textureId,
        System.IntPtr url,
        int loop,
        int mode,
        System.IntPtr stateCallback,
        System.IntPtr sizeCallback,
        System.IntPtr messageCallback,
        System.IntPtr errorCallback
        ) {
            // Read before the main-thread check, so a queued call holds the managed url and the
            // queued work never touches the native pointer.
            var videoUrl = GarveBex.Bind.NativeBindingHelpers.PtrToString(url);
            
            // Off the main thread all eleven arguments are captured and CreateVideo runs later;
            // the handler itself returns straight after queuing the call.
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => CreateVideo(
                id,
                width,
                height,
                textureId,
                videoUrl,
                loop,
                mode,
                stateCallback,
                sizeCallback,
                messageCallback,
                errorCallback
                ));
                return;
            }
            
            CreateVideo(
            id,
            width,
            height,
            textureId,
            videoUrl,
            loop,
            mode,
            stateCallback,
            sizeCallback,
            messageCallback,
            errorCallback
            );
        }
        /// <summary>
        /// Sets up four reply channels (state, size, message and error) and passes them, with the
        /// other parameters, to VideoBridge.StartVideo; later play, pause, volume and release calls
        /// forward this same id.
        /// </summary>
        private static void CreateVideo(
        int id,
        int width,
        int height,
        int textureId,
        string url,
        int loop,
        int mode,
        System.IntPtr stateCallback,
        System.IntPtr sizeCallback,
        System.IntPtr messageCallback,
        System.IntPtr errorCallback
        ) {
            // A loop value of 0 means no looping; any other value, such as 1 or 255, turns looping
            // on.
            var videoLoop = loop != 0;
            var stateHandle = new GarveBex.Bind.NativeHandle(stateCallback);
            // State reports have the same four-value shape as audio; isPlaying and isBuffering
            // become 1 or 0 because the export takes ints.
            var onState = new System.Action<bool, bool, double, double>((bool isPlaying, bool isBuffering, double position, double duration) => {
                var playingValue = isPlaying ? 1: 0;
                var bufferingValue = isBuffering ? 1: 0;
                GarveBex.Bind.NativeBindingHelpers.CallNative(() => GarveBex.Support.UnityVideoBridge.CS_GarveBex_Support_UnityVideo_CallN_BoolBoolDoubleDoubleVoid(stateHandle.Pointer, playingValue, bufferingValue, position, duration));
            }
            );
            var sizeHandle = new GarveBex.Bind.NativeHandle(sizeCallback);
            // Size reports forward width and height unchanged and turn ready into 1 or 0, so a
            // ready 1920 by 1080 frame goes out as (1920, 1080, 1).
            var onSize = new System.Action<int, int, bool>((int sizeWidth, int sizeHeight, bool ready) => {
                var readyValue = ready ? 1: 0;
                GarveBex.Bind.NativeBindingHelpers.CallNative(() => GarveBex.Support.UnityVideoBridge.CS_GarveBex_Support_UnityVideo_CallN_IntIntBoolVoid(sizeHandle.Pointer, sizeWidth, sizeHeight, readyValue));
            }
            );
            var messageHandle = new GarveBex.Bind.NativeHandle(messageCallback);
            var onMessage = new System.Action<string>((string message) => {
                // Each message is converted to a pointer on every report before the export call.
                var messagePointer = GarveBex.Bind.NativeBindingHelpers.StringToPtr(message, true);
                GarveBex.Bind.NativeBindingHelpers.CallNative(() => GarveBex.Support.UnityVideoBridge.CS_GarveBex_Support_UnityVideo_CallN_StringVoid(messageHandle.Pointer, messagePointer));
            }
            );
            var errorHandle = new GarveBex.Bind.NativeHandle(errorCallback);
            // The error text is converted on each report, and the int code passes through
            // unchanged.
            var onError = new System.Action<string, int>((string error, int code) => {
                var errorPointer = GarveBex.Bind.NativeBindingHelpers.StringToPtr(error, true);
                GarveBex.Bind.NativeBindingHelpers.CallNative(() => GarveBex.Support.UnityVideoBridge.CS_GarveBex_Support_UnityVideo_CallN_StringIntVoid(errorHandle.Pointer, errorPointer, code));
            }
            );
            // Apart from the conversion of the loop flag, width, height, textureId, url and mode
            // reach StartVideo exactly as native code sent them.
            VideoBridge.StartVideo(id, width, height, textureId, url, videoLoop, mode, onState, onSize, onMessage, onError);
        }

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void VideoPlayHandler(
        int id
        );
        /// <summary>
        /// Slot 1; only an int crosses the boundary, so nothing has to be converted before the
        /// thread check.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(VideoPlayHandler))]
        public static void HandlePlayVideo(
        int id
        ) {
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => PlayVideo(
                id
                ));
                return;
            }
            
            PlayVideo(
            id
            );
        }
        private static void PlayVideo(
        int id
        ) {
            VideoBridge.PlayVideo(id);
        }

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void VideoPauseHandler(
        int id
        );
        /// <summary>
        /// Slot 2; follows the same main-thread dispatch as play, carrying only the id.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(VideoPauseHandler))]
        public static void HandlePauseVideo(
        int id
        ) {
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => PauseVideo(
                id
                ));
                return;
            }
            
            PauseVideo(
            id
            );
        }
        private static void PauseVideo(
        int id
        ) {
            VideoBridge.PauseVideo(id);
        }

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void VideoSetVolumeHandler(
        int id,
        double volume,
        double duration
        );
        /// <summary>
        /// Slot 3; volume and duration are forwarded unchanged to VideoBridge.SetVideoVolume, with
        /// no range check in this bridge.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(VideoSetVolumeHandler))]
        public static void HandleSetVideoVolume(
        int id,
        double volume,
        double duration
        ) {
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => SetVideoVolume(
                id,
                volume,
                duration
                ));
                return;
            }
            
            SetVideoVolume(
            id,
            volume,
            duration
            );
        }
        private static void SetVideoVolume(
        int id,
        double volume,
        double duration
        ) {
            VideoBridge.SetVideoVolume(id, volume, duration);
        }

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void VideoReleaseHandler(
        int id,
        System.IntPtr completionCallback
        );
        /// <summary>
        /// Slot 4; the queued call captures the completion pointer itself, and the pointer is
        /// wrapped only once ReleaseVideo runs.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(VideoReleaseHandler))]
        public static void HandleReleaseVideo(
        int id,
        System.IntPtr completionCallback
        ) {
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => ReleaseVideo(
                id,
                completionCallback
                ));
                return;
            }
            
            ReleaseVideo(
            id,
            completionCallback
            );
        }
        private static void ReleaseVideo(
        int id,
        System.IntPtr completionCallback
        ) {
            var completionHandle = new GarveBex.Bind.NativeHandle(completionCallback);
            // Success becomes 1 or 0 beside the converted error text, so (false, "not found") goes
            // out as 0 and a pointer to "not found".
            var onComplete = new System.Action<bool, string>((bool success, string error) => {
                var successValue = success ? 1: 0;
                var errorPointer = GarveBex.Bind.NativeBindingHelpers.StringToPtr(error, true);
                GarveBex.Bind.NativeBindingHelpers.CallNative(() => GarveBex.Support.UnityVideoBridge.CS_GarveBex_Support_UnityVideo_CallN_BoolStringVoid(completionHandle.Pointer, successValue, errorPointer));
            }
            );
            VideoBridge.ReleaseVideo(id, onComplete);
        }

        /// <summary>
        /// Native exports that call a stored callback pointer with converted arguments: strings go
        /// as IntPtr and bools as int, matching the conversions in the lambdas above.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityVideo_CallN_StringVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityVideo_CallN_StringVoid(System.IntPtr callback, System.IntPtr first);
        
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityVideo_CallN_StringIntVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityVideo_CallN_StringIntVoid(System.IntPtr callback, System.IntPtr first, int second);
        
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityVideo_CallN_BoolBoolDoubleDoubleVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityVideo_CallN_BoolBoolDoubleDoubleVoid(System.IntPtr callback, int first, int second, double third, double fourth);
        
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityVideo_CallN_BoolStringVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityVideo_CallN_BoolStringVoid(System.IntPtr callback, int first, System.IntPtr second);
        
        /// <summary>
        /// Used only by the size callback: two ints for the dimensions and an int standing in for
        /// the ready bool.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityVideo_CallN_IntIntBoolVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityVideo_CallN_IntIntBoolVoid(System.IntPtr callback, int first, int second, int third);
        
        /// <summary>
        /// Installs a managed function pointer in a slot of the video table; this export is
        /// separate from the audio RegisterMethod export.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityVideo_RegisterMethod", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityVideo_RegisterMethod(int index, System.IntPtr method);
        
        /// <summary>
        /// Roots every registered delegate for as long as the class is loaded, because native code
        /// keeps only the raw pointer and the collector cannot see that reference; each repeated
        /// registration grows the list by five.
        /// </summary>
        static readonly System.Collections.Generic.List<System.Delegate> registeredDelegates = new System.Collections.Generic.List<System.Delegate>();
        
        /// <summary>
        /// Must run before native code issues any video call. The indices must agree with the
        /// native dispatch order, so reordering the five blocks would misroute calls, for example
        /// sending release requests to the volume handler.
        /// </summary>
        public static void RegisterVideoCallbacks() {
            var createHandler = new VideoCreateHandler(HandleCreateVideo);
            registeredDelegates.Add(createHandler);
            var createPointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(createHandler);
            CS_GarveBex_Support_UnityVideo_RegisterMethod(0, createPointer);
            var playHandler = new VideoPlayHandler(HandlePlayVideo);
            registeredDelegates.Add(playHandler);
            var playPointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(playHandler);
            CS_GarveBex_Support_UnityVideo_RegisterMethod(1, playPointer);
            var pauseHandler = new VideoPauseHandler(HandlePauseVideo);
            registeredDelegates.Add(pauseHandler);
            var pausePointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(pauseHandler);
            CS_GarveBex_Support_UnityVideo_RegisterMethod(2, pausePointer);
            var volumeHandler = new VideoSetVolumeHandler(HandleSetVideoVolume);
            registeredDelegates.Add(volumeHandler);
            var volumePointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(volumeHandler);
            CS_GarveBex_Support_UnityVideo_RegisterMethod(3, volumePointer);
            var releaseHandler = new VideoReleaseHandler(HandleReleaseVideo);
            registeredDelegates.Add(releaseHandler);
            var releasePointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(releaseHandler);
            CS_GarveBex_Support_UnityVideo_RegisterMethod(4, releasePointer);
        }
    }
}
