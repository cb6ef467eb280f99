// Stand-in for UnityEngine.Camera: its settings kept as set, and the projection maths done for real
// (viewport (0,0) bottom-left to (1,1) top-right, z = distance along the camera's forward; screen =
// viewport scaled to the camera's pixel rect). Nothing is drawn: each frame the render loop (RenderLoop.cs)
// raises the render-pipeline callbacks for every enabled camera, as the Universal Render Pipeline does.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    [Flags]
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>Raised before each camera renders under the built-in pipeline: never here, as the project's pipeline is URP.</summary>
        public static CameraCallback onPreRender;

        /// <summary>Raised after each camera renders under the built-in pipeline: never here, as the project's pipeline is URP.</summary>
        public static CameraCallback onPostRender;

        float? aspectOverride;

        public Camera() { RenderLoop.Hook(); }

        /// <summary>The first enabled camera tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (var cam in Engine.FindAll<Camera>(false))
                    if (cam.enabled && cam.CompareTag("MainCamera")) return cam;
                return null;
            }
        }

        /// <summary>Every enabled camera on an active object.</summary>
        public static Camera[] allCameras => Enabled().ToArray();

        internal static List<Camera> Enabled()
        {
            var list = new List<Camera>();
            foreach (var cam in Engine.FindAll<Camera>(false)) if (cam.enabled) list.Add(cam);
            return list;
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public bool forceIntoRenderTexture { get; set; }

        /// <summary>Where the camera renders: null for the screen.</summary>
        public RenderTexture targetTexture { get; set; }

        /// <summary>The normalized viewport rect on the target.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>The rect on the target in pixels: <see cref="rect"/> scaled to the target texture, else the screen.</summary>
        public Rect pixelRect
        {
            get
            {
                float tw = targetTexture != null ? targetTexture.width : Screen.width;
                float th = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                float x0 = Mathf.Clamp01(r.x), y0 = Mathf.Clamp01(r.y);
                float x1 = Mathf.Clamp01(r.x + r.width), y1 = Mathf.Clamp01(r.y + r.height);
                return new Rect(x0 * tw, y0 * th, Math.Max(0f, x1 - x0) * tw, Math.Max(0f, y1 - y0) * th);
            }
            set
            {
                float tw = targetTexture != null ? targetTexture.width : Screen.width;
                float th = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / tw, value.y / th, value.width / tw, value.height / th);
            }
        }

        public int pixelWidth => (int)Math.Round(pixelRect.width);

        public int pixelHeight => (int)Math.Round(pixelRect.height);

        /// <summary>Width over height: the pixel rect's unless set; <see cref="ResetAspect"/> returns to that.</summary>
        public float aspect
        {
            get
            {
                if (aspectOverride.HasValue) return aspectOverride.Value;
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set => aspectOverride = value;
        }

        public void ResetAspect() => aspectOverride = null;

        public static float VerticalToHorizontalFieldOfView(float verticalFieldOfView, float aspectRatio)
            => 2f * (float)Math.Atan(Math.Tan(verticalFieldOfView * Mathf.Deg2Rad * 0.5f) * aspectRatio) * Mathf.Rad2Deg;

        // ---- projection maths ----

        // The view uses the camera's position and rotation (not its scale), as Unity's view matrix does.
        Vector3 ToView(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        Vector3 FromView(Vector3 view) => transform.position + transform.rotation * view;

        /// <summary>Half the view's size at distance 1 (perspective) or in world units (orthographic).</summary>
        Vector2 HalfExtent()
        {
            if (orthographic) return new Vector2(orthographicSize * aspect, orthographicSize);
            float tanV = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector2(tanV * aspect, tanV);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = ToView(position);
            Vector2 h = HalfExtent();
            float scale = orthographic ? 1f : v.z;
            return new Vector3(0.5f + 0.5f * v.x / (h.x * scale), 0.5f + 0.5f * v.y / (h.y * scale), v.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        /// <summary>The world point at viewport (x, y) and z world units in front of the camera.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 h = HalfExtent();
            float scale = orthographic ? 1f : position.z;
            return FromView(new Vector3((position.x - 0.5f) * 2f * h.x * scale, (position.y - 0.5f) * 2f * h.y * scale, position.z));
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }

        /// <summary>The ray from the camera through a screen point: from the near plane, away from the camera.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 vp = ScreenToViewportPoint(pos);
            Vector3 near = ViewportToWorldPoint(new Vector3(vp.x, vp.y, nearClipPlane));
            Vector3 direction = orthographic ? transform.rotation * Vector3.forward : near - transform.position;
            return new Ray(near, direction);
        }

        Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.width != 0f ? (position.x - p.x) / p.width : 0f, p.height != 0f ? (position.y - p.y) / p.height : 0f, position.z);
        }

        /// <summary>The six planes bounding what this camera sees, normals inward, in Unity's order: left, right,
        /// bottom, top, near, far.</summary>
        internal Plane[] FrustumPlanes()
        {
            Vector3 p = transform.position;
            Quaternion q = transform.rotation;
            Vector3 f = q * Vector3.forward, r = q * Vector3.right, u = q * Vector3.up;
            Vector2 h = HalfExtent();
            var planes = new Plane[6];
            if (orthographic)
            {
                planes[0] = new Plane(r, p - r * h.x);
                planes[1] = new Plane(-r, p + r * h.x);
                planes[2] = new Plane(u, p - u * h.y);
                planes[3] = new Plane(-u, p + u * h.y);
            }
            else
            {
                planes[0] = new Plane(r + f * h.x, p);
                planes[1] = new Plane(-r + f * h.x, p);
                planes[2] = new Plane(u + f * h.y, p);
                planes[3] = new Plane(-u + f * h.y, p);
            }
            planes[4] = new Plane(f, p + f * nearClipPlane);
            planes[5] = new Plane(-f, p + f * farClipPlane);
            return planes;
        }

        // ---- rendering ----

        /// <summary>Renders the camera now: nothing is drawn; the pipeline's camera callbacks run for it.</summary>
        public void Render() => RenderLoop.RenderCamera(this);

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffer == null) throw new NullReferenceException("buffer is null");
        }
    }

    /// <summary>Stand-in for UnityEngine.Screen: the player's 1920x1080 window.</summary>
    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    /// <summary>Stand-in for UnityEngine.Cursor: the lock state and visibility kept as set.</summary>
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;

        internal static void Reset()
        {
            lockState = CursorLockMode.None;
            visible = true;
        }
    }

    /// <summary>Stand-in for UnityEngine.QualitySettings: one quality level, "High", and the vSync count kept as set.</summary>
    public static class QualitySettings
    {
        static readonly string[] levelNames = { "High" };

        public static int vSyncCount { get; set; } = 1;

        public static string[] names => (string[])levelNames.Clone();

        public static int GetQualityLevel() => 0;
    }

    /// <summary>Stand-in for UnityEngine.SystemInfo: the machine as the game asks about it.</summary>
    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => true;

        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;

        public static string graphicsDeviceName => "Stand-in GPU (nothing is drawn)";

        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        BeforeDepthTexture = 0, AfterDepthTexture = 1, BeforeDepthNormalsTexture = 2, AfterDepthNormalsTexture = 3,
        BeforeGBuffer = 4, AfterGBuffer = 5, BeforeLighting = 6, AfterLighting = 7, BeforeFinalPass = 8, AfterFinalPass = 9,
        BeforeForwardOpaque = 10, AfterForwardOpaque = 11, BeforeImageEffectsOpaque = 12, AfterImageEffectsOpaque = 13,
        BeforeSkybox = 14, AfterSkybox = 15, BeforeForwardAlpha = 16, AfterForwardAlpha = 17,
        BeforeImageEffects = 18, AfterImageEffects = 19, AfterEverything = 20,
    }

    public enum GraphicsDeviceType
    {
        Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21,
    }
}
