#region

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AOT;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.EventSystems;
using Ns = GarveBex;

#endregion

namespace GarveBex
{
public sealed class Beldenix
{
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CS_GarveBex_SdkVersion();
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CS_GarveBex_SdkCommit();
    
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_UnityBind();
    
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_CreateThread();

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_Init();

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_Update(double delta);

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_Dispose();
    
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_DisposeIfNeeded();

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_RegisterEventCallback(int type, IntPtr callback);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_FreeCscPointer(IntPtr callback);

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern int CS_GarveBex_StartAudit();

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_StopAudit(int sessionId);

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CS_GarveBex_GetAuditJson(int sessionId);

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_PrintAuditReport(int sessionId);

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern int CS_GarveBex_CanPlayAudioAdsWithCurrentDeviceVolume();
    
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern int CS_GarveBex_NextRequestId();
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern int CS_GarveBex_NextResourceId();
    
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern int CS_GarveBex_AdFormatWidth(int adFormat);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern int CS_GarveBex_AdFormatHeight(int adFormat);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern int CS_GarveBex_AdFormatIsBanner(int adFormat);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern int CS_GarveBex_AdFormatIsVideo(int adFormat);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern int CS_GarveBex_AdFormatIsAudio(int adFormat);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern int CS_GarveBex_AdFormatIsValid(int adFormat);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        CallingConvention = CallingConvention.Cdecl)]
    static extern int CS_GarveBex_AdFormatCornerRadius(int adFormat);
    
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_9e7b21db", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetForceSandbox(int forceSandbox);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_c745627c", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetMaxConcurrentAdRequests(int maxConcurrentAdRequests);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_eb71584a", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetMaxActiveAdContents(int maxActiveAdContents);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_585e4cd7", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetEventsSimulatedDelay(double delaySeconds);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_b29f5528", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetVideoMasterVolume(double videoMasterVolume);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_b5b6d3c2", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetVideoVolume(int resourceId, double videoVolume);
    
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_a56c7fe5", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetTextureFormat(int textureFormat);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_bbf7ec0c", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetAdTagFilter(IntPtr adTagFilter);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_90c80695", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetAdTagValue(IntPtr adTagValue);

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_0250e962", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetGameId(IntPtr gameId);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_b9d931d6", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetUserId(IntPtr userId);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_e606ed2e", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetBundleId(IntPtr bundleId);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_c7cff5bc", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetUserAge(int userAge);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_8a3f2e9b", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetUserGender(int userGender);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_39c98708", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetGdprApplies(int gdprApplies);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_6ec63994", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetGdprConsentString(IntPtr gdprConsentString);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_676e1644", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetGdprConsent(int gdprConsent);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_e6c73364", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetCoppa(int coppa);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_627a498e", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetAllowConsentDialog(int allowConsentDialog);

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_3370b6de", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetLogLevel(int logLevel);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_0f3e4db1", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetLogFormat(int colorsEnabled, int showTimestamp, IntPtr prefix);

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_b3857b48", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetSupportedMediaType(int mediaType, int supported);

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_0d8cc08c", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetRayAxisOrder(int axisX, int axisY, int axisZ, int enableX, int enableY, int enableZ);

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_c7cb427e", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetPlacement(int placementIndex, int adFormat, int channelNumber, int clickable, int loadingMode, IntPtr remoteId, int fallbackTextureMode);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_14231e54", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_RemovePlacement(int placementIndex);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_2d5e4d4b", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetPlacementPosition(int placementIndex, double x, double y, double z);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_209753f1", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetVisibilityRay(double x, double y, double z, double directionX, double directionY, double directionZ);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_d2e552df", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetPlacementSize(int placementIndex, double size, double width, double height);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_90e33760", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetPlacementDistances(int placementIndex, double nearDistance, double farDistance);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_62102bfc", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetAdsLoadingEnabled(int adsLoadingEnabled);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_27323e24", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_RefreshStaticAds();
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_c69385ca", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetPlacementAudioVolumeControl(int placementIndex, int control);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_d9a1f369", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetPlacementDebugOverlayEnabled(int enabled);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_a18effa6", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_RequestAudioAd(int requestId, int autoplay, int rewarded, int skippable);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_e2d8b71d", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_StopAudioAd();
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_37a3b204", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetAudioMute(int resourceId, int mute);

    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_aee141c3", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_SetPositionDependantAudioVolumeDistance(double maxVolumeDistance, double muteDistance);
    [DllImport(
#if UNITY_IOS && !UNITY_EDITOR
        "__Internal",
#else
        "beldenix.dll",
#endif
        EntryPoint = "CS_GarveBex_57fdf9f_n_a5646e6b", CallingConvention = CallingConvention.Cdecl)]
    static extern void CS_GarveBex_LogCurrentVisibility();

    #region Init

    private static bool NativeReady = false;
    private static bool Initialized = false;
    private static LifecycleBehaviour Manager = null;
    internal static VisibilityChecker cameraProvider = null;
    internal static PlacementInputHandler placementRaycaster = null;
    internal static PlacementVisibilityChecker renderDriver = null;
    static readonly ProfilerMarker BeldenixUpdateProfilerMarker = new ProfilerMarker(ProfilerCategory.Scripts, "Beldenix.Update");

    private static string SDK_Version = null;
    private static string SDK_Commit = null;

    public static void EnsureNativeReady() {
        if (!NativeReady) {
            NativeReady = true;
            CS_GarveBex_UnityBind();
            Ns.Bind.NativeBindingHelpers.SetNativeBound(true);
            Ns.Bind.NativeBindingHelpers.CaptureMainThread();

            RegisterSupportCallbacks();
        }
    }

    public static string SdkVersion() {
        if (SDK_Version == null) {
            SDK_Version = GetStringFromCsc(CS_GarveBex_SdkVersion());
        }

        return SDK_Version;
    }
    
    public static string SdkCommit() {
        if (SDK_Commit == null) {
            SDK_Commit = GetStringFromCsc(CS_GarveBex_SdkCommit());
        }

        return SDK_Commit;
    }

    public static bool IsInitialized() {
        return Initialized;
    }

    public static void HandlePlacementInteractions() {
        if (Initialized && !interactionsEnabled) {
            placementRaycaster.HandleTapInteraction();
        }
    }

    public static bool IsPlacementResult(RaycastResult result) {
        return Initialized && placementRaycaster != null && placementRaycaster.IsPlacementHit(result);
    }

    private static void CreateThread() {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_CreateThread();
    }

    private static IBeldenixInputBackend inputBackend = null;
    private static EventSystem eventSystem = null;
    private static bool interactionsEnabled = true;
    private static bool showVisibilityRays = BeldenixPreferences.Instance != null ? BeldenixPreferences.Instance.showVisibilityRays : false;
    private static bool placementDebugOverlayEnabled = false;
    private static int maxConcurrentAdRequests = -1;
    private static int maxActiveAdContents = -1;
    private static double videoMasterVolume = -1;
    static LogLevel CSC_LogLevel = (LogLevel)(-1);
    internal static Camera mainCameraRef = null;
    public static bool UseFastVisibilityCheck = true;

    public static IBeldenixInputBackend InputBackend {
        get => inputBackend;
        set => inputBackend = value;
    }

    public static EventSystem EventSystem {
        get => eventSystem;
        set => eventSystem = value;
    }

    public static bool InteractionsEnabled {
        get => interactionsEnabled;
        set => interactionsEnabled = value;
    }

    public static Camera MainCamera {
        get => mainCameraRef;
        set => mainCameraRef = value;
    }

    public static bool ShowVisibilityRays {
        get => showVisibilityRays;
        set => showVisibilityRays = value;
    }

    public static bool PlacementDebugOverlayEnabled {
        get => placementDebugOverlayEnabled;
        set { placementDebugOverlayEnabled = value; SetPlacementDebugOverlayEnabled(value); }
    }

    internal static void ReservedNoOp() {
    }

    public static Camera RenderCamera => cameraProvider != null ? cameraProvider.GetSourceCamera() : null;

    public static int MaxConcurrentAdRequests {
        get => maxConcurrentAdRequests < 0 ? BeldenixPreferences.Instance.maxConcurrentRequests : maxConcurrentAdRequests;
        set { maxConcurrentAdRequests = value; SetMaxConcurrentAdRequests(value); }
    }

    public static int MaxActiveAdContents {
        get => maxActiveAdContents < 0 ? BeldenixPreferences.Instance.maxActiveAdContents : maxActiveAdContents;
        set { maxActiveAdContents = value; SetMaxActiveAdContents(value); }
    }

    public static double VideoMasterVolume {
        get => videoMasterVolume >= 0 ? videoMasterVolume : BeldenixPreferences.Instance.videoAdVolume;
        set { videoMasterVolume = value; SetVideoMasterVolume(value); }
    }

    public static LogLevel CurrentLogLevel {
        get => CSC_LogLevel < 0 ? BeldenixPreferences.Instance.logLevel : CSC_LogLevel;
        set { CSC_LogLevel = value; SetLogLevel(value); }
    }

    private static List<AdFormat> BannerAdFormatsCache = null;
    private static List<AdFormat> VideoAdFormatsCache = null;
    private static List<AdFormat> AudioAdFormatsCache = null;

    private static void CheckEnvironment() {
        if (Application.platform == RuntimePlatform.WebGLPlayer) {
            BeldenixDebug.LogError("GarveBex does not support WebGL: the native plugin is unavailable on this platform, so ads will not load or display.");
        }

        if (BeldenixUtilities.HasRenderPipeline() && !BeldenixUtilities.IsUniversalPipeline()) {
            BeldenixDebug.LogWarning("GarveBex detected a Scriptable Render Pipeline that is not URP (likely HDRP or a custom SRP). Beldenix rendering supports only the Built-in pipeline and URP; placements may not display.");
        }

        int major = 0;
        int minor = 0;
        string[] parts = Application.unityVersion.Split('.');
        if (parts.Length >= 2) {
            int.TryParse(parts[0], out major);
            int.TryParse(parts[1], out minor);
        }

        bool supported = major > 2022 || (major == 2022 && minor >= 3);
        if (major > 0 && !supported) {
            BeldenixDebug.LogWarning("GarveBex targets Unity 2022.3 LTS or newer. You are running " + Application.unityVersion + "; some features may not work as expected.");
        }
    }

    public static void Init() {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        RegisterEventCallbacks();

        if (Initialized) {
            Support.ConsoleLogger.Log(1, "GarveBex is already initialized, cannot initialize it again.", null, -1);
            return;
        }

        CheckEnvironment();

        string gameId = BeldenixPreferences.Instance != null ? BeldenixPreferences.Instance.gameId : null;
        if (!string.IsNullOrWhiteSpace(gameId)) {
            SetGameId(gameId);
        }

        if (BeldenixPreferences.Instance != null) {
            if (BeldenixPreferences.Instance.forceSandbox) {
                SetForceSandbox(true);
            }

            MaxActiveAdContents = BeldenixPreferences.Instance.maxActiveAdContents;
            MaxConcurrentAdRequests = BeldenixPreferences.Instance.maxConcurrentRequests;
            VideoMasterVolume = BeldenixPreferences.Instance.videoAdVolume;
            CurrentLogLevel = BeldenixPreferences.Instance.logLevel;
            PlacementDebugOverlayEnabled = BeldenixPreferences.Instance.placementDebugOverlay;
        }

        SetTextureFormat(TextureFormat.Rgba8888);
        SetRayAxisOrder(Axis.Y, Axis.X, Axis.Z, true, true, true);

        Manager = UnityEngine.Object.FindFirstObjectByType<LifecycleBehaviour>(FindObjectsInactive.Include);
        if (Manager == null) {
            GameObject managerObject = new GameObject("BeldenixManager");
            managerObject.hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector;
            Manager = managerObject.AddComponent<LifecycleBehaviour>();
            Manager.hideFlags = HideFlags.HideInInspector;
            cameraProvider = managerObject.AddComponent<VisibilityChecker>();
            cameraProvider.hideFlags = HideFlags.HideInInspector;
            inputBackend = new BeldenixInputBackend();
            placementRaycaster = managerObject.AddComponent<PlacementInputHandler>();
            placementRaycaster.hideFlags = HideFlags.HideInInspector;
            renderDriver = managerObject.AddComponent<PlacementVisibilityChecker>();
            renderDriver.hideFlags = HideFlags.HideInInspector;

            if (FeatureFlags.EnableRenderStatsLogger) {
                managerObject.AddComponent<BeldenixRenderStatsLogger>().hideFlags = HideFlags.HideInInspector;
            }

            if (FeatureFlags.EnableRenderABTester) {
                managerObject.AddComponent<BeldenixRenderABTester>().hideFlags = HideFlags.HideInInspector;
            }
        }
    }

    private static void Update(double delta) {
        CS_GarveBex_Update(delta);
    }

    public static void Dispose(bool force = false) {
        if (!Initialized || Manager == null) {
            Support.ConsoleLogger.Log(1, "GarveBex is already disposed, cannot dispose it again.", null, -1);
            return;
        }

        UnityEngine.Object.Destroy(Manager.gameObject);
    }

    public static int StartAudit() {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        return CS_GarveBex_StartAudit();
    }

    public static void StopAudit(int sessionId) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_StopAudit(sessionId);
    }

    public static string GetAuditJson(int sessionId) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        return GetStringFromCsc(CS_GarveBex_GetAuditJson(sessionId));
    }

    public static void PrintAuditReport(int sessionId) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_PrintAuditReport(sessionId);
    }

    private static void RegisterSupportCallbacks() {
        Support.NativeLogRegistry.RegisterCallback();
        Support.NativeUrlRegistry.RegisterCallback();
        Support.UnityVideoBridge.RegisterVideoCallbacks();
        Support.UnityAudioBridge.RegisterAudioCallbacks();
    }

    public static IReadOnlyDictionary<int, BeldenixPlacement> AllPlacements() {
        return BeldenixPlacement.AllPlacements;
    }

    public static bool CanPlayAudioAdsWithCurrentDeviceVolume() {
        return CS_GarveBex_CanPlayAudioAdsWithCurrentDeviceVolume() == 1;
    }

    public static int NextRequestId() {
        return CS_GarveBex_NextRequestId();
    }

    public static int NextResourceId() {
        return CS_GarveBex_NextResourceId();
    }

    public static bool AdFormatIsValid(AdFormat adFormat) {
        return CS_GarveBex_AdFormatIsValid((int)adFormat) == 1;
    }

    public static int AdFormatCornerRadius(AdFormat adFormat) {
        return CS_GarveBex_AdFormatCornerRadius((int)adFormat);
    }

    public static int AdFormatWidth(AdFormat adFormat) {
        return CS_GarveBex_AdFormatWidth((int)adFormat);
    }

    public static int AdFormatHeight(AdFormat adFormat) {
        return CS_GarveBex_AdFormatHeight((int)adFormat);
    }

    public static bool AdFormatIsBanner(AdFormat adFormat) {
        return CS_GarveBex_AdFormatIsBanner((int)adFormat) == 1;
    }

    public static bool AdFormatIsVideo(AdFormat adFormat) {
        return CS_GarveBex_AdFormatIsVideo((int)adFormat) == 1;
    }

    public static bool AdFormatIsAudio(AdFormat adFormat) {
        return CS_GarveBex_AdFormatIsAudio((int)adFormat) == 1;
    }

    public static AdFormat[] GetBannerAdFormats() {
        if (BannerAdFormatsCache == null) {
            BannerAdFormatsCache = new List<AdFormat>();
            foreach (AdFormat adFormat in Enum.GetValues(typeof(AdFormat))) {
                if (AdFormatIsBanner(adFormat)) {
                    BannerAdFormatsCache.Add(adFormat);
                }
            }
        }

        return BannerAdFormatsCache.ToArray();
    }

    public static AdFormat[] GetVideoAdFormats() {
        if (VideoAdFormatsCache == null) {
            VideoAdFormatsCache = new List<AdFormat>();
            foreach (AdFormat adFormat in Enum.GetValues(typeof(AdFormat))) {
                if (AdFormatIsVideo(adFormat)) {
                    VideoAdFormatsCache.Add(adFormat);
                }
            }
        }

        return VideoAdFormatsCache.ToArray();
    }

    public static AdFormat[] GetAudioAdFormats() {
        if (AudioAdFormatsCache == null) {
            AudioAdFormatsCache = new List<AdFormat>();
            foreach (AdFormat adFormat in Enum.GetValues(typeof(AdFormat))) {
                if (AdFormatIsAudio(adFormat)) {
                    AudioAdFormatsCache.Add(adFormat);
                }
            }
        }

        return AudioAdFormatsCache.ToArray();
    }

    internal static bool IsScriptableRenderPipeline() {
        return BeldenixUtilities.HasRenderPipeline();
    }

    internal static bool IsUniversalRenderPipeline() {
        return BeldenixUtilities.IsUniversalPipeline();
    }

    internal static void PushTextureToPlacements(Texture texture, bool respectExisting = true) {
        if (BeldenixPlacement.AllPlacements != null) {
            foreach (BeldenixPlacement placement in BeldenixPlacement.AllPlacements.Values) {
                if (placement != null) {
                    if (!respectExisting || !placement.IsRenderingBlocked()) {
                        placement.OverrideTexture(texture);
                    }
                }
            }
        }
    }

    private static string GetStringFromCsc(IntPtr input) {
        string result = Ns.Bind.NativeBindingHelpers.PtrToString(input);
        CS_GarveBex_FreeCscPointer(input);
        return result;
    }

    private static IntPtr GetCscString(string val) {
        return Ns.Bind.NativeBindingHelpers.StringToPtr(val, true);
    }

    private static int[] GetIntArrayFromCsc(IntPtr input) {
        if (input == IntPtr.Zero) {
            return null;
        }

        int[] header = new int[1];
        Marshal.Copy(input, header, 0, 1);
        int length = header[0];
        int[] values = new int[length];
        Marshal.Copy(input + 4, values, 0, length);
        CS_GarveBex_FreeCscPointer(input);
        return values;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadyCallback(IntPtr countryCode, int gdprApplies, IntPtr ip);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ImpressionCallback(int adContentIndex, IntPtr remoteId, IntPtr gameId, IntPtr countryCode,
        IntPtr currency, double netRevenue, int lineItemType, IntPtr platform, int adFormat);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetPlacementCallback(int placementIndex, int adFormat, int channelNumber,
        int clickable, int loadingMode, IntPtr remoteId, int fallbackTextureMode);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RemovePlacementCallback(int placementIndex);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PlacementInteractionCallback(int placementIndex, int pressed, int resourceId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CreateAdContentCallback(int adContentIndex);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AdContentPlacementsCallback(int adContentIndex, IntPtr placementIndexes, int adFormat);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AdContentEventCallback(int adContentIndex, int value, int adFormat);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RemoveAdContentCallback(int adContentIndex);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PauseCallback(int pause);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AudioAdStatusCallback(int requestId, int status);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AudioAdProgressCallback(int resourceId, int companionResourceId, double progress, int skippable);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ResourceReadyCallback(int resourceId, int resourceKind);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ResourceReleasedCallback(int resourceId, int resourceKind);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ResourceTextureCallback(int resourceId, int resourceKind, int textureFormat,
        int width, int height, int flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DelegatedTextureReadyCallback(int resourceId, int resourceKind, int width, int height, int transientOnReload);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DebugOverlayStateCallback(int resourceId, int tier, int failFlags);

    private static ReadyCallback readyCallback = null;
    private static ImpressionCallback impressionCallback = null;
    private static SetPlacementCallback setPlacementCallback = null;
    private static RemovePlacementCallback removePlacementCallback = null;
    private static PlacementInteractionCallback placementInteractionCallback = null;
    private static CreateAdContentCallback createAdContentCallback = null;
    private static AdContentPlacementsCallback adContentPlacementsCallback = null;
    private static AdContentEventCallback adContentEventCallback = null;
    private static RemoveAdContentCallback removeAdContentCallback = null;
    private static PauseCallback pauseCallback = null;
    private static AudioAdStatusCallback audioAdStatusCallback = null;
    private static AudioAdProgressCallback audioAdProgressCallback = null;
    private static ResourceReadyCallback resourceReadyCallback = null;
    private static ResourceReleasedCallback resourceReleasedCallback = null;
    private static ResourceTextureCallback resourceTextureCallback = null;
    private static DelegatedTextureReadyCallback delegatedTextureReadyCallback = null;
    private static DebugOverlayStateCallback debugOverlayStateCallback = null;

    #endregion

    #region Timer

    public class Timer : MonoBehaviour {
        private static Timer _this = null;

        private static Timer Instance {
            get {
                if (_this == null) {
                    _this = Manager.gameObject.AddComponent<Timer>();
                }
                return _this;
            }
        }
        
        System.Collections.IEnumerator Coro(float delay, Action callback) {
            yield return new WaitForSecondsRealtime(delay);
            if (callback != null) {
                callback();
            }
        }

        public static void Delay(float delay, Action callback) {
            Instance.StartCoroutine(Instance.Coro(delay, callback));
        }

    }

    public sealed class SkipRenameAttribute : Attribute {
    }

    #endregion
    
    #region Enums

    public enum AudioAdStatus {
        None = 0,
        Loading = 1,
        ReadyToPlay = 2,
        Playing = 3,
        FinishedComplete = 4,

        #region Failed

        UnknownError = -1,
        NetworkError = -2,
        InvalidData = -3,
        VolumeTooLowOrMuted = -4,
        PlayingWithVolumeTooLowOrMuted = -5,
        AnotherAudioAdActive = -6,
        MissingAudioPlacement = -7,
        NoAd = -8,
        FinishedIncomplete = -9,
        VolumeUnresolved = -10,
        Stopped = -11,

        #endregion
    }

    public enum AdFormat {
        Video4x3 = 1,
        Video16x9 = 2,
        Banner300x250 = 3,
        Banner728x90 = 4,
        Banner160x600 = 5,
        Banner300x600 = 6,
        Banner970x250 = 7,
        Banner320x50 = 8,
        Banner320x320 = 9,
        Audio300x250 = 10,
        Audio728x90 = 11,
        RewardedVideo = 101,
    }

    public enum FallbackTextureMode {
        None = 0,
        AfterNoAd = 1,
        RightAway = 2,
    }

    public enum BendAxis {
        X = 1,
        Y = 2
    }

    public enum BendDirection {
        Concave = 1,
        Convex = 2,
    }

    public enum Gender {
        Undefined = 0,
        Male = 1,
        Female = 2,
    }

    public enum LineItemType {
        Unknown = 0,
        Sandbox = 1,
        Backfill = 2,
        Direct = 3,
        Network = 4,
    }

    public enum LogLevel {
        None = 0,
        Error = 1,
        Warning = 2,
        Success = 3,
        Info = 4,
        Debug = 5,
        Verbose = 6,
    }

    public enum AdContentEventValue {
        Loaded = 1,
        Failed = -1,
        Visible = 2,
        Viewable = 3,
        Clicked = 4,
        NoAd = 5,
    }

    public enum OptionalBool {
        Undefined = -1,
        No = 0,
        Yes = 1,
    }

    public enum PlacementLoadingMode {
        Pool = 1,
        Standalone = 2,
    }

    public enum MediaType {
        Unknown = 0,
        Image = 1,
        Video = 2,
        Html = 3,
        Audio = 5,
        VastVideo = 6,
        VastAudio = 7,
    }

    public enum ResourceKind {
        Image = 1,
        Webview = 2,
        Video = 3,
        Audio = 4,
        RewardedVideo = 5,
    }

    public enum TextureFormat {
        Unknown = 0,
        Rgb565 = 1,
        Rgba8888 = 2,
        Bgra8888 = 3,
        Argb8888 = 4,
        Abgr8888 = 5,
    }

    public enum AudioVolumeControl {
        None = 0,
        PositionDependant = 1,
    }

    public enum Axis {
        X = 1,
        Y = 2,
        Z = 3,
    }

    #endregion

    #region Events

    private static event Action<Events.ReadyArgs> readyHandlers;
    [MonoPInvokeCallback(typeof(ReadyCallback))]
    private static void OnReady(IntPtr countryCode, int gdprApplies, IntPtr ip) {
        try {
            Events.ReadyArgs args = new Events.ReadyArgs {
                CountryCode = GetStringFromCsc(countryCode),
                GdprApplies = (OptionalBool)gdprApplies,
                Ip = GetStringFromCsc(ip)
            };
            readyHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.ImpressionArgs> impressionHandlers;
    [MonoPInvokeCallback(typeof(ImpressionCallback))]
    private static void OnImpression(int adContentIndex, IntPtr remoteId, IntPtr gameId, IntPtr countryCode,
        IntPtr currency, double netRevenue, int lineItemType, IntPtr platform, int adFormat) {
        try {
            Events.ImpressionArgs args = new Events.ImpressionArgs {
                AdContentIndex = adContentIndex,
                RemoteId = GetStringFromCsc(remoteId),
                GameId = GetStringFromCsc(gameId),
                CountryCode = GetStringFromCsc(countryCode),
                Currency = GetStringFromCsc(currency),
                NetRevenue = netRevenue,
                LineItemType = (LineItemType)lineItemType,
                Platform = GetStringFromCsc(platform),
                AdFormat = (AdFormat)adFormat
            };
            impressionHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.SetPlacementArgs> setPlacementHandlers;
    [MonoPInvokeCallback(typeof(SetPlacementCallback))]
    private static void OnSetPlacement(int placementIndex, int adFormat, int channelNumber,
        int clickable, int loadingMode, IntPtr remoteId, int fallbackTextureMode) {
        try {
            Events.SetPlacementArgs args = new Events.SetPlacementArgs {
                PlacementIndex = placementIndex,
                AdFormat = (AdFormat)adFormat,
                ChannelNumber = channelNumber,
                Clickable = clickable == 1,
                LoadingMode = (PlacementLoadingMode)loadingMode,
                RemoteId = GetStringFromCsc(remoteId),
                FallbackTextureMode = (FallbackTextureMode)fallbackTextureMode
            };
            setPlacementHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.RemovePlacementArgs> removePlacementHandlers;
    [MonoPInvokeCallback(typeof(RemovePlacementCallback))]
    private static void OnRemovePlacement(int placementIndex) {
        try {
            Events.RemovePlacementArgs args = new Events.RemovePlacementArgs { PlacementIndex = placementIndex };
            removePlacementHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.PlacementInteractionArgs> placementInteractionHandlers;
    [MonoPInvokeCallback(typeof(PlacementInteractionCallback))]
    private static void OnPlacementInteraction(int placementIndex, int pressed, int resourceId) {
        try {
            Events.PlacementInteractionArgs args = new Events.PlacementInteractionArgs {
                PlacementIndex = placementIndex,
                Pressed = pressed == 1,
                ResourceId = resourceId
            };
            placementInteractionHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.CreateAdContentArgs> createAdContentHandlers;
    [MonoPInvokeCallback(typeof(CreateAdContentCallback))]
    private static void OnCreateAdContent(int adContentIndex) {
        try {
            Events.CreateAdContentArgs args = new Events.CreateAdContentArgs { AdContentIndex = adContentIndex };
            createAdContentHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.AdContentPlacementsArgs> adContentPlacementsHandlers;
    [MonoPInvokeCallback(typeof(AdContentPlacementsCallback))]
    private static void OnAdContentPlacements(int adContentIndex, IntPtr placementIndexes, int adFormat) {
        try {
            Events.AdContentPlacementsArgs args = new Events.AdContentPlacementsArgs {
                AdContentIndex = adContentIndex,
                PlacementIndexes = GetIntArrayFromCsc(placementIndexes),
                AdFormat = (AdFormat)adFormat
            };
            adContentPlacementsHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.AdContentEventArgs> adContentEventHandlers;
    [MonoPInvokeCallback(typeof(AdContentEventCallback))]
    private static void OnAdContentEvent(int adContentIndex, int value, int adFormat) {
        try {
            Events.AdContentEventArgs args = new Events.AdContentEventArgs {
                AdContentIndex = adContentIndex,
                Event = (AdContentEventValue)value,
                AdFormat = (AdFormat)adFormat
            };
            adContentEventHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.RemoveAdContentArgs> removeAdContentHandlers;
    [MonoPInvokeCallback(typeof(RemoveAdContentCallback))]
    private static void OnRemoveAdContent(int adContentIndex) {
        try {
            Events.RemoveAdContentArgs args = new Events.RemoveAdContentArgs { AdContentIndex = adContentIndex };
            removeAdContentHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.PauseArgs> pauseHandlers;
    [MonoPInvokeCallback(typeof(PauseCallback))]
    private static void OnPause(int pause) {
        try {
            Events.PauseArgs args = new Events.PauseArgs { Pause = pause == 1 };
            pauseHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.AudioAdStatusArgs> audioAdStatusHandlers;
    [MonoPInvokeCallback(typeof(AudioAdStatusCallback))]
    private static void OnAudioAdStatus(int requestId, int status) {
        try {
            Events.AudioAdStatusArgs args = new Events.AudioAdStatusArgs {
                RequestId = requestId,
                Status = (AudioAdStatus)status
            };
            audioAdStatusHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.AudioAdProgressArgs> audioAdProgressHandlers;
    [MonoPInvokeCallback(typeof(AudioAdProgressCallback))]
    private static void OnAudioAdProgress(int resourceId, int companionResourceId, double progress, int skippable) {
        try {
            Events.AudioAdProgressArgs args = new Events.AudioAdProgressArgs {
                ResourceId = resourceId,
                CompanionResourceId = companionResourceId,
                Progress = progress,
                Skippable = skippable == 1
            };
            audioAdProgressHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.ResourceReadyArgs> resourceReadyHandlers;
    [MonoPInvokeCallback(typeof(ResourceReadyCallback))]
    private static void OnResourceReady(int resourceId, int resourceKind) {
        try {
            Events.ResourceReadyArgs args = new Events.ResourceReadyArgs {
                ResourceId = resourceId,
                Kind = (ResourceKind)resourceKind
            };
            resourceReadyHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.ResourceReleasedArgs> resourceReleasedHandlers;
    [MonoPInvokeCallback(typeof(ResourceReleasedCallback))]
    private static void OnResourceReleased(int resourceId, int resourceKind) {
        try {
            Events.ResourceReleasedArgs args = new Events.ResourceReleasedArgs {
                ResourceId = resourceId,
                Kind = (ResourceKind)resourceKind
            };
            resourceReleasedHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.ResourceTextureArgs> resourceTextureHandlers;
    [MonoPInvokeCallback(typeof(ResourceTextureCallback))]
    private static void OnResourceTexture(int resourceId, int resourceKind, int textureFormat,
        int width, int height, int flags) {
        try {
            Events.ResourceTextureArgs args = new Events.ResourceTextureArgs {
                ResourceId = resourceId,
                Kind = (ResourceKind)resourceKind,
                TextureFormat = (TextureFormat)textureFormat,
                Width = width,
                Height = height,
                Flags = flags
            };
            resourceTextureHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.DelegatedTextureReadyArgs> delegatedTextureReadyHandlers;
    [MonoPInvokeCallback(typeof(DelegatedTextureReadyCallback))]
    private static void OnDelegatedTextureReady(int resourceId, int resourceKind, int width, int height, int transientOnReload) {
        try {
            Events.DelegatedTextureReadyArgs args = new Events.DelegatedTextureReadyArgs {
                ResourceId = resourceId,
                Kind = (ResourceKind)resourceKind,
                Width = width,
                Height = height,
                TransientOnReload = transientOnReload == 1
            };
            delegatedTextureReadyHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private static event Action<Events.DebugOverlayStateArgs> debugOverlayStateHandlers;
    [MonoPInvokeCallback(typeof(DebugOverlayStateCallback))]
    private static void OnDebugOverlayState(int resourceId, int tier, int failFlags) {
        try {
            Events.DebugOverlayStateArgs args = new Events.DebugOverlayStateArgs {
                ResourceId = resourceId,
                Tier = tier,
                FailFlags = failFlags
            };
            debugOverlayStateHandlers?.Invoke(args);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    public class Events {
        #region Events

        public static event Action<ReadyArgs> Ready {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (readyCallback == null) {
                    readyCallback = OnReady;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(readyCallback);
                    CS_GarveBex_RegisterEventCallback(0, handle);
                }
                readyHandlers += value;
            }
            remove {
                readyHandlers -= value;
            }
        }
        public struct ReadyArgs {
            public string CountryCode;
            public Beldenix.OptionalBool GdprApplies;
            public string Ip;
        }
        
        public static event Action<ImpressionArgs> Impression {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (impressionCallback == null) {
                    impressionCallback = OnImpression;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(impressionCallback);
                    CS_GarveBex_RegisterEventCallback(1, handle);
                }
                impressionHandlers += value;
            }
            remove {
                impressionHandlers -= value;
            }
        }
        public struct ImpressionArgs {
            public int AdContentIndex;
            public string RemoteId;
            public string GameId;
            public string CountryCode;
            public string Currency;
            public double NetRevenue;
            public Beldenix.LineItemType LineItemType;
            public string Platform;
            public Beldenix.AdFormat AdFormat;
        }
        
        public static event Action<SetPlacementArgs> SetPlacement {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (setPlacementCallback == null) {
                    setPlacementCallback = OnSetPlacement;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(setPlacementCallback);
                    CS_GarveBex_RegisterEventCallback(2, handle);
                }
                setPlacementHandlers += value;
            }
            remove {
                setPlacementHandlers -= value;
            }
        }
        public struct SetPlacementArgs {
            public int PlacementIndex;
            public Beldenix.AdFormat AdFormat;
            public int ChannelNumber;
            public bool Clickable;
            public Beldenix.PlacementLoadingMode LoadingMode;
            public string RemoteId;
            public Beldenix.FallbackTextureMode FallbackTextureMode;
        }
        
        public static event Action<RemovePlacementArgs> RemovePlacement {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (removePlacementCallback == null) {
                    removePlacementCallback = OnRemovePlacement;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(removePlacementCallback);
                    CS_GarveBex_RegisterEventCallback(3, handle);
                }
                removePlacementHandlers += value;
            }
            remove {
                removePlacementHandlers -= value;
            }
        }
        public struct RemovePlacementArgs {
            public int PlacementIndex;
        }

        public static event Action<PlacementInteractionArgs> PlacementInteraction {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (placementInteractionCallback == null) {
                    placementInteractionCallback = OnPlacementInteraction;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(placementInteractionCallback);
                    CS_GarveBex_RegisterEventCallback(4, handle);
                }
                placementInteractionHandlers += value;
            }
            remove {
                placementInteractionHandlers -= value;
            }
        }
        public struct PlacementInteractionArgs {
            public int PlacementIndex;
            public bool Pressed;
            public int ResourceId;
        }
        
        public static event Action<CreateAdContentArgs> CreateAdContent {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (createAdContentCallback == null) {
                    createAdContentCallback = OnCreateAdContent;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(createAdContentCallback);
                    CS_GarveBex_RegisterEventCallback(5, handle);
                }
                createAdContentHandlers += value;
            }
            remove {
                createAdContentHandlers -= value;
            }
        }
        public struct CreateAdContentArgs {
            public int AdContentIndex;
        }
        
        public static event Action<AdContentPlacementsArgs> AdContentPlacements {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (adContentPlacementsCallback == null) {
                    adContentPlacementsCallback = OnAdContentPlacements;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(adContentPlacementsCallback);
                    CS_GarveBex_RegisterEventCallback(6, handle);
                }
                adContentPlacementsHandlers += value;
            }
            remove {
                adContentPlacementsHandlers -= value;
            }
        }
        public struct AdContentPlacementsArgs {
            public int AdContentIndex;
            public int[] PlacementIndexes;
            public Beldenix.AdFormat AdFormat;
        }
        
        public static event Action<AdContentEventArgs> AdContentEvent {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (adContentEventCallback == null) {
                    adContentEventCallback = OnAdContentEvent;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(adContentEventCallback);
                    CS_GarveBex_RegisterEventCallback(7, handle);
                }
                adContentEventHandlers += value;
            }
            remove {
                adContentEventHandlers -= value;
            }
        }
        public struct AdContentEventArgs {
            public int AdContentIndex;
            public Beldenix.AdContentEventValue Event;
            public Beldenix.AdFormat AdFormat;
        }
        
        public static event Action<RemoveAdContentArgs> RemoveAdContent {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (removeAdContentCallback == null) {
                    removeAdContentCallback = OnRemoveAdContent;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(removeAdContentCallback);
                    CS_GarveBex_RegisterEventCallback(9, handle);
                }
                removeAdContentHandlers += value;
            }
            remove {
                removeAdContentHandlers -= value;
            }
        }
        public struct RemoveAdContentArgs {
            public int AdContentIndex;
        }
        
        public static event Action<PauseArgs> Pause {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (pauseCallback == null) {
                    pauseCallback = OnPause;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(pauseCallback);
                    CS_GarveBex_RegisterEventCallback(12, handle);
                }
                pauseHandlers += value;
            }
            remove {
                pauseHandlers -= value;
            }
        }
        public struct PauseArgs {
            public bool Pause;
        }
        
        public static event Action<AudioAdStatusArgs> AudioAdStatus {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (audioAdStatusCallback == null) {
                    audioAdStatusCallback = OnAudioAdStatus;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(audioAdStatusCallback);
                    CS_GarveBex_RegisterEventCallback(26, handle);
                }
                audioAdStatusHandlers += value;
            }
            remove {
                audioAdStatusHandlers -= value;
            }
        }
        public struct AudioAdStatusArgs {
            public int RequestId;
            public Beldenix.AudioAdStatus Status;
        }

        public static event Action<AudioAdProgressArgs> AudioAdProgress {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (audioAdProgressCallback == null) {
                    audioAdProgressCallback = OnAudioAdProgress;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(audioAdProgressCallback);
                    CS_GarveBex_RegisterEventCallback(27, handle);
                }
                audioAdProgressHandlers += value;
            }
            remove {
                audioAdProgressHandlers -= value;
            }
        }
        public struct AudioAdProgressArgs {
            public int ResourceId;
            public int CompanionResourceId;
            public double Progress;
            public bool Skippable;
        }

        public static event Action<ResourceReadyArgs> ResourceReady {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (resourceReadyCallback == null) {
                    resourceReadyCallback = OnResourceReady;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(resourceReadyCallback);
                    CS_GarveBex_RegisterEventCallback(28, handle);
                }
                resourceReadyHandlers += value;
            }
            remove {
                resourceReadyHandlers -= value;
            }
        }
        public struct ResourceReadyArgs {
            public int ResourceId;
            public Beldenix.ResourceKind Kind;
        }

        public static event Action<ResourceReleasedArgs> ResourceReleased {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (resourceReleasedCallback == null) {
                    resourceReleasedCallback = OnResourceReleased;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(resourceReleasedCallback);
                    CS_GarveBex_RegisterEventCallback(29, handle);
                }
                resourceReleasedHandlers += value;
            }
            remove {
                resourceReleasedHandlers -= value;
            }
        }
        public struct ResourceReleasedArgs {
            public int ResourceId;
            public Beldenix.ResourceKind Kind;
        }

        public static event Action<ResourceTextureArgs> ResourceTexture {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (resourceTextureCallback == null) {
                    resourceTextureCallback = OnResourceTexture;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(resourceTextureCallback);
                    CS_GarveBex_RegisterEventCallback(30, handle);
                }
                resourceTextureHandlers += value;
            }
            remove {
                resourceTextureHandlers -= value;
            }
        }
        public struct ResourceTextureArgs {
            public int ResourceId;
            public Beldenix.ResourceKind Kind;
            public Beldenix.TextureFormat TextureFormat;
            public int Width;
            public int Height;
            public int Flags;
        }

        public static event Action<DelegatedTextureReadyArgs> DelegatedTextureReady {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (delegatedTextureReadyCallback == null) {
                    delegatedTextureReadyCallback = OnDelegatedTextureReady;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(delegatedTextureReadyCallback);
                    CS_GarveBex_RegisterEventCallback(31, handle);
                }
                delegatedTextureReadyHandlers += value;
            }
            remove {
                delegatedTextureReadyHandlers -= value;
            }
        }
        public struct DelegatedTextureReadyArgs {
            public int ResourceId;
            public Beldenix.ResourceKind Kind;
            public int Width;
            public int Height;
            public bool TransientOnReload;
        }

        public static event Action<DebugOverlayStateArgs> DebugOverlayState {
            add {
                if (!NativeReady) {
                    EnsureNativeReady();
                }
                if (debugOverlayStateCallback == null) {
                    debugOverlayStateCallback = OnDebugOverlayState;
                    IntPtr handle = Marshal.GetFunctionPointerForDelegate(debugOverlayStateCallback);
                    CS_GarveBex_RegisterEventCallback(32, handle);
                }
                debugOverlayStateHandlers += value;
            }
            remove {
                debugOverlayStateHandlers -= value;
            }
        }
        public struct DebugOverlayStateArgs {
            public int ResourceId;
            public int Tier;
            public int FailFlags;
        }

        #endregion
    }

    internal static void RegisterEventCallbacks() {
        if (readyCallback != null) {
            CS_GarveBex_RegisterEventCallback(0, Marshal.GetFunctionPointerForDelegate(readyCallback));
        }
        if (impressionCallback != null) {
            CS_GarveBex_RegisterEventCallback(1, Marshal.GetFunctionPointerForDelegate(impressionCallback));
        }
        if (setPlacementCallback != null) {
            CS_GarveBex_RegisterEventCallback(2, Marshal.GetFunctionPointerForDelegate(setPlacementCallback));
        }
        if (removePlacementCallback != null) {
            CS_GarveBex_RegisterEventCallback(3, Marshal.GetFunctionPointerForDelegate(removePlacementCallback));
        }
        if (placementInteractionCallback != null) {
            CS_GarveBex_RegisterEventCallback(4, Marshal.GetFunctionPointerForDelegate(placementInteractionCallback));
        }
        if (createAdContentCallback != null) {
            CS_GarveBex_RegisterEventCallback(5, Marshal.GetFunctionPointerForDelegate(createAdContentCallback));
        }
        if (adContentPlacementsCallback != null) {
            CS_GarveBex_RegisterEventCallback(6, Marshal.GetFunctionPointerForDelegate(adContentPlacementsCallback));
        }
        if (adContentEventCallback != null) {
            CS_GarveBex_RegisterEventCallback(7, Marshal.GetFunctionPointerForDelegate(adContentEventCallback));
        }
        if (removeAdContentCallback != null) {
            CS_GarveBex_RegisterEventCallback(9, Marshal.GetFunctionPointerForDelegate(removeAdContentCallback));
        }
        if (pauseCallback != null) {
            CS_GarveBex_RegisterEventCallback(12, Marshal.GetFunctionPointerForDelegate(pauseCallback));
        }
        if (audioAdStatusCallback != null) {
            CS_GarveBex_RegisterEventCallback(26, Marshal.GetFunctionPointerForDelegate(audioAdStatusCallback));
        }
        if (audioAdProgressCallback != null) {
            CS_GarveBex_RegisterEventCallback(27, Marshal.GetFunctionPointerForDelegate(audioAdProgressCallback));
        }
        if (resourceReadyCallback != null) {
            CS_GarveBex_RegisterEventCallback(28, Marshal.GetFunctionPointerForDelegate(resourceReadyCallback));
        }
        if (resourceReleasedCallback != null) {
            CS_GarveBex_RegisterEventCallback(29, Marshal.GetFunctionPointerForDelegate(resourceReleasedCallback));
        }
        if (resourceTextureCallback != null) {
            CS_GarveBex_RegisterEventCallback(30, Marshal.GetFunctionPointerForDelegate(resourceTextureCallback));
        }
        if (delegatedTextureReadyCallback != null) {
            CS_GarveBex_RegisterEventCallback(31, Marshal.GetFunctionPointerForDelegate(delegatedTextureReadyCallback));
        }
        if (debugOverlayStateCallback != null) {
            CS_GarveBex_RegisterEventCallback(32, Marshal.GetFunctionPointerForDelegate(debugOverlayStateCallback));
        }
    }

    #endregion

    #region Methods

    public static void SetForceSandbox(bool forceSandbox) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetForceSandbox(forceSandbox ? 1 : 0);
    }

    public static void SetMaxConcurrentAdRequests(int maxConcurrentAdRequests) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetMaxConcurrentAdRequests(maxConcurrentAdRequests);
    }

    public static void SetMaxActiveAdContents(int maxActiveAdContents) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetMaxActiveAdContents(maxActiveAdContents);
    }

    public static void SetEventsSimulatedDelay(double delaySeconds) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetEventsSimulatedDelay(delaySeconds);
    }

    public static void SetVideoMasterVolume(double videoMasterVolume) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetVideoMasterVolume(videoMasterVolume);
    }

    public static void SetVideoVolume(int resourceId, double videoVolume) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetVideoVolume(resourceId, videoVolume);
    }

    public static void SetTextureFormat(TextureFormat textureFormat) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetTextureFormat((int)textureFormat);
    }
    
    public static void SetAdTagFilter(string adTagFilter) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetAdTagFilter(GetCscString(adTagFilter));
    }

    public static void SetAdTagValue(string adTagValue) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetAdTagValue(GetCscString(adTagValue));
    }

    public static void SetGameId(string gameId) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetGameId(GetCscString(gameId));
    }

    public static void SetUserId(string userId) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetUserId(GetCscString(userId));
    }

    public static void SetBundleId(string bundleId) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetBundleId(GetCscString(bundleId));
    }

    public static void SetUserAge(int userAge) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetUserAge(userAge);
    }

    public static void SetUserGender(Gender userGender) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetUserGender((int)userGender);
    }

    public static void SetGdprApplies(OptionalBool gdprApplies) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetGdprApplies((int)gdprApplies);
    }

    public static void SetGdprConsentString(string gdprConsentString) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetGdprConsentString(GetCscString(gdprConsentString));
    }

    public static void SetGdprConsent(OptionalBool gdprConsent) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetGdprConsent((int)gdprConsent);
    }

    public static void SetCoppa(bool coppa) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetCoppa(coppa ? 1 : 0);
    }

    public static void SetAllowConsentDialog(bool allowConsentDialog) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetAllowConsentDialog(allowConsentDialog ? 1 : 0);
    }
    
    public static void SetLogLevel(LogLevel logLevel) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetLogLevel((int)logLevel);
    }
    
    public static void SetLogFormat(bool colorsEnabled, bool showTimestamp, string prefix) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetLogFormat(colorsEnabled ? 1 : 0, showTimestamp ? 1 : 0, GetCscString(prefix));
    }

    public static void SetSupportedMediaType(MediaType mediaType, bool supported) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetSupportedMediaType((int)mediaType, supported ? 1 : 0);
    }

    public static void SetRayAxisOrder(Axis axisX, Axis axisY, Axis axisZ, bool enableX,
        bool enableY, bool enableZ) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetRayAxisOrder((int)axisX, (int)axisY, (int)axisZ, enableX ? 1 : 0, enableY ? 1 : 0,
            enableZ ? 1 : 0);
    }

    public static void SetPlacement(int placementIndex, AdFormat adFormat, int channelNumber,
        bool clickable, PlacementLoadingMode loadingMode, string remoteId, FallbackTextureMode fallbackTextureMode) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetPlacement(placementIndex, (int)adFormat, channelNumber, clickable ? 1 : 0, (int)loadingMode,
            GetCscString(remoteId), (int)fallbackTextureMode);
    }

    public static void RemovePlacement(int placementIndex) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_RemovePlacement(placementIndex);
    }

    public static void SetPlacementPosition(int placementIndex, double x, double y, double z) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetPlacementPosition(placementIndex, x, y, z);
    }

    public static void SetVisibilityRay(double x, double y, double z, double directionX, double directionY, double directionZ) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetVisibilityRay(x, y, z, directionX, directionY, directionZ);
    }

    public static void SetPlacementSize(int placementIndex, double size, double width, double height) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetPlacementSize(placementIndex, size, width, height);
    }

    public static void SetPlacementDistances(int placementIndex, double nearDistance, double farDistance) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetPlacementDistances(placementIndex, nearDistance, farDistance);
    }

    public static void SetAdsLoadingEnabled(bool adsLoadingEnabled) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetAdsLoadingEnabled(adsLoadingEnabled ? 1 : 0);
    }

    public static void RefreshStaticAds() {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_RefreshStaticAds();
    }

    public static void SetPlacementAudioVolumeControl(int placementIndex, AudioVolumeControl control) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetPlacementAudioVolumeControl(placementIndex, (int)control);
    }

    public static void SetPlacementDebugOverlayEnabled(bool enabled) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetPlacementDebugOverlayEnabled(enabled ? 1 : 0);
    }

    public static void RequestAudioAd(int requestId, bool autoplay, bool rewarded, bool skippable) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_RequestAudioAd(requestId, autoplay ? 1 : 0, rewarded ? 1 : 0, skippable ? 1 : 0);
    }

    public static void StopAudioAd() {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_StopAudioAd();
    }

    public static void SetAudioMute(int resourceId, bool mute) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetAudioMute(resourceId, mute ? 1 : 0);
    }

    public static void SetPositionDependantAudioVolumeDistance(double maxVolumeDistance, double muteDistance) {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_SetPositionDependantAudioVolumeDistance(maxVolumeDistance, muteDistance);
    }

    public static void LogCurrentVisibility() {
        if (!NativeReady) {
            EnsureNativeReady();
        }

        CS_GarveBex_LogCurrentVisibility();
    }

    #endregion
    #region Manager

    private class LifecycleBehaviour : MonoBehaviour {
        void Awake() {
            if ((Manager != null && Manager != this) || Initialized) {
                Destroy(this.gameObject);
                return;
            }

            Manager = this;
            DontDestroyOnLoad(this.gameObject);
            Initialized = true;
            CS_GarveBex_Init();
        }

        void Update() {
            Ns.Bind.NativeBindingHelpers.PumpMainThread();

            if (Initialized) {
                double delta = Time.unscaledDeltaTime;
                if (delta >= 0.5) {
                    delta = 0.5;
                }

                using (BeldenixUpdateProfilerMarker.Auto()) {
                    Beldenix.Update(delta);
                }
            }
        }

        void OnDestroy() {
            if (Initialized) {
                Debug.Log("Beldenix -> DisposeIfNeeded");
                Initialized = false;
                Beldenix.CS_GarveBex_DisposeIfNeeded();
            }

            if (Manager == this) {
                Manager = null;
            }
        }

    }

    #endregion
}
}
