using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace Eltedor.Training.PunchMachine
{
    /// <summary>
    /// Drives the punch machine's display: the bar rows, a UI Toolkit score readout rendered
    /// into a texture on the screen quad, the LED strip, the centre button and the glow light.
    /// </summary>
    public sealed class PunchMachineDisplay : MonoBehaviour
    {
        // --- Editor wiring ------------------------------------------------------

        [SerializeField] Renderer[] barRows = new Renderer[0];

        [SerializeField] Renderer screen;

        [SerializeField] Renderer leds;

        [SerializeField] Renderer button;

        [SerializeField] Light glow;

        [SerializeField] PanelSettings themeSource;

        [SerializeField] FontAsset digitFont;

        [SerializeField] FontAsset textFont;

        [Tooltip("The machine's colourway: edge strips, the sweeping light and the glow.")]
        [SerializeField] Color accent = new Color(1f, 0.18f, 0.2f);

        [SerializeField] Vector2Int screenSize = new Vector2Int(640, 288);

        // --- Material contract --------------------------------------------------

        // The bars are lit by driving base colour and emission.
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        /// <summary>Green: the target zone.</summary>
        public static readonly Color Green = new Color(0.2f, 1f, 0.36f);

        /// <summary>Amber: near the target zone.</summary>
        public static readonly Color Amber = new Color(1f, 0.62f, 0.08f);
        Color lastCaptionColor;

        // Bars at rest: a faint glow.
        static readonly Color Off = new Color(0.035f, 0.035f, 0.04f);

        /// <summary>Lit-bar emission strength.</summary>
        [SerializeField] float barIntensity = 3.2f;

        /// <summary>Emission multiplier for the screen quad.</summary>
        [SerializeField] float screenIntensity = 1.6f;

        MaterialPropertyBlock block;
        RenderTexture rt;
        private readonly System.Collections.Generic.List<Object> owned = new System.Collections.Generic.List<Object>();
        Label topLabel;
        Label scoreLabel;
        Label captionLabel;
        Label bottomLabel;
        string lastTop, lastScore, lastCaption, lastBottom;
        bool built;

        /// <summary>This machine's colour.</summary>
        public Color Accent => accent;

        /// <summary>Number of bar rows.</summary>
        public int Rows => barRows == null ? 0 : barRows.Length;

        void Awake()
        {
            block = new MaterialPropertyBlock();
            // Start with every bar dark.
            for (var i = 0; i < Rows; i++)
            {
                SetRow(i, Off, 0f);
            }
        }

        void Start()
        {
            BuildScreen();
        }

        void OnDestroy()
        {
            // Release every run-time Unity object this built: the score RenderTexture,
            // its PanelSettings and the live screen material.
            for (int i = 0; i < owned.Count; ++i)
            {
                if (owned[i] is RenderTexture rtObject)
                {
                    rtObject.Release();
                }

                if (owned[i])
                {
                    Destroy(owned[i]);
                }
            }
            owned.Clear();
        }

        /// <summary>
        /// Lights one bar row with the given colour and glow. Zero glow leaves it at the dim
        /// off colour.
        /// </summary>
        public void SetRow(int row, Color color, float glowAmount)
        {
            if (barRows == null || row < 0 || row >= barRows.Length || barRows[row] == null)
            {
                return;
            }

            if (block == null)
            {
                block = new MaterialPropertyBlock();
            }

            block.Clear();
            // The base tint follows the row's own hue.
            var baseColor = glowAmount > 0f ? Color.Lerp(Off, color, 0.55f) : Off;
            block.SetColor(BaseColorId, baseColor);
            block.SetColor(EmissionColorId, color * (barIntensity * glowAmount));
            barRows[row].SetPropertyBlock(block);
        }

        /// <summary>
        /// Shows a beat or a spar: the target zone in green, the sweeping point with a short
        /// trail behind it.
        /// </summary>
        /// <param name="litRow">Row the pointer is on. Negative: nothing is moving.</param>
        /// <param name="direction">1 moves up the bar, -1 down.</param>
        /// <param name="zone">Target zone.</param>
        /// <param name="showZone">Paint the zone.</param>
        /// <param name="zoneGlow">How brightly the zone glows.</param>
        /// <param name="hot">Show the pointer white and brighter.</param>
        public void ShowBar(int litRow, int direction, PunchMachineZone zone, bool showZone, float zoneGlow, bool hot)
        {
            for (var i = 0; i < Rows; i++)
            {
                var color = Off;
                var glow = 0f;
                if (showZone)
                {
                    if (zone.Contains(i))
                    {
                        color = Green;
                        glow = zoneGlow;
                    }
                    else if (zone.InGood(i))
                    {
                        // Near the zone: visible, but dimmer than the zone itself.
                        color = Amber;
                        glow = zoneGlow * 0.45f;
                    }
                }

                if (litRow >= 0)
                {
                    // Distance behind the pointer, measured against travel so the trail always
                    // reads as coming from where it has been.
                    var behind = (litRow - i) * direction;
                    if (i == litRow)
                    {
                        color = hot ? Color.white : Color.Lerp(accent, Color.white, 0.5f);
                        glow = hot ? 1.6f : 1.25f;
                    }
                    else if (behind > 0 && behind <= 3)
                    {
                        // Never over the zone: the trail must not mask the green.
                        if (!showZone || !zone.Contains(i))
                        {
                            color = accent;
                            glow = Mathf.Max(glow, 0.7f - (behind * 0.2f));
                        }
                    }
                }
                SetRow(i, color, glow);
            }
        }

        /// <summary>Attract: a slow rainbow crawl across the rows.</summary>
        public void ShowAttract(float t)
        {
            for (var i = 0; i < Rows; i++)
            {
                var hue = Mathf.Repeat((t * 0.12f) - (i / (float)Mathf.Max(1, Rows) * 0.6f), 1f);
                var glow = 0.25f + (0.35f * (0.5f + (0.5f * Mathf.Sin((t * 2.2f) - (i * 0.45f)))));
                SetRow(i, Color.HSVToRGB(hue, 0.85f, 1f), glow);
            }
        }

        /// <summary>Fills the rows up to the given level, pulsing on the top lit row; rows above stay dark.</summary>
        public void ShowFill(float fill01, float t)
        {
            var lit = Mathf.RoundToInt(fill01 * Rows);
            for (var i = 0; i < Rows; i++)
            {
                if (i >= lit)
                {
                    SetRow(i, Off, 0f);
                    continue;
                }
                var level = i / (float)Mathf.Max(1, Rows - 1);
                // Accent at the floor, through amber, to green at the very top.
                var color = level < 0.5f
                    ? Color.Lerp(accent, Amber, level * 2f)
                    : Color.Lerp(Amber, Green, (level - 0.5f) * 2f);
                var hot = i == lit - 1 ? 1.2f + (0.4f * Mathf.Sin(t * 18f)) : 0.9f;
                SetRow(i, color, hot);
            }
        }

        /// <summary>
        /// Drives the LED strip, the centre button and the glow light. Busy: a fast pulse and a
        /// solid button. Otherwise a slow breathe and a blinking button.
        /// </summary>
        public void SetStrips(float t, bool busy)
        {
            if (block == null)
            {
                block = new MaterialPropertyBlock();
            }

            var pulse = busy ? 0.75f + (0.25f * Mathf.Sin(t * 9f)) : 0.45f + (0.2f * Mathf.Sin(t * 1.6f));

            if (leds != null)
            {
                block.Clear();
                block.SetColor(BaseColorId, accent * 0.4f);
                block.SetColor(EmissionColorId, accent * (2.4f * pulse));
                leds.SetPropertyBlock(block);
            }

            if (button != null)
            {
                var live = busy || Mathf.Repeat(t, 1.1f) < 0.55f;
                block.Clear();
                block.SetColor(BaseColorId, live ? Green : Off);
                block.SetColor(EmissionColorId, live ? Green * 2.2f : Color.black);
                button.SetPropertyBlock(block);
            }

            if (glow != null)
            {
                glow.intensity = Mathf.Lerp(0.55f, 1f, pulse);
            }
        }

        /// <summary>
        /// Writes the score readout lines. Cheap to call every frame: only changed values are
        /// written to the labels.
        /// </summary>
        public void ShowText(string top, string score, string caption, Color captionColor, string bottom)
        {
            if (!built)
            {
                BuildScreen();
            }

            if (topLabel == null)
            {
                return;
            }

            if (top != lastTop)
            {
                topLabel.text = lastTop = top;
            }

            if (score != lastScore)
            {
                scoreLabel.text = lastScore = score;
            }

            if (caption != lastCaption)
            {
                captionLabel.text = lastCaption = caption;
            }

            if (captionColor != lastCaptionColor)
            {
                captionLabel.style.color = lastCaptionColor = captionColor;
            }

            if (bottom != lastBottom)
            {
                bottomLabel.text = lastBottom = bottom;
            }
        }

        /// <summary>
        /// Builds the UIToolkit score panel into its own RenderTexture and rebinds the screen
        /// quad's material to it. No-op when already built or there is no screen.
        /// </summary>
        void BuildScreen()
        {
            if (built || screen == null)
            {
                return;
            }
            built = true;

            rt = new RenderTexture(screenSize.x, screenSize.y, 24, RenderTextureFormat.ARGB32)
            {
                name = name + " Score",
                useMipMap = true,
                autoGenerateMips = true,
            };
            rt.Create();
            owned.Add(rt);

            var settings = ScriptableObject.CreateInstance<PanelSettings>();
            settings.name = name + " Score";
            // Copy the theme and text settings from the source panel.
            if (themeSource != null)
            {
                settings.themeStyleSheet = themeSource.themeStyleSheet;
                settings.textSettings = themeSource.textSettings;
            }
            settings.targetTexture = rt;
            settings.scaleMode = PanelScaleMode.ConstantPixelSize;
            settings.clearColor = true;
            settings.colorClearValue = new Color(0.01f, 0.01f, 0.015f, 1f);
            // The panel only renders and is never pointed at: every screen coordinate maps to
            // NaN so no pointer event ever lands on it.
            settings.SetScreenToPanelSpaceFunction(_ => new Vector2(float.NaN, float.NaN));
            owned.Add(settings);

            var panelObj = new GameObject(name + " Score Panel");
            // Kept inactive until its UIDocument has its panel settings.
            panelObj.SetActive(false);
            panelObj.transform.SetParent(transform, false);
            var doc = panelObj.AddComponent<UIDocument>();
            doc.panelSettings = settings;
            panelObj.SetActive(true);

            var root = doc.rootVisualElement;
            root.style.flexGrow = 1f;
            root.style.alignItems = Align.Center;
            root.style.justifyContent = Justify.SpaceBetween;
            root.style.paddingTop = 14f;
            root.style.paddingBottom = 12f;
            root.style.borderTopWidth = root.style.borderBottomWidth = root.style.borderLeftWidth = root.style.borderRightWidth = 4f;
            root.style.borderLeftColor = root.style.borderRightColor = root.style.borderTopColor = root.style.borderBottomColor = accent;
            root.style.backgroundColor = new Color(0.01f, 0.01f, 0.015f);

            topLabel    = MakeLabel(root, 30,  textFont,  new Color(0.85f, 0.88f, 0.95f), 4f);
            scoreLabel  = MakeLabel(root, 150, digitFont, Color.white,                    10f);
            // The score band gets the loudest accent: a soft neon bloom around the digits.
            scoreLabel.style.marginTop = -18f;
            scoreLabel.style.marginBottom = -22f;
            scoreLabel.style.textShadow = new TextShadow { offset = Vector2.zero, blurRadius = 18f, color = accent };
            captionLabel = MakeLabel(root, 40, textFont,  Green,                          3f);
            bottomLabel  = MakeLabel(root, 26, textFont,  Amber,                          3f);

            // Bind the live render texture to a copy of the screen material, so only this
            // screen shows it rather than every renderer sharing the material.
            var liveScreenMaterial = new Material(screen.sharedMaterial) { name = screen.sharedMaterial.name + " (live)" };
            liveScreenMaterial.SetTexture("_BaseMap", rt);
            liveScreenMaterial.SetColor("_BaseColor", Color.black);
            liveScreenMaterial.SetTexture("_EmissionMap", rt);
            liveScreenMaterial.SetColor("_EmissionColor", Color.white * screenIntensity);
            liveScreenMaterial.EnableKeyword("_EMISSION");
            owned.Add(liveScreenMaterial);
            screen.sharedMaterial = liveScreenMaterial;

            if (glow != null)
            {
                glow.color = accent;
            }
        }

        static Label MakeLabel(VisualElement parent, int size, FontAsset font, Color color, float spacing)
        {
            var label = new Label("");
            label.style.fontSize = size;
            label.style.color = color;
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            label.style.letterSpacing = spacing;
            label.style.marginTop = label.style.marginBottom = 0f;
            label.style.paddingTop = label.style.paddingBottom = 0f;

            if (font != null)
            {
                label.style.unityFontDefinition = FontDefinition.FromSDFFont(font);
            }

            parent.Add(label);
            return label;
        }
    }
}
