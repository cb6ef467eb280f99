using System.Collections.Generic;
using System.Runtime.InteropServices;
using GarveBex.Support;
using UnityEngine;
using UnityEngine.UI;

namespace GarveBex
{
    /// <summary>
    /// An ad placement: a quad in the scene (or a RawImage on a screen canvas) that the SDK fills with ads.
    /// While enabled it is registered with the SDK (started first when needed) and keeps it told where the
    /// placement is and how large; it takes the visibility scores of the SDK's checker and hands taps on it,
    /// and its mute, to the SDK. It shows the picture of the ad content placed on it, and its own again when the
    /// content goes.
    /// </summary>
    public class BeldenixPlacement : MonoBehaviour
    {
        [DllImport("beldenix.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CS_GarveBex_SetPlacementVisibility(int placementIndex, double area, double facing, double occlusion);

        [DllImport("beldenix.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CS_GarveBex_PlacementInteract(int placementIndex, double u, double v);

        /// <summary>The enabled placements by placement id.</summary>
        internal static readonly Dictionary<int, BeldenixPlacement> AllPlacements = new Dictionary<int, BeldenixPlacement>();

        /// <summary>
        /// Ids only go up and are never handed out again, so an id freed by a destroyed placement
        /// stays unused.
        /// </summary>
        private static int nextPlacementId;

        /// <summary>
        /// Static, so the SDK's texture handlers are joined once for all placements; joined per
        /// placement, they would run once per join for each event.
        /// </summary>
        private static bool pluginTexturesJoined;

        public Beldenix.AdFormat adFormat = Beldenix.AdFormat.Video16x9;
        public int channelNumber;
        public bool clickInteraction = true;
        public Beldenix.PlacementLoadingMode loadingMode = Beldenix.PlacementLoadingMode.Pool;
        public string remoteId;
        public Beldenix.FallbackTextureMode fallbackTextureMode = Beldenix.FallbackTextureMode.AfterNoAd;
        public float nearDistance = 0.5f;
        public float farDistance = 40f;
        public float meshBendAmount;
        public Beldenix.BendAxis meshBendAxis = Beldenix.BendAxis.Y;
        public Beldenix.BendDirection meshBendDirection = Beldenix.BendDirection.Concave;
        public Renderer meshRenderer;
        public RawImage rawImage;

        /// <summary>
        /// NonSerialized, so an Instantiate copy starts at -1 and takes a fresh id instead of its
        /// source's; the id is kept across disable and enable.
        /// </summary>
        [System.NonSerialized]
        public int placementId = -1;

        // The last two GPU checks, one per paint colour: occlusion per sample ray.
        internal float[][] occlusionHistory;
        internal int occlusionHistoryIndex;
        internal bool occlusionHistoryFull;

        /// <summary>The last scores of the visibility checker: screen area, facing, occlusion (0 to 1 each).</summary>
        public Vector3 Visibility { get; private set; }

        public bool Muted { get; private set; }

        /// <summary>
        /// -1 means no ad content is known yet. It is set from the SDK's interaction event and
        /// cleared on release and on disable.
        /// </summary>
        private int resourceId = -1;
        private Vector3[] samplePoints;
        /// <summary>
        /// The position and lossy scale last sent, so Update sends only changes.
        /// </summary>
        private Vector3 sentPosition;
        private Vector3 sentScale;
        /// <summary>
        /// While true, shownTexture holds the placement's own picture, taken when the first
        /// override went up.
        /// </summary>
        private bool textureOverridden;
        private Texture shownTexture;
        private Texture contentTexture;

        private void Awake()
        {
            // Only when neither is set: a RawImage placement keeps meshRenderer null, so
            // IsRenderingBlocked is true for it.
            if (meshRenderer == null && rawImage == null)
            {
                meshRenderer = GetComponent<Renderer>();
            }
        }

        private void OnEnable()
        {
            // Init runs before the placement calls below, which go to the SDK.
            if (!Beldenix.IsInitialized())
            {
                Beldenix.Init();
            }
            if (!pluginTexturesJoined)
            {
                // The SDK makes and releases the plugin textures (an image ad's picture) as the native side reports them.
                Beldenix.Events.ResourceTexture += PluginTexture.CreateResource;
                Beldenix.Events.ResourceReleased += PluginTexture.ReleaseResource;
                pluginTexturesJoined = true;
            }
            // Kept across disable and enable, so the SDK sees the same placement id again.
            if (placementId == -1)
            {
                placementId = nextPlacementId++;
            }
            // Indexer, not Add: re-enabling overwrites its own entry instead of throwing.
            AllPlacements[placementId] = this;
            // Joined on every enable and left in OnDisable; the two lists must stay matched or a
            // handler runs twice per event.
            Beldenix.Events.PlacementInteraction += OnPlacementInteraction;
            Beldenix.Events.ResourceReady += OnResourceReady;
            Beldenix.Events.ResourceReleased += OnResourceReleased;
            Beldenix.SetPlacement(placementId, adFormat, channelNumber, clickInteraction, loadingMode, remoteId, fallbackTextureMode);
            Beldenix.SetPlacementDistances(placementId, nearDistance, farDistance);
            // Sent even when unchanged. The sent values may still match from an earlier enable, or
            // both be zero, while the SDK has just had the placement set anew.
            SendTransform(true);
        }

        private void OnDisable()
        {
            Beldenix.Events.PlacementInteraction -= OnPlacementInteraction;
            Beldenix.Events.ResourceReady -= OnResourceReady;
            Beldenix.Events.ResourceReleased -= OnResourceReleased;
            // Leaves the table and the SDK; the id stays for a later enable.
            AllPlacements.Remove(placementId);
            Beldenix.RemovePlacement(placementId);
            // Forgets its content, so a re-enable shows no stale ad; with contentTexture null,
            // OverrideTexture(null) puts its own picture back.
            resourceId = -1;
            contentTexture = null;
            OverrideTexture(null);
        }

        private void Update()
        {
            SendTransform(false);
        }

        private void SendTransform(bool always)
        {
            Vector3 position = transform.position;
            Vector3 scale = transform.lossyScale;
            // Unity's Vector3 == is approximate (within about 1e-5), so smaller jitter is not
            // sent.
            if (!always && position == sentPosition && scale == sentScale)
            {
                return;
            }
            sentPosition = position;
            sentScale = scale;
            Beldenix.SetPlacementPosition(placementId, position.x, position.y, position.z);
            // The larger side, then width and height: a scale of (3.2, 1.8, 1) sends 3.2, 3.2,
            // 1.8. z is ignored.
            Beldenix.SetPlacementSize(placementId, Mathf.Max(scale.x, scale.y), scale.x, scale.y);
        }

        // The SDK names the resource a placement's interaction concerns, its ad content's: the one its mute applies to.
        private void OnPlacementInteraction(Beldenix.Events.PlacementInteractionArgs args)
        {
            if (args.PlacementIndex == placementId)
            {
                // The content's resource is learned here; a mute toggled before that is applied
                // now.
                resourceId = args.ResourceId;
                if (Muted)
                {
                    Beldenix.SetAudioMute(resourceId, true);
                }
            }
        }

        // Its content's resource ready: its picture (an image's plugin texture, a video's content texture) shows.
        private void OnResourceReady(Beldenix.Events.ResourceReadyArgs args)
        {
            // Events come for every placement's resources; only its own content's count.
            if (args.ResourceId == resourceId)
            {
                // Either lookup can give null, and then OverrideTexture(null) leaves or puts back
                // its own picture.
                contentTexture = args.Kind == Beldenix.ResourceKind.Image
                    ? PluginTexture.Find(resourceId)?.Texture
                    : MediaResource.Instances.Get(resourceId)?.GetTexture();
                OverrideTexture(null);
            }
        }

        // Its content's resource released: its own picture again, or none when it has no fallback.
        private void OnResourceReleased(Beldenix.Events.ResourceReleasedArgs args)
        {
            if (args.ResourceId == resourceId)
            {
                resourceId = -1;
                // With FallbackTextureMode.None the placement turns black instead of showing its
                // own picture; otherwise null lets its own picture return.
                contentTexture = fallbackTextureMode == Beldenix.FallbackTextureMode.None ? Texture2D.blackTexture : null;
                OverrideTexture(null);
            }
        }

        public bool IsUiPlacement() => rawImage != null;

        /// <summary>A placement on a screen canvas: its sample points are screen pixels.</summary>
        public bool IsOverlay() => IsUiPlacement();

        /// <summary>No mesh of this placement is drawn (it shows on a canvas, or its renderer is off).</summary>
        public bool IsRenderingBlocked() => meshRenderer == null || !meshRenderer.enabled;

        /// <summary>Points spread over the placement, rows by columns: world points on its quad, screen pixels on a canvas.</summary>
        public Vector3[] GetSamplePoints(Camera camera, int rows, int columns)
        {
            if (!IsUiPlacement())
            {
                // Quad placements hand the same array to PlacementGeometry for reuse.
                samplePoints = PlacementGeometry.GetSamplePoints(camera, this, rows, columns, samplePoints);
                return samplePoints;
            }
            // Reused while the count matches, so the next call overwrites the returned array;
            // callers copy what they keep.
            if (samplePoints == null || samplePoints.Length != rows * columns)
            {
                samplePoints = new Vector3[rows * columns];
            }
            RectTransform rectTransform = rawImage.rectTransform;
            Rect rect = rectTransform.rect;
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    // Cell centres, row-major from the rect's bottom left: width 100 over 4
                    // columns gives x at rect.x + 12.5, 37.5, 62.5, 87.5.
                    Vector3 local = new Vector3(rect.x + rect.width * (j + 0.5f) / columns, rect.y + rect.height * (i + 0.5f) / rows, 0f);
                    // World space; on a screen space overlay canvas that is screen pixels.
                    samplePoints[i * columns + j] = rectTransform.TransformPoint(local);
                }
            }
            return samplePoints;
        }

        /// <summary>How occluded a sample ray is: by the worse of the two paint colours' checks, since an
        /// occluder of one paint colour reads clear in that colour's check.</summary>
        public float GetOcclusion(int ray)
        {
            // Starts at 0, so an empty history reads as clear. occlusionHistory must be set and
            // every check longer than ray, or this throws.
            float occlusion = 0f;
            foreach (float[] check in occlusionHistory)
            {
                occlusion = Mathf.Max(occlusion, check[ray]);
            }
            return occlusion;
        }

        public void SetVisibility(float area, float facing, float occlusion)
        {
            // Kept here for readers in C#, then handed on to the native plugin as doubles.
            Visibility = new Vector3(area, facing, occlusion);
            CS_GarveBex_SetPlacementVisibility(placementId, area, facing, occlusion);
        }

        /// <summary>A point on the placement's quad as texture coordinates (0,0 bottom left to 1,1 top right).</summary>
        public Vector2 GetColliderHitPointToCoordinates(Vector3 worldPoint)
        {
            // Reads the quad's local space as spanning -0.5 to 0.5: local (0.25, -0.5) gives
            // (0.75, 0). z is dropped.
            Vector3 local = transform.InverseTransformPoint(worldPoint);
            return new Vector2(local.x + 0.5f, local.y + 0.5f);
        }

        public void Interact(Vector2 uv)
        {
            CS_GarveBex_PlacementInteract(placementId, uv.x, uv.y);
        }

        public void ToggleMute()
        {
            // Before any content is known only the flag changes; OnPlacementInteraction applies it
            // later.
            Muted = !Muted;
            if (resourceId != -1)
            {
                Beldenix.SetAudioMute(resourceId, Muted);
            }
        }

        /// <summary>Shows <paramref name="texture"/> instead of the placement's own; null shows its ad content's
        /// picture, or its own again when it has none.</summary>
        internal void OverrideTexture(Texture texture)
        {
            // Nothing to draw on, so overrides are ignored.
            if (meshRenderer == null && rawImage == null)
            {
                return;
            }
            // null falls back to the content's picture.
            texture = texture != null ? texture : contentTexture;
            if (texture != null)
            {
                // The own picture is saved only once, so a second override doesn't save the first
                // as the own one.
                if (!textureOverridden)
                {
                    shownTexture = Picture;
                    textureOverridden = true;
                }
                Picture = texture;
            }
            else if (textureOverridden)
            {
                // Restores its own picture only when an override is up; otherwise there is nothing
                // to undo.
                Picture = shownTexture;
                textureOverridden = false;
                shownTexture = null;
            }
        }

        // The picture it shows: its RawImage's on a canvas, else its material's.
        private Texture Picture
        {
            // Renderer.material gives the renderer its own material copy on first use, so the
            // texture change stays off other renderers sharing the material.
            get => IsUiPlacement() ? rawImage.texture : meshRenderer.material.mainTexture;
            set
            {
                if (IsUiPlacement())
                {
                    rawImage.texture = value;
                }
                else
                {
                    meshRenderer.material.mainTexture = value;
                }
            }
        }
    }
}
