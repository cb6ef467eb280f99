/*
 * Shows a video clip or a still image on one material slot of a renderer. Configure is the hub:
 * Awake, SetVideo and SetImage call it. It first swaps a private copy of the chosen material into
 * the renderer. Then it either writes the image into that copy, or sets up a VideoPlayer that
 * draws into a RenderTexture which the copy samples. Scale and offset are recomputed whenever a
 * texture is applied, to crop or flip the media, and the copied material and the RenderTexture are
 * destroyed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.Video;

[DisallowMultipleComponent]
public sealed class AdSpaceDisplay : MonoBehaviour
{
    /// <summary>
    /// Property IDs are cached once; ApplyTexture writes both the URP name (_BaseMap) and the
    /// built-in name (_MainTex), each only if the material's shader has it.
    /// </summary>
    private static readonly int BaseMapProperty = Shader.PropertyToID("_BaseMap");
    private static readonly int MainTexProperty = Shader.PropertyToID("_MainTex");
    private static readonly int EmissionMapProperty = Shader.PropertyToID("_EmissionMap");
    private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");

    [Header("Target")]
    [SerializeField]
    private int materialSlot = -1; // -1 resolves the slot by material name, then falls back to the second slot.
    /// <summary>
    /// Compared after NormalizeName on both sides with a substring test, so any material whose name
    /// contains this text counts; a blank value turns name matching off.
    /// </summary>
    [SerializeField]
    private string displayMaterialName = "002";
    [SerializeField]
    private Renderer targetRenderer;

    [Header("Media")]
    [SerializeField]
    private AdSpaceMediaType mediaType = AdSpaceMediaType.Video;
    [SerializeField]
    private VideoClip videoClip;
    [SerializeField]
    private Texture imageTexture;

    [Header("Playback")]
    [SerializeField]
    private bool playOnAwake = true;
    [SerializeField]
    private bool loopVideo = true;
    [SerializeField]
    private bool muteVideo = true;
    [SerializeField]
    private bool waitForFirstFrame = true;
    [SerializeField]
    private bool skipDroppedFrames = true;

    [Header("Render Texture")]
    [SerializeField]
    private bool matchVideoResolution = true;
    /// <summary>
    /// Used when matchVideoResolution is off or the clip reports no size; the width caps below
    /// still apply.
    /// </summary>
    [SerializeField]
    private int fallbackTextureWidth = 960;
    [SerializeField]
    private int fallbackTextureHeight = 540;
    /// <summary>
    /// Width cap for the RenderTexture; the height shrinks in proportion, see GetRenderTextureSize.
    /// </summary>
    [SerializeField]
    private int maxTextureWidth = 1280;
    /// <summary>
    /// When the active quality level's name contains "low" in any case, the smaller of the two caps
    /// is used.
    /// </summary>
    [SerializeField]
    private bool useLowEndTextureCap = true;
    [SerializeField]
    private int lowEndMaxTextureWidth = 960;

    [Header("Texture Fit")]
    [SerializeField]
    private AdSpaceTextureFit textureFit = AdSpaceTextureFit.CropToFill;
    /// <summary>
    /// Only the ratio matters: 16 by 9 gives 1.778, the aspect that CropToFill fits the media to.
    /// </summary>
    [SerializeField]
    private Vector2 screenAspectSize = new(16f, 9f);
    /// <summary>
    /// Used only in Manual fit mode, as the material's tiling and offset before any flip.
    /// </summary>
    [SerializeField]
    private Vector2 manualTextureScale = Vector2.one;
    [SerializeField]
    private Vector2 manualTextureOffset = Vector2.zero;
    [SerializeField]
    private bool flipHorizontal;
    [SerializeField]
    private bool flipVertical;

    [Header("Lighting")]
    [SerializeField]
    private bool driveEmission = true;
    [SerializeField]
    private Color emissionColor = Color.white;

    /// <summary>
    /// Found on this GameObject or added on first video setup; this component does not destroy it.
    /// </summary>
    private VideoPlayer videoPlayer;
    /// <summary>
    /// Owned here; rebuilt whenever the wanted size changes and released in OnDestroy.
    /// </summary>
    private RenderTexture renderTexture;
    /// <summary>
    /// Private copy of the renderer's material, created once and reused by later Configure calls.
    /// </summary>
    private Material displayMaterial;
    private int resolvedMaterialSlot = -1;

    /// <summary>
    /// Awake runs before OnEnable, so the material copy and video player exist before OnEnable
    /// tries to play.
    /// </summary>
    private void Awake()
    {
        Configure();
    }

    private void OnEnable()
    {
        if (Application.isPlaying && playOnAwake && mediaType == AdSpaceMediaType.Video)
        {
            Play();
        }
    }

    private void OnDisable()
    {
        // Stop resets the playback position, so enabling the object again plays from the first
        // frame.
        if (videoPlayer != null)
        {
            videoPlayer.Stop();
        }
    }

    private void OnDestroy()
    {
        ReleaseRenderTexture();

        // Only the copy is destroyed; the material it was copied from is left as it is.
        if (displayMaterial != null)
        {
            Destroy(displayMaterial);
            displayMaterial = null;
        }
    }

    private void OnValidate()
    {
        // Clamps Inspector input: -1 is the lowest slot, sizes stay at least 16 pixels, aspect
        // parts stay positive so the ratio cannot divide by zero, and a zero manual scale becomes
        // 0.001 while negative scales are kept.
        materialSlot = Mathf.Max(-1, materialSlot);
        fallbackTextureWidth = Mathf.Max(16, fallbackTextureWidth);
        fallbackTextureHeight = Mathf.Max(16, fallbackTextureHeight);
        maxTextureWidth = Mathf.Max(16, maxTextureWidth);
        lowEndMaxTextureWidth = Mathf.Max(16, lowEndMaxTextureWidth);
        screenAspectSize.x = Mathf.Max(0.001f, screenAspectSize.x);
        screenAspectSize.y = Mathf.Max(0.001f, screenAspectSize.y);
        manualTextureScale.x = Mathf.Approximately(manualTextureScale.x, 0f) ? 0.001f : manualTextureScale.x;
        manualTextureScale.y = Mathf.Approximately(manualTextureScale.y, 0f) ? 0.001f : manualTextureScale.y;
    }

    /// <summary>
    /// Pass false to prepare the player and RenderTexture without starting them, then call Play
    /// later.
    /// </summary>
    public void SetVideo(VideoClip clip, bool playImmediately = true)
    {
        videoClip = clip;
        mediaType = AdSpaceMediaType.Video;
        Configure();

        if (playImmediately)
        {
            Play();
        }
    }

    /// <summary>
    /// Switching to an image stops and disables any VideoPlayer on this object and detaches its
    /// target texture.
    /// </summary>
    public void SetImage(Texture texture)
    {
        imageTexture = texture;
        mediaType = AdSpaceMediaType.Image;
        Configure();
    }

    public void Play()
    {
        // Does nothing for images or with no clip; otherwise it reconfigures first, which
        // recreates the RenderTexture only if the wanted size has changed.
        if (mediaType != AdSpaceMediaType.Video || videoClip == null)
        {
            return;
        }

        ConfigureVideoPlayer();
        videoPlayer.Play();
    }

    public void Pause()
    {
        if (videoPlayer != null)
        {
            videoPlayer.Pause();
        }
    }

    public void Stop()
    {
        if (videoPlayer != null)
        {
            videoPlayer.Stop();
        }
    }

    /// <summary>
    /// The material must be resolved first, because every texture write below is skipped while
    /// displayMaterial is null.
    /// </summary>
    private void Configure()
    {
        ResolveDisplayMaterial();

        switch (mediaType)
        {
            case AdSpaceMediaType.Image:
                ApplyTexture(imageTexture);
                DisableVideoPlayback();
                break;
            case AdSpaceMediaType.Video:
                ConfigureVideoPlayer();
                break;
            default:
                // Any other media value shows no texture and turns emission off.
                ApplyTexture(null);
                DisableVideoPlayback();
                break;
        }
    }

    /// <summary>
    /// After a copy exists this returns at once, and a failed lookup leaves displayMaterial null,
    /// so the next Configure tries again.
    /// </summary>
    private void ResolveDisplayMaterial()
    {
        if (displayMaterial != null)
        {
            return;
        }

        if (targetRenderer == null)
        {
            targetRenderer = FindDisplayRenderer();
        }

        if (targetRenderer == null)
        {
            Debug.LogWarning($"{nameof(AdSpaceDisplay)} on {name} could not find a target renderer.", this);
            return;
        }

        // sharedMaterials returns an array copy, so the edited array must be assigned back below
        // for the swap to reach the renderer.
        Material[] materials = targetRenderer.sharedMaterials;
        resolvedMaterialSlot = ResolveMaterialSlot(materials);

        if (resolvedMaterialSlot < 0 || resolvedMaterialSlot >= materials.Length)
        {
            Debug.LogWarning($"{nameof(AdSpaceDisplay)} on {name} could not resolve a display material slot.", this);
            return;
        }

        Material source = materials[resolvedMaterialSlot];
        // An empty slot gets a fresh material on the URP Lit shader, or on the built-in Standard
        // shader if URP Lit is not found.
        Shader shader = source != null
            ? source.shader
            : Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");

        // Copying keeps texture edits off the shared material asset, which other renderers may
        // use.
        displayMaterial = source != null ? new Material(source) : new Material(shader);
        displayMaterial.name = (source != null ? source.name : "Ad Display") + " Instance";

        materials[resolvedMaterialSlot] = displayMaterial;
        targetRenderer.sharedMaterials = materials;
    }

    /// <summary>
    /// Prefers the first renderer in this object or its children, inactive ones included, that has
    /// a name-matched material; otherwise returns the first renderer found, or null when there is
    /// none.
    /// </summary>
    private Renderer FindDisplayRenderer()
    {
        Renderer[] renderers = GetComponentsInChildren<Renderer>(includeInactive: true);
        Renderer firstRenderer = null;

        foreach (Renderer renderer in renderers)
        {
            if (firstRenderer == null)
            {
                firstRenderer = renderer;
            }

            if (NamedMaterialSlot(renderer.sharedMaterials) >= 0)
            {
                return renderer;
            }
        }

        return firstRenderer;
    }

    /// <summary>
    /// Order of choice: the explicit slot if it is in range, then the first name match, then slot 1
    /// when there are two or more materials, else slot 0. Example: materialSlot 5 on a
    /// three-material renderer is out of range, so the name lookup decides.
    /// </summary>
    private int ResolveMaterialSlot(Material[] materials)
    {
        if (materials == null || materials.Length == 0)
        {
            return -1;
        }

        if (materialSlot >= 0 && materialSlot < materials.Length)
        {
            return materialSlot;
        }

        int named = NamedMaterialSlot(materials);
        if (named >= 0)
        {
            return named;
        }

        // Fallback for common ad platforms: one frame/body material, one display material.
        return materials.Length > 1 ? 1 : 0;
    }

    private int NamedMaterialSlot(Material[] materials)
    {
        if (materials == null || string.IsNullOrWhiteSpace(displayMaterialName))
        {
            return -1;
        }

        string target = NormalizeName(displayMaterialName);

        for (int i = 0; i < materials.Length; i++)
        {
            // Empty slots become an empty string so the Contains test can still run.
            string materialName = materials[i] != null ? NormalizeName(materials[i].name) : string.Empty;

            if (materialName == target || materialName.Contains(target))
            {
                return i;
            }
        }

        return -1;
    }

    private static string NormalizeName(string value)
    {
        // Removes every "Material." occurrence, not only a leading one, then trims and lowercases,
        // so " Material.Screen " becomes "screen".
        return value.Replace("Material.", string.Empty).Trim().ToLowerInvariant();
    }

    private void ConfigureVideoPlayer()
    {
        // With no clip, playback is turned off and the material keeps whatever texture it already
        // had.
        if (videoClip == null)
        {
            DisableVideoPlayback();
            return;
        }

        EnsureVideoPlayer();
        EnsureRenderTexture();
        // The material points at the RenderTexture before the player is set up, so it shows the
        // black clear until the first video frame lands.
        ApplyTexture(renderTexture);

        videoPlayer.enabled = true;
        // Turned off so the VideoPlayer does not start by itself; Play and OnEnable decide when
        // playback begins.
        videoPlayer.playOnAwake = false;
        videoPlayer.source = VideoSource.VideoClip;
        videoPlayer.clip = videoClip;
        videoPlayer.renderMode = VideoRenderMode.RenderTexture;
        videoPlayer.targetTexture = renderTexture;
        videoPlayer.isLooping = loopVideo;
        videoPlayer.waitForFirstFrame = waitForFirstFrame;
        videoPlayer.skipOnDrop = skipDroppedFrames;
        // Muted clips get no audio output at all rather than a silenced track.
        videoPlayer.audioOutputMode = muteVideo ? VideoAudioOutputMode.None : VideoAudioOutputMode.Direct;

        // With sound on, only the clip's first audio track is routed, straight to the audio
        // output.
        if (!muteVideo && videoClip.audioTrackCount > 0)
        {
            videoPlayer.controlledAudioTrackCount = 1;
            videoPlayer.SetDirectAudioMute(0, muteVideo);
        }
    }

    /// <summary>
    /// Reuses a VideoPlayer already on this GameObject before adding one.
    /// </summary>
    private void EnsureVideoPlayer()
    {
        if (videoPlayer == null)
        {
            videoPlayer = GetComponent<VideoPlayer>();
        }

        if (videoPlayer == null)
        {
            videoPlayer = gameObject.AddComponent<VideoPlayer>();
        }
    }

    /// <summary>
    /// A texture of the same size is kept and only its scale and offset are refreshed; a different
    /// size releases the old texture and builds a new one.
    /// </summary>
    private void EnsureRenderTexture()
    {
        Vector2Int size = GetRenderTextureSize();

        if (renderTexture != null && renderTexture.width == size.x && renderTexture.height == size.y)
        {
            ApplyTextureTransform(renderTexture);
            return;
        }

        ReleaseRenderTexture();

        // No depth buffer is created, because the video only writes colour.
        const int depthBuffer = 0;
        renderTexture = new RenderTexture(size.x, size.y, depthBuffer, RenderTextureFormat.Default)
        {
            name = $"{name} Ad Video",
            antiAliasing = 1,
            useMipMap = false,
            autoGenerateMips = false
        };

        renderTexture.filterMode = FilterMode.Bilinear;
        renderTexture.wrapMode = TextureWrapMode.Clamp;
        renderTexture.Create();

        // A new RenderTexture's contents are not defined, so it is cleared to black before any
        // frame is decoded.
        ClearRenderTextureToBlack();
    }

    private void ClearRenderTextureToBlack()
    {
        if (renderTexture == null)
        {
            return;
        }

        // The previous active target is restored so this clear does not redirect later rendering.
        RenderTexture previousRenderTexture = RenderTexture.active;
        RenderTexture.active = renderTexture;
        GL.Clear(clearDepth: true, clearColor: true, backgroundColor: Color.black);
        RenderTexture.active = previousRenderTexture;
    }

    /// <summary>
    /// Example: a 1920 by 1080 clip with maxTextureWidth 1280 gives scale 0.667, so the height
    /// rounds to 720; under a low quality level with the 960 cap it becomes 960 by 540. Neither
    /// side drops below 16.
    /// </summary>
    private Vector2Int GetRenderTextureSize()
    {
        int width = fallbackTextureWidth;
        int height = fallbackTextureHeight;

        if (matchVideoResolution && videoClip != null && videoClip.width > 0 && videoClip.height > 0)
        {
            width = (int)videoClip.width;
            height = (int)videoClip.height;
        }

        int widthLimit = GetActiveTextureWidthLimit();

        if (width > widthLimit)
        {
            float scale = (float)widthLimit / width;
            width = widthLimit;
            height = Mathf.Max(16, Mathf.RoundToInt(height * scale));
        }

        return new Vector2Int(Mathf.Max(16, width), Mathf.Max(16, height));
    }

    /// <summary>
    /// With the defaults, a level named "Low" yields min(1280, 960) = 960; with the low-end cap
    /// off, the result is 1280.
    /// </summary>
    private int GetActiveTextureWidthLimit()
    {
        int regularLimit = Mathf.Max(16, maxTextureWidth);

        if (!useLowEndTextureCap)
        {
            return regularLimit;
        }

        string[] qualityNames = QualitySettings.names;
        int levelIndex = QualitySettings.GetQualityLevel();
        // The index is clamped into the names array so an out-of-range level still reads a name.
        bool lowQualityLevel = qualityNames.Length > 0
            && qualityNames[Mathf.Clamp(levelIndex, 0, qualityNames.Length - 1)].ToLowerInvariant().Contains("low");

        return lowQualityLevel ? Mathf.Min(regularLimit, Mathf.Max(16, lowEndMaxTextureWidth)) : regularLimit;
    }

    /// <summary>
    /// A null texture clears the maps and resets scale to one and offset to zero; with emission
    /// driven, it also sets the emission colour to black and turns the _EMISSION keyword off.
    /// </summary>
    private void ApplyTexture(Texture texture)
    {
        if (displayMaterial == null)
        {
            return;
        }

        if (displayMaterial.HasProperty(BaseMapProperty))
        {
            displayMaterial.SetTexture(BaseMapProperty, texture);
        }

        if (displayMaterial.HasProperty(MainTexProperty))
        {
            displayMaterial.SetTexture(MainTexProperty, texture);
        }

        // mainTexture targets the shader's main texture property, which is the one marked as main
        // or else _MainTex.
        displayMaterial.mainTexture = texture;
        ApplyTextureTransform(texture);

        if (!driveEmission)
        {
            return;
        }

        if (displayMaterial.HasProperty(EmissionMapProperty))
        {
            displayMaterial.SetTexture(EmissionMapProperty, texture);
        }

        if (displayMaterial.HasProperty(EmissionColorProperty))
        {
            displayMaterial.SetColor(EmissionColorProperty, texture != null ? emissionColor : Color.black);
        }

        if (texture != null)
        {
            displayMaterial.EnableKeyword("_EMISSION");
        }
        else
        {
            displayMaterial.DisableKeyword("_EMISSION");
        }
    }

    /// <summary>
    /// The same scale and offset go to the base, main and emission maps, so the glow stays aligned
    /// with the picture.
    /// </summary>
    private void ApplyTextureTransform(Texture texture)
    {
        if (displayMaterial == null)
        {
            return;
        }

        Vector2 scale = Vector2.one;
        Vector2 offset = Vector2.zero;

        if (texture != null)
        {
            GetTextureTransform(texture, out scale, out offset);
        }

        SetTextureScaleAndOffset(BaseMapProperty, scale, offset);
        SetTextureScaleAndOffset(MainTexProperty, scale, offset);
        SetTextureScaleAndOffset(EmissionMapProperty, scale, offset);
    }

    private void SetTextureScaleAndOffset(int property, Vector2 scale, Vector2 offset)
    {
        if (!displayMaterial.HasProperty(property))
        {
            return;
        }

        displayMaterial.SetTextureScale(property, scale);
        displayMaterial.SetTextureOffset(property, offset);
    }

    private void GetTextureTransform(Texture texture, out Vector2 scale, out Vector2 offset)
    {
        if (textureFit == AdSpaceTextureFit.Manual)
        {
            scale = manualTextureScale;
            offset = manualTextureOffset;
        }
        else
        {
            scale = CalculateFitScale(texture);
            // Centres the crop by splitting the unused part of the texture evenly between both
            // sides.
            offset = new Vector2((1f - scale.x) * 0.5f, (1f - scale.y) * 0.5f);
        }

        // Flipping mirrors within the sampled range. Example: scale 1 and offset 0 become scale -1
        // and offset 1, so u 0 samples 1 and u 1 samples 0.
        if (flipHorizontal)
        {
            offset.x += scale.x;
            scale.x *= -1f;
        }

        if (flipVertical)
        {
            offset.y += scale.y;
            scale.y *= -1f;
        }
    }

    /// <summary>
    /// Returns the fraction of the texture to sample on each axis and trims only the axis that is
    /// too long; any fit mode other than CropToFill stretches with (1, 1). Example: a 4:3 texture
    /// (1.333) on a 16:9 screen (1.778) gives (1, 0.75), and the offset becomes (0, 0.125), cutting
    /// an eighth off the top and the bottom.
    /// </summary>
    private Vector2 CalculateFitScale(Texture texture)
    {
        if (textureFit != AdSpaceTextureFit.CropToFill || texture == null || texture.width <= 0 || texture.height <= 0)
        {
            return Vector2.one;
        }

        float screenAspect = Mathf.Max(0.001f, screenAspectSize.x / screenAspectSize.y);
        float textureAspect = Mathf.Max(0.001f, texture.width / (float)texture.height);

        if (Mathf.Approximately(screenAspect, textureAspect))
        {
            return Vector2.one;
        }

        return textureAspect > screenAspect
            ? new Vector2(screenAspect / textureAspect, 1f)
            : new Vector2(1f, textureAspect / screenAspect);
    }

    /// <summary>
    /// This also acts on a VideoPlayer that was already on the GameObject, even if this component
    /// never configured it.
    /// </summary>
    private void DisableVideoPlayback()
    {
        if (videoPlayer == null)
        {
            videoPlayer = GetComponent<VideoPlayer>();
        }

        if (videoPlayer == null)
        {
            return;
        }

        videoPlayer.Stop();
        videoPlayer.targetTexture = null;
        videoPlayer.enabled = false;
    }

    private void ReleaseRenderTexture()
    {
        if (renderTexture == null)
        {
            return;
        }

        // Release frees the GPU memory; Destroy then removes the texture object itself.
        renderTexture.Release();
        Destroy(renderTexture);
        renderTexture = null;
    }
}
