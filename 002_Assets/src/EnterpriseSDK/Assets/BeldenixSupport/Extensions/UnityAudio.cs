namespace GarveBex.Support
{
    class UnityAudioBridge
    {
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void AudioCreateHandler(
        int id,
        System.IntPtr url,
        int loop,
        System.IntPtr stateCallback,
        System.IntPtr messageCallback,
        System.IntPtr errorCallback
        );
        [AOT.MonoPInvokeCallback(typeof(AudioCreateHandler))]
        public static void HandleCreateAudio(
        int id,
        System.IntPtr url,
        int loop,
        System.IntPtr stateCallback,
        System.IntPtr messageCallback,
        System.IntPtr errorCallback
        ) {
            var audioId = id;
            var audioUrl = GarveBex.Bind.NativeBindingHelpers.PtrToString(url);
            var audioLoop = loop;
            var stateCallbackPointer = stateCallback;
            var messageCallbackPointer = messageCallback;
            var errorCallbackPointer = errorCallback;
            
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => CreateAudio(
                audioId,
                audioUrl,
                audioLoop,
                stateCallbackPointer,
                messageCallbackPointer,
                errorCallbackPointer
                ));
                return;
            }
            
            CreateAudio(
            audioId,
            audioUrl,
            audioLoop,
            stateCallbackPointer,
            messageCallbackPointer,
            errorCallbackPointer
            );
        }
        private static void CreateAudio(
        int id,
        string url,
        int loop,
        System.IntPtr stateCallback,
        System.IntPtr messageCallback,
        System.IntPtr errorCallback
        ) {
            var audioId = id;
            var audioUrl = url;
            var audioLoop = loop != 0;
            var stateHandle = new GarveBex.Bind.NativeHandle(stateCallback);
            var onState = new System.Action<bool, bool, double, double>((bool isPlaying, bool isBuffering, double position, double duration) => {
                var playingValue = isPlaying ? 1: 0;
                var bufferingValue = isBuffering ? 1: 0;
                var positionValue = position;
                var durationValue = duration;
                GarveBex.Bind.NativeBindingHelpers.CallNative(() => CS_GarveBex_Support_UnityAudio_CallN_BoolBoolDoubleDoubleVoid(stateHandle.Pointer, playingValue, bufferingValue, positionValue, durationValue));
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
                var codeValue = code;
                var errorPointer = GarveBex.Bind.NativeBindingHelpers.StringToPtr(error, true);
                GarveBex.Bind.NativeBindingHelpers.CallNative(() => CS_GarveBex_Support_UnityAudio_CallN_StringIntVoid(errorHandle.Pointer, errorPointer, codeValue));
            }
            );
            AudioFacade.LoadAudio(audioId, audioUrl, audioLoop, onState, onMessage, onError);
        }

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void AudioPlayHandler(
        int id
        );
        [AOT.MonoPInvokeCallback(typeof(AudioPlayHandler))]
        public static void HandlePlayAudio(
        int id
        ) {
            var audioId = id;
            
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => PlayAudio(
                audioId
                ));
                return;
            }
            
            PlayAudio(
            audioId
            );
        }
        private static void PlayAudio(
        int id
        ) {
            var audioId = id;
            AudioFacade.PlayAudio(audioId);
        }

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void AudioPauseHandler(
        int id
        );
        [AOT.MonoPInvokeCallback(typeof(AudioPauseHandler))]
        public static void HandlePauseAudio(
        int id
        ) {
            var audioId = id;
            
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => PauseAudio(
                audioId
                ));
                return;
            }
            
            PauseAudio(
            audioId
            );
        }
        private static void PauseAudio(
        int id
        ) {
            var audioId = id;
            AudioFacade.PauseAudio(audioId);
        }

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
            var audioId = id;
            var volumeValue = volume;
            var durationValue = duration;
            
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => SetAudioVolume(
                audioId,
                volumeValue,
                durationValue
                ));
                return;
            }
            
            SetAudioVolume(
            audioId,
            volumeValue,
            durationValue
            );
        }
        private static void SetAudioVolume(
        int id,
        double volume,
        double duration
        ) {
            var audioId = id;
            var volumeValue = volume;
            var durationValue = duration;
            AudioFacade.SetVolume(audioId, volumeValue, durationValue);
        }

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void AudioReleaseHandler(
        int id,
        System.IntPtr completionCallback
        );
        [AOT.MonoPInvokeCallback(typeof(AudioReleaseHandler))]
        public static void HandleReleaseAudio(
        int id,
        System.IntPtr completionCallback
        ) {
            var audioId = id;
            var completionPointer = completionCallback;
            
            if (!GarveBex.Bind.NativeBindingHelpers.IsMainThread()) {
                GarveBex.Bind.NativeBindingHelpers.RunOnMainThread(() => ReleaseAudio(
                audioId,
                completionPointer
                ));
                return;
            }
            
            ReleaseAudio(
            audioId,
            completionPointer
            );
        }
        private static void ReleaseAudio(
        int id,
        System.IntPtr completionCallback
        ) {
            var audioId = id;
            var completionHandle = new GarveBex.Bind.NativeHandle(completionCallback);
            var onComplete = new System.Action<bool, string>((bool success, string error) => {
                var successValue = success ? 1: 0;
                var errorPointer = GarveBex.Bind.NativeBindingHelpers.StringToPtr(error, true);
                GarveBex.Bind.NativeBindingHelpers.CallNative(() => CS_GarveBex_Support_UnityAudio_CallN_BoolStringVoid(completionHandle.Pointer, successValue, errorPointer));
            }
            );
            AudioFacade.ReleaseAudio(audioId, onComplete);
        }

        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityAudio_CallN_StringVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityAudio_CallN_StringVoid(System.IntPtr callback, System.IntPtr first);
        
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityAudio_CallN_StringIntVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityAudio_CallN_StringIntVoid(System.IntPtr callback, System.IntPtr first, int second);
        
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityAudio_CallN_BoolBoolDoubleDoubleVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityAudio_CallN_BoolBoolDoubleDoubleVoid(System.IntPtr callback, int first, int second, double third, double fourth);
        
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityAudio_CallN_BoolStringVoid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityAudio_CallN_BoolStringVoid(System.IntPtr callback, int first, System.IntPtr second);
        
        [System.Runtime.InteropServices.DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_Support_UnityAudio_RegisterMethod", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void CS_GarveBex_Support_UnityAudio_RegisterMethod(int index, System.IntPtr method);
        
        static readonly System.Collections.Generic.List<System.Delegate> registeredDelegates = new System.Collections.Generic.List<System.Delegate>();
        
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
