/*
 * Plays a video from a URL into a render texture through a Unity VideoPlayer, routes its audio to
 * a hidden 3D AudioSource, and reports size, playback and error events through the callbacks given
 * to Load. Load starts LoadRoutine as a coroutine, and Tick then reports the first ready frame and
 * the playback state of the finished request. When SetOverlay or SetState asks for extra visuals,
 * EnsureCompositor builds a hidden camera and quads that draw the video, a watermark and a status
 * overlay into a second texture, which GetTexture then returns. Destroy releases every Unity
 * object the instance created and silences all callbacks.
 */
using System.Collections;

using UnityEngine;
using UnityEngine.Video;

using GarveBex;

namespace GarveBex.Support
{
    public class VideoContent : MediaResource
    {
        /// <summary>
        /// Every callback receives the request id its result belongs to: size and playback events
        /// use loadedRequestId, and errors use the routine's id or requestCounter.
        /// </summary>
        public delegate void SizeHandler(int requestId, int width, int height, bool ready);
        public delegate void PlaybackHandler(int requestId, bool isPlaying, bool loopReached, double position, double duration);
        public delegate void MessageHandler(int requestId, string message);
        public delegate void ErrorHandler(int requestId, string error, int code);

        /// <summary>
        /// Read only in CreatePlayer, so changing these statics affects only players created
        /// afterwards.
        /// </summary>
        internal static float maxAudioDistance = 15f;
        internal static float spatialBlend = 0.75f;
        /// <summary>
        /// World height of the video quad; the compositor camera's orthographic size is derived
        /// from it so the quad fills the frame exactly.
        /// </summary>
        private const float QuadScale = 0.001f;
        private bool autoPlay = true;
        private VideoContent.PlaybackHandler playbackHandler;

        private bool destroyed = false;

        private VideoPlayer videoPlayer;

        private RenderTexture renderTexture;
        private AudioSource audioSource;
        private GameObject audioObject;

        private VideoContent.SizeHandler sizeHandler;

        public bool HighPrecision;

        private VideoContent.MessageHandler messageHandler;
        private VideoContent.ErrorHandler errorHandler;

        private string videoUrl;

        private bool loading = false;
        private bool loopReached = false;
        private bool firstFrameNotified = false;

        private bool frameReady;

        private RenderTexture compositeTexture;
        private Camera compositeCamera;
        private GameObject container;
        private GameObject videoQuad;
        private GameObject watermarkQuad;
        private Material watermarkMaterial;
        private Texture2D watermarkTexture;
        private Vector2 watermarkPosition;
        private Vector2 watermarkSize;
        private GameObject overlayQuad;
        private Material overlayMaterial;
        private Texture2D overlayTexture;
        private Texture2D overlayIcons;
        private Color32[] overlayIconPixels;
        /// <summary>
        /// overlayFlags starts at -1 so that the first SetState call with any flags differs from it
        /// and forces the overlay texture to be built.
        /// </summary>
        private int overlayState = 0;
        private int overlayFlags = -1;
        private bool overlayActive = false;
        /// <summary>
        /// -1 means no slot has been taken yet; AssignContainerSlot sets it once and it is never
        /// cleared.
        /// </summary>
        private int containerSlot = -1;

        private bool pendingPlay = false;
        private bool pendingPause = false;

        public System.Func<Camera> CameraProvider;

        internal int width;
        internal int height;

        internal int requestCounter;

        internal int playbackOption;

        internal bool loop = true;

        /// <summary>
        /// Stays 0 until LoadRoutine finishes, and Tick sends no playback events while it is 0.
        /// </summary>
        internal int loadedRequestId = 0;

        public RenderTexture RenderTexture
        {
            get { return renderTexture; }
        }

        public VideoContent(int id, int width, int height) : base(id)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Returns the composite texture once EnsureCompositor has run, even if the overlay and
        /// watermark are later hidden; before that it returns the raw video texture, which is null
        /// until CreatePlayer runs.
        /// </summary>
        public override Texture GetTexture()
        {
            if (compositeTexture != null)
            {
                return compositeTexture;
            }
            return renderTexture;
        }

        protected override void Tick(double deltaTime)
        {
            // Notify on first frame ready

            if (!firstFrameNotified && renderTexture != null && frameReady)
            {
                firstFrameNotified = true;
                if (sizeHandler != null)
                {
                    sizeHandler(loadedRequestId, width, height, true);
                }
            }

            // Send playback state update events

            if (videoPlayer != null && loadedRequestId > 0 && playbackHandler != null)
            {
                playbackHandler(loadedRequestId, videoPlayer.isPlaying, loopReached, videoPlayer.time, videoPlayer.length);
            }
        }

        /// <summary>
        /// Idempotent: everything is built only while videoPlayer is null, so HighPrecision, loop
        /// and the audio statics must be set before the first call to take effect.
        /// </summary>
        public void CreatePlayer()
        {
            if (videoPlayer == null)
            {
                // Video Player setup

                videoPlayer = MediaResource.Instances.gameObject.AddComponent<VideoPlayer>();
                videoPlayer.renderMode = VideoRenderMode.RenderTexture;
                // Without HighPrecision the texture uses RGB565, which stores 16 bits per pixel
                // and has no alpha channel.
                renderTexture = new RenderTexture(width, height, 16, HighPrecision ? RenderTextureFormat.Default : RenderTextureFormat.RGB565);
                renderTexture.wrapMode = TextureWrapMode.Clamp;
                videoPlayer.targetTexture = renderTexture;
                videoPlayer.isLooping = loop;
                videoPlayer.playOnAwake = autoPlay;
                videoPlayer.loopPointReached += OnLoopPointReached;
                videoPlayer.errorReceived += OnError;
                videoPlayer.frameReady += OnFrameReady;
                videoPlayer.aspectRatio = VideoAspectRatio.FitInside;

                // Audio output Setup

                audioObject = new GameObject("Beldenix Video Audio " + resourceId.ToString());
                audioObject.hideFlags = HideFlags.HideInHierarchy;
                GameObject.DontDestroyOnLoad(audioObject);

                audioSource = audioObject.AddComponent<AudioSource>();
                audioSource.minDistance = 0.1f;
                audioSource.maxDistance = maxAudioDistance;
                audioSource.rolloffMode = AudioRolloffMode.Linear;
                audioSource.spatialBlend = spatialBlend;
                audioSource.dopplerLevel = 0f;
                // Audio starts silent; SetVolume is the only place that raises it.
                audioSource.volume = 0f;

                videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
                videoPlayer.SetTargetAudioSource(0, audioSource);
            }
        }

        private int FindFreeLayer()
        {
            // Pick the highest unnamed layer so the hidden render setup stays apart from layers in use.
            for (int layer = 31; layer >= 8; layer--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
                {
                    return layer;
                }
            }
            // Fallback when every layer from 8 to 31 has a name, so the compositor then shares
            // layer 31 with whatever uses it.
            return 31;
        }

        private void AssignContainerSlot()
        {
            // Give each video container its own slot, placed far apart on z,
            // so the renders of different videos don't overlap.
            if (containerSlot == -1)
            {
                int candidate = 0;
                // Linear scan over all registered resources for each candidate; slots freed by
                // Destroy, which unregisters the instance, become available again.
                while (IsSlotTaken(candidate))
                {
                    candidate++;
                }
                containerSlot = candidate;
            }
        }

        private bool IsSlotTaken(int slot)
        {
            foreach (MediaResource content in MediaResource.Instances.GetAll().Values)
            {
                if (content is VideoContent video && video.containerSlot == slot)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the compositor once, on the first call from SetOverlay or SetState. FindFreeLayer
        /// returns the same layer for every container while layer names are unchanged, so
        /// containers are kept apart by their 1000-unit z spacing, which the camera's far plane of
        /// 10 never reaches.
        /// </summary>
        private void EnsureCompositor()
        {
            if (compositeCamera == null)
            {
                AssignContainerSlot();
                // Slot 0 sits at z 0 and slot 2 at z 2000, for example.
                var containerPosition = new Vector3(0f, 0f, containerSlot * 1000f);

                container = new GameObject("Beldenix Video Container " + resourceId.ToString());
                container.hideFlags = HideFlags.HideInHierarchy;
                container.transform.position = containerPosition;
                GameObject.DontDestroyOnLoad(container);

                int containerLayer = FindFreeLayer();

                var cameraObject = new GameObject("Beldenix Video Camera " + resourceId.ToString());
                cameraObject.transform.SetParent(container.transform, false);
                cameraObject.hideFlags = HideFlags.HideInHierarchy;

                compositeCamera = cameraObject.AddComponent<Camera>();
                compositeCamera.clearFlags = CameraClearFlags.SolidColor;
                compositeCamera.backgroundColor = Color.black;
                compositeCamera.orthographic = true;
                // Orthographic size is half the view height, so 0.0005 gives a view 0.001 tall,
                // matching the quad's height of QuadScale; since the target texture has the
                // video's aspect ratio, the quad fills the texture on both axes.
                compositeCamera.orthographicSize = QuadScale * 0.5f;
                compositeCamera.nearClipPlane = 0.1f;
                compositeCamera.farClipPlane = 10f;
                // The camera sits 1 unit in front of the quads, inside its 0.1 to 10 clip range;
                // the watermark at -0.01 and overlay at -0.02 are closer to it, so they draw over
                // the video.
                compositeCamera.transform.localPosition = new Vector3(0f, 0f, -1f);
                compositeCamera.transform.LookAt(container.transform.position);

                compositeCamera.cullingMask = (1 << containerLayer);

                compositeTexture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32);
                compositeTexture.wrapMode = TextureWrapMode.Clamp;

                compositeCamera.targetTexture = compositeTexture;

                videoQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                videoQuad.layer = containerLayer;
                videoQuad.transform.SetParent(container.transform, false);
                videoQuad.transform.localPosition = Vector3.zero;

                // For 1920 x 1080 the aspect is about 1.778, giving a quad of 0.001778 by 0.001
                // world units.
                float aspect = (float)width / height;
                videoQuad.transform.localScale = new Vector3(aspect * QuadScale, QuadScale, 1f);

                var displayRenderer = videoQuad.GetComponent<MeshRenderer>();
                displayRenderer.material = new Material(Shader.Find("Beldenix/Unlit"));
                displayRenderer.material.mainTexture = renderTexture;
                displayRenderer.receiveShadows = false;
                displayRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                watermarkQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                watermarkQuad.layer = containerLayer;
                watermarkQuad.transform.SetParent(container.transform, false);
                watermarkQuad.transform.localPosition = new Vector3(0.0f, 0.0f, -0.01f);
                watermarkQuad.hideFlags = HideFlags.HideInHierarchy;

                watermarkMaterial = new Material(Shader.Find("Beldenix/Unlit"));
                var watermarkRenderer = watermarkQuad.GetComponent<MeshRenderer>();
                watermarkRenderer.material = watermarkMaterial;
                watermarkRenderer.receiveShadows = false;
                watermarkRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                overlayQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                overlayQuad.layer = containerLayer;
                overlayQuad.transform.SetParent(container.transform, false);
                overlayQuad.transform.localPosition = new Vector3(0.0f, 0.0f, -0.02f);
                overlayQuad.transform.localScale = new Vector3(aspect * QuadScale, QuadScale, 1f);
                overlayQuad.hideFlags = HideFlags.HideInHierarchy;

                overlayMaterial = new Material(Shader.Find("Beldenix/DebugOverlay"));
                var overlayRenderer = overlayQuad.GetComponent<MeshRenderer>();
                overlayRenderer.material = overlayMaterial;
                overlayRenderer.receiveShadows = false;
                overlayRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The status overlay starts hidden; only SetState with a state above 1 shows it.
                overlayQuad.SetActive(false);
            }
        }

        public override void SetOverlay(Texture2D texture, Vector2 position, Vector2 size)
        {
            // Calling this builds the compositor, so from then on GetTexture returns the composite
            // texture.
            EnsureCompositor();
            watermarkTexture = texture;
            watermarkPosition = position;
            watermarkSize = size;
            if (watermarkQuad != null)
            {
                float aspect = (float)width / height;
                // Position is normalized to the frame with 0.5 at the center: with aspect 1.778, x
                // = 0.75 maps to 0.25 * 1.778 * 0.001, about 0.00044 units right of center. Size
                // is likewise a fraction of the frame's width and height.
                float xPos = (position.x - 0.5f) * aspect * QuadScale;
                float yPos = (position.y - 0.5f) * QuadScale;
                watermarkQuad.transform.localPosition = new Vector3(xPos, yPos, -0.01f);
                watermarkQuad.transform.localScale = new Vector3(size.x * aspect * QuadScale, size.y * QuadScale, 1f);
                watermarkMaterial.mainTexture = watermarkTexture;
                // While the status overlay is shown the watermark stays hidden, and SetState
                // brings it back when the state drops to 1 or below.
                if (overlayActive)
                {
                    watermarkQuad.SetActive(false);
                }
            }
        }

        public override void SetState(int state, int flags)
        {
            // States 0 and 1 hide the overlay without building the compositor, and resetting
            // overlayFlags to -1 forces a rebuild on the next overlay state.
            if (state <= 1)
            {
                overlayState = state;
                overlayFlags = -1;
                overlayActive = false;
                if (overlayQuad != null)
                {
                    overlayQuad.SetActive(false);
                }
                if (watermarkQuad != null && watermarkTexture != null)
                {
                    // The watermark is reshown only if SetOverlay has supplied a texture.
                    watermarkQuad.SetActive(true);
                }
                return;
            }

            EnsureCompositor();
            overlayActive = true;
            if (watermarkQuad != null)
            {
                watermarkQuad.SetActive(false);
            }

            // The texture is rebuilt only when state or flags change, so repeated calls with the
            // same values are cheap.
            if (state != overlayState || flags != overlayFlags || overlayTexture == null)
            {
                overlayState = state;
                overlayFlags = flags;
                BuildOverlayTexture(state, flags);

                if (overlayMaterial != null)
                {
                    overlayMaterial.mainTexture = overlayTexture;
                }
            }

            if (overlayQuad != null)
            {
                overlayQuad.SetActive(true);
            }
        }

        private static Color32 GetStateColor(int state)
        {
            // States 3 and 4 get their own border colors; every other state, including unknown
            // values, gets the default.
            switch (state)
            {
                case 3:
                    return new Color32(255, 210, 0, 255);
                case 4:
                    return new Color32(40, 200, 80, 255);
                default:
                    return new Color32(255, 140, 0, 255);
            }
        }

        /// <summary>
        /// Draws a colored border and optional icons into a CPU texture. The long side is capped at
        /// 512: 1920 x 1080 scales by 512 / 1920 to 512 x 288, and the border is then round(0.1 *
        /// 288) = 29 pixels thick. Returns without building anything when width or height is not
        /// positive.
        /// </summary>
        private void BuildOverlayTexture(int state, int flags)
        {
            const int kMaximumOverlaySide = 512;

            int w = width;
            int h = height;
            if (w <= 0 || h <= 0)
            {
                return;
            }

            int longSide = Mathf.Max(w, h);
            if (longSide > kMaximumOverlaySide)
            {
                float scale = (float)kMaximumOverlaySide / longSide;
                w = Mathf.Max(1, Mathf.RoundToInt(w * scale));
                h = Mathf.Max(1, Mathf.RoundToInt(h * scale));
            }

            // Reallocates only when the size differs, so rebuilding for a new state or flags
            // reuses the same texture.
            if (overlayTexture == null || overlayTexture.width != w || overlayTexture.height != h)
            {
                if (overlayTexture != null)
                {
                    GameObject.Destroy(overlayTexture);
                }
                overlayTexture = new Texture2D(w, h, TextureFormat.RGBA32, false);
                overlayTexture.wrapMode = TextureWrapMode.Clamp;
            }

            Color32[] pixels = new Color32[w * h];
            var clear = new Color32(0, 0, 0, 0);
            // Everything outside the border and icon panel stays fully transparent so the video
            // shows through.
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = clear;
            }

            Color32 accent = GetStateColor(state);
            int shortSide = Mathf.Min(w, h);
            int borderThickness = Mathf.Max(1, Mathf.RoundToInt(0.1f * shortSide));
            for (int y = 0; y < h; y++)
            {
                bool inTopOrBottomBand = y < borderThickness || y >= (h - borderThickness);
                int rowOffset = y * w;
                for (int x = 0; x < w; x++)
                {
                    bool inLeftOrRightBand = x < borderThickness || x >= (w - borderThickness);
                    if (inTopOrBottomBand || inLeftOrRightBand)
                    {
                        pixels[rowOffset + x] = accent;
                    }
                }
            }

            DrawOverlayIcons(pixels, w, h, flags, shortSide, accent);

            overlayTexture.SetPixels32(pixels);
            overlayTexture.Apply(false);
        }

        /// <summary>
        /// The icon sheet holds three icons side by side, and bits 1, 2 and 4 of flags select icons
        /// 0, 1 and 2 in that order. Icons are sized to 30% of the short side and centered as a row
        /// on a dark panel. If the sheet cannot be loaded, the overlay shows only the border.
        /// </summary>
        private void DrawOverlayIcons(Color32[] pixels, int w, int h, int flags, int shortSide, Color32 accent)
        {
            // Loaded and read once, then cached in overlayIcons and overlayIconPixels for later
            // rebuilds.
            if (overlayIcons == null)
            {
                overlayIcons = Resources.Load<Texture2D>("Textures/Beldenix.DebugOverlayIcons");
                if (overlayIcons != null)
                {
                    overlayIconPixels = overlayIcons.GetPixels32();
                }
            }
            if (overlayIcons == null || overlayIconPixels == null)
            {
                return;
            }

            int srcWidth = overlayIcons.width;
            int srcHeight = overlayIcons.height;
            int iconWidth = srcWidth / 3;

            var active = new System.Collections.Generic.List<int>();
            if ((flags & 1) != 0) active.Add(0);
            if ((flags & 2) != 0) active.Add(1);
            if ((flags & 4) != 0) active.Add(2);

            int count = active.Count;
            if (count == 0) return;

            int iconSize = Mathf.RoundToInt(0.3f * shortSide);
            if (iconSize < 1) return;

            int totalWidth = count * iconSize;
            // With a 512 x 288 overlay and two flags set, iconSize is round(86.4) = 86, so the row
            // is 172 wide, starting at x 170 and y 101, with a 17-pixel panel margin.
            int startX = (w - totalWidth) / 2;
            int startY = (h - iconSize) / 2;

            int padding = iconSize / 5;
            Color32 panel = new Color32(25, 25, 25, 255);
            for (int y = startY - padding; y < startY + iconSize + padding; y++)
            {
                if (y < 0 || y >= h) continue;
                for (int x = startX - padding; x < startX + totalWidth + padding; x++)
                {
                    if (x < 0 || x >= w) continue;
                    pixels[y * w + x] = panel;
                }
            }

            for (int i = 0; i < count; i++)
            {
                int srcIconIndex = active[i];
                int destStartX = startX + i * iconSize;

                for (int dy = 0; dy < iconSize; dy++)
                {
                    int destY = startY + dy;
                    if (destY < 0 || destY >= h) continue;

                    // Nearest-neighbor sampling: each destination pixel maps proportionally into
                    // the source icon, clamped so rounding never steps into the next icon or past
                    // the last row.
                    int srcY = Mathf.Min(srcHeight - 1, (dy * srcHeight) / iconSize);

                    for (int dx = 0; dx < iconSize; dx++)
                    {
                        int destX = destStartX + dx;
                        if (destX < 0 || destX >= w) continue;

                        int srcX = (srcIconIndex * iconWidth) + Mathf.Min(iconWidth - 1, (dx * iconWidth) / iconSize);
                        Color32 px = overlayIconPixels[srcY * srcWidth + srcX];
                        // Icon alpha acts as a mask that blends a fixed red tint over the panel:
                        // at alpha 0.5 over the panel's red of 25, the result is 25 * 0.5 + 235 *
                        // 0.5 = 130.
                        if (px.a == 0) continue;

                        float a = px.a / 255f;
                        int idx = destY * w + destX;
                        Color32 underlying = pixels[idx];
                        underlying.r = (byte)(underlying.r * (1f - a) + 235f * a);
                        underlying.g = (byte)(underlying.g * (1f - a) + 40f * a);
                        underlying.b = (byte)(underlying.b * (1f - a) + 40f * a);
                        underlying.a = 255;
                        pixels[idx] = underlying;
                    }
                }
            }
        }

        /// <summary>
        /// Pre-increments, so ids start at 1, and Tick treats 0 as no loaded request.
        /// </summary>
        internal int NextRequestId()
        {
            requestCounter++;
            return requestCounter;
        }

        /// <summary>
        /// Replaces all four callbacks, so events from an earlier Load go to the new handlers. The
        /// routine receives requestCounter as it stands now; Load itself does not advance it.
        /// </summary>
        public void Load(string url, bool autoPlay, VideoContent.PlaybackHandler onPlayback = null, VideoContent.SizeHandler onSize = null, VideoContent.MessageHandler onMessage = null, VideoContent.ErrorHandler onError = null)
        {
            playbackHandler = onPlayback;
            sizeHandler = onSize;
            messageHandler = onMessage;
            errorHandler = onError;
            videoUrl = url;
            this.autoPlay = autoPlay;

            CreatePlayer();

            firstFrameNotified = false;
            frameReady = false;
            // Resetting to 0 stops playback events from Tick until the new load completes.
            loadedRequestId = 0;

            // OnFrameReady turns these events off after the first frame, so each Load must turn
            // them back on.
            videoPlayer.sendFrameReadyEvents = true;

            loading = true;
            MediaResource.Instances.StartCoroutine(LoadRoutine(requestCounter));
        }

        /// <summary>
        /// While loading, only the intent is stored and LoadRoutine applies it; each call clears
        /// the opposite flag, so the last of Play or Pause wins.
        /// </summary>
        public void Play()
        {
            if (loading)
            {
                pendingPause = false;
                pendingPlay = true;
            }
            else if (videoPlayer != null && !videoPlayer.isPlaying)
            {
                pendingPause = false;
                pendingPlay = false;
                videoPlayer.Play();
            }
        }

        public void Pause()
        {
            if (loading)
            {
                pendingPlay = false;
                pendingPause = true;
            }
            else if (videoPlayer != null && videoPlayer.isPlaying)
            {
                pendingPause = false;
                pendingPlay = false;
                videoPlayer.Pause();
            }
        }

        public void SetVolume(double volume, double pan)
        {
            if (audioSource != null)
            {
                audioSource.volume = (float)volume;
                audioSource.panStereo = (float)pan;
            }
        }

        /// <summary>
        /// Sets the URL, then either plays or only prepares, and waits until the player is playing
        /// (autoPlay) or prepared (no autoPlay). A null player also ends the wait, so Destroy
        /// during the wait does not leave it stuck.
        /// </summary>
        private IEnumerator LoadRoutine(int requestId)
        {
            if (destroyed)
            {
                loading = false;
                yield break;
            }

            if (!string.IsNullOrEmpty(videoUrl))
            {
                if (videoPlayer != null)
                {
                    videoPlayer.url = videoUrl;
                    if (autoPlay)
                    {
                        videoPlayer.Play();
                    }
                    else
                    {
                        videoPlayer.Prepare();
                    }
                    yield return new WaitUntil(() => videoPlayer == null || (autoPlay && videoPlayer.isPlaying) || (!autoPlay && videoPlayer.isPrepared));
                    loading = false;
                    loopReached = false;
                    loadedRequestId = requestId;

                    // Applies a Play or Pause requested during loading. With no pending request
                    // and a player that is not playing, the player is started and paused at once.
                    if (pendingPlay && videoPlayer != null && !videoPlayer.isPlaying)
                    {
                        pendingPlay = false;
                        videoPlayer.Play();
                    }
                    else if (pendingPause && videoPlayer != null && videoPlayer.isPlaying)
                    {
                        pendingPause = false;
                        videoPlayer.Pause();
                    }
                    else if (videoPlayer != null && !videoPlayer.isPlaying)
                    {
                        videoPlayer.Play();
                        videoPlayer.Pause();
                    }
                    yield break;
                }
                else
                {
                    loading = false;
                    // Reached when Destroy nulled the player before the routine ran; errorHandler
                    // is cleared by Destroy, so this usually reports nothing.
                    errorHandler?.Invoke(requestId, "Video info loaded but no video player. Content has been disposed?", MediaResource.ErrorOther);
                }
            }
            else
            {
                loading = false;
                errorHandler?.Invoke(requestId, "Response has no url for the Video Player", MediaResource.ErrorLoadFailed);
            }
        }

        private void OnLoopPointReached(VideoPlayer player)
        {
            if (destroyed)
            {
                return;
            }
            loopReached = true;
        }

        private void OnFrameReady(VideoPlayer player, long frameIndex)
        {
            if (destroyed)
            {
                return;
            }
            frameReady = true;
            // Turned off after the first frame so this runs only once per load, which is all
            // Tick's first-frame notice needs.
            player.sendFrameReadyEvents = false;
        }

        private void OnError(VideoPlayer player, string message)
        {
            if (destroyed)
            {
                return;
            }
            // Reports with requestCounter rather than loadedRequestId, so errors raised before a
            // load finishes still carry a nonzero id when requests have been issued.
            errorHandler?.Invoke(requestCounter, message, MediaResource.ErrorOther);
        }

        /// <summary>
        /// Safe to call more than once; the destroyed flag also makes the player callbacks and a
        /// pending LoadRoutine do nothing further.
        /// </summary>
        public void Destroy()
        {
            if (destroyed)
            {
                return;
            }
            destroyed = true;
            // Unregistering first frees this instance's container slot for IsSlotTaken.
            MediaResource.Instances.Unregister(this);

            if (videoPlayer != null)
            {
                // Handlers are removed before the component is destroyed, so no player event
                // reaches this instance afterwards.
                videoPlayer.loopPointReached -= OnLoopPointReached;
                videoPlayer.errorReceived -= OnError;
                videoPlayer.frameReady -= OnFrameReady;
                GameObject.Destroy(videoPlayer);
                videoPlayer = null;
            }
            if (audioObject != null)
            {
                GameObject.Destroy(audioObject);
                audioObject = null;
                audioSource = null;
            }

            if (renderTexture != null)
            {
                // Release frees the GPU memory before Destroy removes the texture object itself.
                renderTexture.Release();
                GameObject.Destroy(renderTexture);
                renderTexture = null;
            }

            if (container != null)
            {
                // Destroying the container also destroys its children: the camera and the video,
                // watermark and overlay quads.
                GameObject.Destroy(container);
                container = null;
                compositeCamera = null;
                videoQuad = null;
                watermarkQuad = null;
            }

            if (compositeTexture != null)
            {
                compositeTexture.Release();
                GameObject.Destroy(compositeTexture);
                compositeTexture = null;
            }

            if (watermarkMaterial != null)
            {
                GameObject.Destroy(watermarkMaterial);
                watermarkMaterial = null;
            }

            watermarkTexture = null;

            errorHandler = null;
            playbackHandler = null;
            sizeHandler = null;
            messageHandler = null;
        }
    }
}
