/*
 * Draws an animated, three-page weekly leaderboard with UI Toolkit entirely in code, renders it
 * into a RenderTexture, and shows that texture on the screen renderer as both base map and
 * emission. Start calls Build once, which creates the texture, panel settings, UIDocument, element
 * tree and a material copy, then shows page 0. From then on, Update turns the page every
 * pageSeconds, replays the staggered entry animation measured from that page's start time, and
 * scrolls the ticker. The blade and light fixtures animate every frame, even before Build has run.
 * Runtime textures, panel settings and the material go into owned and are destroyed in OnDestroy,
 * while mips are regenerated by hand once per rendered frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace Eltedor.Gym
{
    /// <summary>
    /// A screen mounted in the gym that cycles through the three weekly boards - Power Punch, Heavy Bag and Speed
    /// Bag - each with a champion podium, the next seven players and a ticker of latest records.
    /// <para>
    /// Everything is drawn in code rather than built with UI Toolkit assets. The page is a UIDocument rendered into
    /// a texture, and that texture drives the screen's base map and emission.
    /// </para>
    /// </summary>
    public sealed class GymLeaderboardBoard : MonoBehaviour
    {
        /// <summary>
        /// Required for anything to appear: Build returns early when it is null, and otherwise
        /// replaces its sharedMaterial with a copy that samples the render texture.
        /// </summary>
        [SerializeField] private Renderer screen;
        /// <summary>
        /// Optional; when set, each frame it receives a property block whose emission swells with
        /// the pulse in AnimateFixtures.
        /// </summary>
        [SerializeField] private Renderer blades;
        /// <summary>
        /// Optional light whose colour is eased each frame towards a whitened tint of the current
        /// page's accent.
        /// </summary>
        [SerializeField] private Light glow;
        /// <summary>
        /// Only the theme style sheet and text settings are copied from it onto the runtime panel
        /// settings; when null, both stay unset.
        /// </summary>
        [SerializeField] private PanelSettings themeSource;
        [Tooltip("Scores and titles (Anton).")]
        [SerializeField] private FontAsset displayFont;
        [Tooltip("Names and labels (Barlow Condensed Bold).")]
        [SerializeField] private FontAsset labelFont;
        [Tooltip("Rank numbers (IBM Plex Mono).")]
        [SerializeField] private FontAsset monoFont;
        /// <summary>
        /// Pixel size of the render texture. The panel uses constant pixel size, so the fixed
        /// widths in the build methods are laid out against this resolution.
        /// </summary>
        [SerializeField] private Vector2Int screenSize = new Vector2Int(1600, 900);
        /// <summary>
        /// Multiplies white for the material's emission colour, which scales how brightly the
        /// rendered page glows.
        /// </summary>
        [SerializeField] private float screenIntensity = 1.3f;
        /// <summary>
        /// Sets the page length and also drives the progress bar and the closing fade. At zero or
        /// below, the page turns every frame, and outK stays at 0, so the page never becomes
        /// visible.
        /// </summary>
        [SerializeField] private float pageSeconds = 9f;
        [SerializeField] private Color bladeColor = new Color(1f, 0.7f, 0.36f);
        [SerializeField] private float bladeIntensity = 1.5f;
        /// <summary>
        /// Leftward scroll speed of the ticker, in panel pixels per second.
        /// </summary>
        [SerializeField] private float tickerSpeed = 120f;

        /// <summary>
        /// Reused for the blades every frame and cleared first, so no stale properties carry over
        /// between frames.
        /// </summary>
        private MaterialPropertyBlock block;
        private RenderTexture rt;
        /// <summary>
        /// Every UnityEngine.Object this component creates at runtime is added here so OnDestroy
        /// can release and destroy it.
        /// </summary>
        private readonly List<Object> owned = new List<Object>();
        /// <summary>
        /// Set at the start of Build so it runs only once. Update skips page animation until it is
        /// true, because the UI element fields are null before then.
        /// </summary>
        private bool built;
        /// <summary>
        /// Index into Pages for the page on show; AnimateFixtures also reads it for the light
        /// colour.
        /// </summary>
        private int pageIndex;
        /// <summary>
        /// Time.time when the current page was shown; elapsed page time is measured from here.
        /// </summary>
        private float pageStart;

        /// <summary>
        /// Property IDs cached once for the per-frame property block calls on the blades.
        /// </summary>
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        // Palette. Near-black ink so the panel reads as a dark glass plate against the gym, one warm gold accent
        // and a cool cyan for "live".
        private static readonly Color Ink = new Color(0.027f, 0.033f, 0.06f);
        private static readonly Color Lift = new Color(0.07f, 0.082f, 0.135f);
        private static readonly Color Card = new Color(0.055f, 0.064f, 0.105f);
        /// <summary>
        /// White at 8% alpha, used for the header divider, the progress track, the ticker border
        /// and inactive tab outlines.
        /// </summary>
        private static readonly Color Line = new Color(1f, 1f, 1f, 0.08f);
        private static readonly Color Text = new Color(0.96f, 0.96f, 0.94f);
        private static readonly Color Muted = new Color(0.56f, 0.6f, 0.7f);
        private static readonly Color Gold = new Color(0.96f, 0.77f, 0.36f);
        private static readonly Color Silver = new Color(0.8f, 0.84f, 0.9f);
        private static readonly Color Bronze = new Color(0.86f, 0.55f, 0.32f);
        private static readonly Color Mint = new Color(0.18f, 0.9f, 0.77f);
        private static readonly Color Coral = new Color(1f, 0.36f, 0.38f);

        /// <summary>
        /// Avatar fills for the list rows. ShowPage picks one from the absolute value of the name's
        /// hash, modulo the array length.
        /// </summary>
        private static readonly Color[] AvatarColors =
        {
            new Color(0.98f, 0.45f, 0.35f), new Color(0.36f, 0.62f, 1f), new Color(0.7f, 0.46f, 1f),
            new Color(0.2f, 0.85f, 0.62f), new Color(1f, 0.74f, 0.28f), new Color(0.95f, 0.42f, 0.7f),
            new Color(0.4f, 0.82f, 0.95f),
        };

        // Fixture data. Names, scores and notes are invented placeholders.
        private struct Entry
        {
            /// <summary>
            /// Trend is a signed place change: positive means rising (mint up-arrow), negative
            /// means falling (coral down-arrow), and zero means steady (muted bar, empty delta
            /// text).
            /// </summary>
            public string Name;
            public int Score;
            public int Trend;
            public string Note;

            public Entry(string name, int score, int trend, string note)
            {
                Name = name;
                Score = score;
                Trend = trend;
                Note = note;
            }
        }

        /// <summary>
        /// One board. ShowPage reads Rows[0] through Rows[2 + ListRows], so Rows needs at least ten
        /// entries, and any beyond those are never shown.
        /// </summary>
        private sealed class Page
        {
            public string Title;
            public string Unit;
            public string YouHint;
            public Color Accent;
            public Entry[] Rows;
        }

        /// <summary>
        /// The array order sets the tab order and the cycle order; index 0 is shown first by Build.
        /// </summary>
        private static readonly Page[] Pages =
        {
            new Page
            {
                Title = "POWER PUNCH", Unit = "PTS", Accent = new Color(1f, 0.42f, 0.3f),
                YouHint = "Throw a cross at Power Punch to get ranked",
                Rows = new[]
                {
                    new Entry("IRONJAW_KAI", 968, 0, "PERFECT  /  MACHINE A"), new Entry("NOVA.STRIKE", 951, 2, "PERFECT  /  MACHINE B"),
                    new Entry("MAMBA99", 937, -1, "PERFECT  /  MACHINE A"), new Entry("LEFTHOOK_LU", 912, 3, "GOOD  /  MACHINE B"),
                    new Entry("TANK.ROSA", 898, -2, "PERFECT  /  MACHINE A"), new Entry("BIGDAWG_OZ", 884, 1, "GOOD  /  MACHINE A"),
                    new Entry("SKYE_JAB", 861, 0, "GOOD  /  MACHINE B"), new Entry("ROOK.ONE", 847, 4, "GOOD  /  MACHINE B"),
                    new Entry("PIXELFIST", 833, -3, "GOOD  /  MACHINE A"), new Entry("KOJI_88", 820, 1, "WEAK  /  MACHINE B"),
                },
            },
            new Page
            {
                Title = "HEAVY BAG", Unit = "HITS", Accent = new Color(0.36f, 0.62f, 1f),
                YouHint = "Work the heavy bag to get ranked",
                Rows = new[]
                {
                    new Entry("TANK.ROSA", 412, 1, "BEST COMBO 38"), new Entry("BIGDAWG_OZ", 398, -1, "BEST COMBO 31"),
                    new Entry("SAINT_VEGA", 377, 5, "BEST COMBO 29"), new Entry("IRONJAW_KAI", 364, 0, "BEST COMBO 27"),
                    new Entry("MOTH.ELLA", 351, 2, "BEST COMBO 26"), new Entry("GRIZZ", 340, -2, "BEST COMBO 22"),
                    new Entry("NOVA.STRIKE", 333, 0, "BEST COMBO 24"), new Entry("DUSTIN_RUSH", 318, 3, "BEST COMBO 19"),
                    new Entry("MAMBA99", 302, -1, "BEST COMBO 21"), new Entry("ZED.PAW", 296, 1, "BEST COMBO 18"),
                },
            },
            new Page
            {
                Title = "SPEED BAG", Unit = "STREAK", Accent = new Color(0.72f, 0.48f, 1f),
                YouHint = "Keep the speed bag rolling to get ranked",
                Rows = new[]
                {
                    new Entry("SKYE_JAB", 186, 0, "RHYTHM 98%"), new Entry("PIXELFIST", 171, 3, "RHYTHM 96%"),
                    new Entry("ROOK.ONE", 164, 1, "RHYTHM 95%"), new Entry("LEFTHOOK_LU", 152, -2, "RHYTHM 93%"),
                    new Entry("KOJI_88", 149, 0, "RHYTHM 94%"), new Entry("MOTH.ELLA", 137, 2, "RHYTHM 91%"),
                    new Entry("SAINT_VEGA", 128, -1, "RHYTHM 90%"), new Entry("ZED.PAW", 121, 1, "RHYTHM 88%"),
                    new Entry("TANK.ROSA", 117, -4, "RHYTHM 89%"), new Entry("GRIZZ", 109, 0, "RHYTHM 86%"),
                },
            },
        };

        /// <summary>
        /// The label shows this string twice, so scrolling by half the label's width lands on
        /// identical text and the loop has no visible seam.
        /// </summary>
        private const string Ticker =
            "NEW RECORD   IRONJAW_KAI hits 968 on Power Punch A          TANK.ROSA takes the Heavy Bag crown with 412          " +
            "PIXELFIST climbs 3 places on the Speed Bag          SEASON 01 ends in 6 days - top 3 on each board make the Hall of Fame          ";

        /// <summary>
        /// Number of list rows after the podium, so ranks 04 through 10 are shown.
        /// </summary>
        private const int ListRows = 7;

        private VisualElement titleBar;
        private VisualElement progressFill;
        private VisualElement liveDot;
        private Label titleLabel;
        private Podium champ, second, third;
        /// <summary>
        /// Filled in Pages order, so tab i always matches page i in ShowPage.
        /// </summary>
        private readonly List<(VisualElement pill, Label label)> tabs = new List<(VisualElement, Label)>();
        private VisualElement shimmer, youRow;
        private Label youHint;
        private VisualElement tickerBox;
        private Label tickerLabel;
        /// <summary>
        /// NaN means the ticker has not started yet; AnimateTicker sets it to 0 on the first frame
        /// with a resolved layout.
        /// </summary>
        private float tickerX = float.NaN;
        private readonly List<ListRow> rows = new List<ListRow>();

        /// <summary>
        /// Target is the final score that AnimatePage counts up towards each frame. Note exists
        /// only on the champion card and stays null on the small podiums.
        /// </summary>
        private sealed class Podium
        {
            public VisualElement Root;
            public Label Name, Score, Unit, Note;
            public int Target;
        }

        /// <summary>
        /// Trend is kept on the row because the arrow's draw callback reads it at repaint time, not
        /// when ShowPage runs.
        /// </summary>
        private sealed class ListRow
        {
            public VisualElement Root, Avatar, Arrow;
            public Label Rank, Initials, Name, Note, Score, Delta;
            public int Target, Trend;
        }

        /// <summary>
        /// The block must exist before the first Update, since AnimateFixtures uses it even before
        /// Build.
        /// </summary>
        private void Awake()
        {
            block = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Building in Start rather than Awake means all serialized references are assigned by the
        /// time the tree is made.
        /// </summary>
        private void Start()
        {
            Build();
        }

        // The mips are refreshed once ahead of the first context to render on any given frame. rt is null until
        // Build runs, which is also what guards it.
        private int mipFrame = -1;

        /// <summary>
        /// Subscribed only while enabled, so a disabled board stops regenerating mips.
        /// </summary>
        private void OnEnable()
        {
            RenderPipelineManager.beginContextRendering += RefreshMips;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginContextRendering -= RefreshMips;
        }

        /// <summary>
        /// The texture is created with autoGenerateMips off, so without this its lower mip levels
        /// would not follow the panel's updates. The frame check stops repeat work when several
        /// contexts render in one frame.
        /// </summary>
        private void RefreshMips(ScriptableRenderContext ctx, List<Camera> cameras)
        {
            if (rt == null || mipFrame == Time.frameCount) return;
            mipFrame = Time.frameCount;
            rt.GenerateMips();
        }

        /// <summary>
        /// RenderTextures are released before being destroyed so their GPU memory is freed; null
        /// entries are skipped.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < owned.Count; i++)
            {
                if (owned[i] is RenderTexture r) r.Release();
                if (owned[i] != null) Destroy(owned[i]);
            }
            owned.Clear();
        }

        /// <summary>
        /// The fixtures animate whether or not the board is built. Once built, when elapsed reaches
        /// pageSeconds, ShowPage resets pageStart and this frame replays from 0. For example, with
        /// 3 pages, at elapsed 9.02 on page 2 the next page is (2 + 1) % 3 = 0.
        /// </summary>
        private void Update()
        {
            float now = Time.time;
            AnimateFixtures(now);
            if (!built) return;

            float elapsed = now - pageStart;
            if (elapsed >= pageSeconds)
            {
                ShowPage((pageIndex + 1) % Pages.Length);
                elapsed = 0f;
            }
            AnimatePage(elapsed, now);
            AnimateTicker();
        }

        private void AnimateFixtures(float now)
        {
            // A slow swell on the blades' emission, and the light eased towards a tint of the current page's accent.
            float pulse = 0.88f + 0.12f * Mathf.Sin(now * 1.3f);
            // The pulse swings between 0.76 and 1.00 with a period of about 4.8 s, and scales only
            // the blades' emission, not their base colour.
            if (blades != null)
            {
                block.Clear();
                block.SetColor(BaseColorId, bladeColor);
                block.SetColor(EmissionColorId, bladeColor * (bladeIntensity * pulse));
                blades.SetPropertyBlock(block);
            }

            if (glow != null)
            {
                var target = Pages[pageIndex].Accent;
                // This moves a deltaTime-scaled share of the remaining distance each frame, so the
                // light settles gradually after a page turn. The target is the accent mixed 55%
                // towards white.
                glow.color = Color.Lerp(glow.color, Color.Lerp(target, Color.white, 0.55f), Time.deltaTime * 2f);
            }
        }

        /// <summary>
        /// Cubic ease-out. The input is clamped first, so times before an element's delay give 0
        /// and times past its end give 1; for example, 0.5 gives 1 − 0.125 = 0.875.
        /// </summary>
        private static float EaseOut(float k)
        {
            k = Mathf.Clamp01(k);
            return 1f - (1f - k) * (1f - k) * (1f - k);
        }

        /// <summary>
        /// Called every frame with t as the seconds since the page was shown, and recomputes every
        /// animated style from t alone.
        /// </summary>
        private void AnimatePage(float t, float now)
        {
            // Everything plays once per page and then holds still. The fade-out is applied to everything at the end.
            float outK = Mathf.Clamp01((pageSeconds - t) / 0.45f);

            // outK stays at 1 until 0.45 s before the page turns, then falls to 0. With
            // pageSeconds 9 and t = 8.775, outK = 0.225 / 0.45 = 0.5. The podiums rise from 26 px
            // below, with starts staggered at 0.05, 0.2 and 0.28 s.
            Enter(champ.Root, t, 0.05f, outK, 0f, 26f);
            Enter(second.Root, t, 0.2f, outK, 0f, 26f);
            Enter(third.Root, t, 0.28f, outK, 0f, 26f);
            // Scores count up over 1.2 s from the page start with no delay. At t = 0.6,
            // EaseOut(0.5) = 0.875, so a target of 968 shows 847.
            champ.Score.text = Mathf.RoundToInt(champ.Target * EaseOut(t / 1.2f)).ToString();
            second.Score.text = Mathf.RoundToInt(second.Target * EaseOut(t / 1.2f)).ToString();
            third.Score.text = Mathf.RoundToInt(third.Target * EaseOut(t / 1.2f)).ToString();

            // Rows slide in from 70 px to the right, 0.07 s apart from 0.25 s, so the last row
            // starts at 0.67 s. Their scores count up over 1 s from the same delay and read 0
            // until then.
            for (int i = 0; i < rows.Count; i++)
            {
                Enter(rows[i].Root, t, 0.25f + i * 0.07f, outK, 70f, 0f);
                rows[i].Score.text = Mathf.RoundToInt(rows[i].Target * EaseOut((t - 0.25f - i * 0.07f) / 1f)).ToString();
            }
            // The pinned row enters 0.1 s after the last list row, at 0.25 + 7 × 0.07 + 0.1 = 0.84
            // s.
            Enter(youRow, t, 0.25f + ListRows * 0.07f + 0.1f, outK, 70f, 0f);

            // The title slides in from 40 px to the left, starting at once.
            Enter(titleLabel, t, 0f, outK, -40f, 0f);

            // The fill reaches 100% of the track exactly as the page turns.
            progressFill.style.width = Length.Percent(Mathf.Clamp01(t / pageSeconds) * 100f);
            // The live dot's opacity oscillates between 0.35 and 1.0.
            liveDot.style.opacity = 0.35f + 0.65f * (0.5f + 0.5f * Mathf.Sin(now * 4f));
            // The shimmer crosses the card in 1.3s and then rests for the remainder of its 4.5s period, so it reads
            // as a passing highlight rather than a constant sweep.
            float sweep = Mathf.Repeat(now, 4.5f) / 1.3f;
            // sweep passes 1 after 1.3 s of each 4.5 s cycle, and the shimmer is hidden from then
            // until the cycle wraps. While visible, it moves from −320 to 900 px.
            shimmer.style.opacity = sweep < 1f ? 1f : 0f;
            shimmer.style.translate = new StyleTranslate(new Translate(Mathf.Lerp(-320f, 900f, Mathf.Clamp01(sweep)), 0f));
            // The champion border pulses between 75% and full gold. Alpha is reset because
            // multiplying the Color by 0.75 also scales its alpha.
            Color c = Color.Lerp(Gold * 0.75f, Gold, 0.5f + 0.5f * Mathf.Sin(now * 2.2f));
            c.a = 1f;
            SetBorder(champ.Root, 3f, c);
        }

        // Fades and slides an element in over 0.45s, then holds it at full strength until the page turns over, at
        // which point outK takes everything down together.
        private static void Enter(VisualElement e, float t, float delay, float outK, float dx, float dy)
        {
            // Example: with delay 0.2 and t = 0.425, k = EaseOut(0.5) = 0.875, so an element
            // entering from dx 70 sits 8.75 px right of its place.
            float k = EaseOut((t - delay) / 0.45f);
            e.style.opacity = k * outK;
            e.style.translate = new StyleTranslate(new Translate(dx * (1f - k), dy * (1f - k)));
        }

        /// <summary>
        /// The label is two copies of the ticker text, so half its width is one copy. When tickerX
        /// passes minus half that width, it jumps forward by half: with a text width of 4000, −2001
        /// becomes −1, and the visible text is identical.
        /// </summary>
        private void AnimateTicker()
        {
            float boxWidth = tickerBox.resolvedStyle.width;
            float textWidth = tickerLabel.resolvedStyle.width;
            // resolvedStyle is NaN until layout has run, so scrolling waits for both widths to be
            // known.
            if (float.IsNaN(boxWidth) || float.IsNaN(textWidth) || boxWidth <= 0f) return;

            if (float.IsNaN(tickerX)) tickerX = 0f;
            tickerX -= tickerSpeed * Time.deltaTime;
            if (tickerX < -textWidth * 0.5f) tickerX += textWidth * 0.5f;
            tickerLabel.style.translate = new StyleTranslate(new Translate(tickerX, 0f));
        }

        /// <summary>
        /// Writes everything that changes per page except the scores, which AnimatePage writes
        /// every frame from each Target. Also resets pageStart, so the entry animations replay.
        /// </summary>
        private void ShowPage(int index)
        {
            pageIndex = index;
            pageStart = Time.time;
            var page = Pages[index];

            titleLabel.text = page.Title;
            titleBar.style.backgroundColor = page.Accent;
            progressFill.style.backgroundColor = page.Accent;

            for (int i = 0; i < tabs.Count; i++)
            {
                bool on = i == index;
                // The active tab is filled with the accent and given dark text; inactive tabs are
                // clear with a faint outline and muted text.
                tabs[i].pill.style.backgroundColor = on ? page.Accent : Color.clear;
                SetBorder(tabs[i].pill, 2f, on ? page.Accent : Line);
                tabs[i].label.style.color = on ? Ink : Muted;
            }

            FillPodium(champ, page.Rows[0], page.Unit);
            FillPodium(second, page.Rows[1], page.Unit);
            FillPodium(third, page.Rows[2], page.Unit);

            for (int i = 0; i < rows.Count; i++)
            {
                // List row i shows entry 3 + i, since entries 0 to 2 fill the podium; rank text is
                // padded to two digits, so 4 becomes "04".
                var entry = page.Rows[3 + i];
                var r = rows[i];
                r.Rank.text = (4 + i).ToString("00");
                r.Name.text = entry.Name;
                r.Note.text = entry.Note;
                r.Initials.text = Initials(entry.Name);
                r.Avatar.style.backgroundColor = AvatarColors[Mathf.Abs(entry.Name.GetHashCode()) % AvatarColors.Length];
                r.Target = entry.Score;
                r.Trend = entry.Trend;
                // A zero trend leaves the delta empty, so only the flat bar shows.
                r.Delta.text = entry.Trend == 0 ? "" : Mathf.Abs(entry.Trend).ToString();
                r.Delta.style.color = entry.Trend > 0 ? Mint : (entry.Trend < 0 ? Coral : Muted);
                // The arrow's shape depends on Trend, which is not a style, so the element must be
                // asked to redraw itself.
                r.Arrow.MarkDirtyRepaint();
            }

            youHint.text = page.YouHint;
        }

        /// <summary>
        /// The small podiums have no Note label, hence the null check.
        /// </summary>
        private static void FillPodium(Podium pd, Entry e, string unit)
        {
            pd.Name.text = e.Name;
            pd.Unit.text = unit;
            pd.Target = e.Score;
            if (pd.Note != null) pd.Note.text = e.Note;
        }

        /// <summary>
        /// Collects the first two letters of the name, skipping digits and punctuation, and
        /// upper-cases them. For example, "x_ray.9" gives "XR"; a name with one letter gives one
        /// character, and one with none gives an empty string.
        /// </summary>
        private static string Initials(string name)
        {
            var letters = new List<char>(2);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsLetter(c)) letters.Add(char.ToUpperInvariant(c));
                if (letters.Count == 2) break;
            }
            return new string(letters.ToArray());
        }

        private void Build()
        {
            // built is set before any work, so the early return also stops a second call from
            // creating a second texture and panel.
            if (built || screen == null) return;
            built = true;

            // 24-bit depth and mipmaps, with mips generated by hand in RefreshMips rather than
            // automatically.
            rt = new RenderTexture(screenSize.x, screenSize.y, 24, RenderTextureFormat.ARGB32)
            {
                name = name + " Screen",
                useMipMap = true,
                autoGenerateMips = false,
                anisoLevel = 4,
            };
            rt.Create();
            owned.Add(rt);

            var settings = ScriptableObject.CreateInstance<PanelSettings>();
            settings.name = name + " Screen";
            if (themeSource != null)
            {
                settings.themeStyleSheet = themeSource.themeStyleSheet;
                settings.textSettings = themeSource.textSettings;
            }
            // The panel draws into rt and clears it to Ink each time it renders.
            settings.targetTexture = rt;
            settings.scaleMode = PanelScaleMode.ConstantPixelSize;
            settings.clearColor = true;
            settings.colorClearValue = Ink;
            // The panel takes no pointer input: every screen position maps to nowhere on it.
            settings.SetScreenToPanelSpaceFunction(_ => new Vector2(float.NaN, float.NaN));
            // Panel settings are a runtime ScriptableObject, so they are destroyed with the rest
            // in OnDestroy.
            owned.Add(settings);

            var panelGo = new GameObject(name + " Screen Panel");
            // The GameObject stays inactive while the UIDocument is added and given its settings,
            // so the document first enables with its panel settings already in place.
            panelGo.SetActive(false);
            // Parented to the board so the panel object is destroyed with it.
            panelGo.transform.SetParent(transform, false);
            var doc = panelGo.AddComponent<UIDocument>();
            doc.panelSettings = settings;
            panelGo.SetActive(true);

            var root = doc.rootVisualElement;
            root.style.flexGrow = 1f;
            root.style.paddingTop = 34f;
            root.style.paddingLeft = root.style.paddingRight = 44f;
            root.style.paddingBottom = 26f;
            root.style.backgroundImage = Gradient(64, 64, (u, v) =>
            {
                // A spotlight off the top-left falling back to near-black towards the far edges, so the panel
                // reads as glass over the gym rather than a flat sticker.
                float d = Mathf.Clamp01(Vector2.Distance(new Vector2(u, v), new Vector2(0.2f, 1f)) / 1.1f);
                // Smoothstep of the clamped distance from (0.2, 1). At (0.2, 1), d = 0 gives Lift;
                // at (1, 0), the distance 1.28 / 1.1 clamps to 1 and gives Ink.
                float k = d * d * (3f - 2f * d);
                return Color.Lerp(Lift, Ink, k);
            });
            root.style.overflow = Overflow.Hidden;

            // Children lay out top to bottom in this order; the body's flexGrow takes whatever
            // height the header and ticker leave.
            BuildHeader(root);
            BuildBody(root);
            BuildTicker(root);

            // One material instance for the panel's lifetime.
            var mat = new Material(screen.sharedMaterial) { name = screen.sharedMaterial.name + " (live)" };
            // The base colour is black, so the base map adds nothing; the page shows through the
            // emission map at screenIntensity, so it glows regardless of scene lighting.
            mat.SetTexture("_BaseMap", rt);
            mat.SetColor("_BaseColor", Color.black);
            mat.SetTexture("_EmissionMap", rt);
            mat.SetColor("_EmissionColor", Color.white * screenIntensity);
            mat.EnableKeyword("_EMISSION");
            owned.Add(mat);
            // Only the renderer's reference changes; the original material asset is left
            // untouched.
            screen.sharedMaterial = mat;

            // Shows the first page and starts its timer.
            ShowPage(0);
        }

        /// <summary>
        /// A row with the title block on the left and the status and tabs on the right, pushed
        /// apart, followed by the progress track. ShowPage colours titleBar, titleLabel and the
        /// tabs per page.
        /// </summary>
        private void BuildHeader(VisualElement root)
        {
            var header = Row(root);
            header.style.justifyContent = Justify.SpaceBetween;
            header.style.alignItems = Align.FlexEnd;
            header.style.height = 118f;

            // Left - the board's own title bar and name.
            var left = new VisualElement();
            header.Add(left);

            var tag = Row(left);
            tag.style.alignItems = Align.Center;
            titleBar = new VisualElement();
            titleBar.style.width = 8f;
            titleBar.style.height = 26f;
            titleBar.style.marginRight = 14f;
            Radius(titleBar, 2f);
            tag.Add(titleBar);
            MakeLabel(tag, "WEEKLY RANKINGS", 26, labelFont, Muted, 7f);

            titleLabel = MakeLabel(left, "", 86, displayFont, Text, 3f);
            // Negative margins pull the large title closer to the tag line and to the track below.
            titleLabel.style.marginTop = -4f;
            titleLabel.style.marginBottom = -10f;

            // Right - LIVE, the season, and the three page tabs.
            var right = new VisualElement();
            right.style.alignItems = Align.FlexEnd;
            header.Add(right);

            var status = Row(right);
            status.style.alignItems = Align.Center;
            status.style.marginBottom = 16f;
            liveDot = new VisualElement();
            liveDot.style.width = liveDot.style.height = 14f;
            liveDot.style.backgroundColor = Mint;
            Radius(liveDot, 7f);
            liveDot.style.marginRight = 10f;
            status.Add(liveDot);
            MakeLabel(status, "LIVE", 26, labelFont, Mint, 5f);
            var season = MakeLabel(status, "SEASON 01   /   WEEK 41", 26, labelFont, Muted, 4f);
            season.style.marginLeft = 26f;

            var tabRow = Row(right);
            for (int i = 0; i < Pages.Length; i++)
            {
                var pill = new VisualElement();
                pill.style.paddingLeft = pill.style.paddingRight = 22f;
                pill.style.paddingTop = 7f;
                pill.style.paddingBottom = 5f;
                pill.style.marginLeft = 12f;
                Radius(pill, 26f);
                var tabLabel = MakeLabel(pill, Pages[i].Title, 26, labelFont, Muted, 4f);
                tabRow.Add(pill);
                tabs.Add((pill, tabLabel));
            }

            // A thin track under the header that fills during each page.
            var track = new VisualElement();
            track.style.height = 4f;
            track.style.marginTop = 18f;
            track.style.backgroundColor = Line;
            Radius(track, 2f);
            root.Add(track);

            // Width starts unset; AnimatePage sets it as a percentage every frame.
            progressFill = new VisualElement();
            progressFill.style.height = 4f;
            Radius(progressFill, 2f);
            track.Add(progressFill);
        }

        /// <summary>
        /// A fixed 610 px left column holds the podium cards; the right column grows into the rest
        /// and holds the list and the pinned row.
        /// </summary>
        private void BuildBody(VisualElement root)
        {
            var body = Row(root);
            body.style.flexGrow = 1f;
            body.style.marginTop = 22f;

            var left = new VisualElement();
            left.style.width = 610f;
            body.Add(left);

            // --- Champion ---
            champ = new Podium();
            champ.Root = new VisualElement();
            champ.Root.style.height = 352f;
            champ.Root.style.paddingTop = 24f;
            champ.Root.style.paddingLeft = champ.Root.style.paddingRight = 30f;
            champ.Root.style.overflow = Overflow.Hidden;
            // The gradient is warm where u = 0 and v = 1 and fades to Card once (u + 1 − v) × 0.6
            // reaches 1, for example at u = 1, v = 0.4.
            champ.Root.style.backgroundImage = Gradient(64, 64, (u, v) =>
                Color.Lerp(new Color(0.16f, 0.12f, 0.05f), Card, Mathf.Clamp01((u + (1f - v)) * 0.6f)));
            Radius(champ.Root, 18f);
            left.Add(champ.Root);

            // A diagonal highlight that drifts across the card now and then.
            shimmer = new VisualElement();
            // Positioned absolutely so it takes no layout space; the card's hidden overflow clips
            // it to the rounded card.
            shimmer.style.position = Position.Absolute;
            shimmer.style.top = -80f;
            shimmer.style.left = 0f;
            shimmer.style.width = 150f;
            shimmer.style.height = 520f;
            shimmer.style.rotate = new Rotate(new Angle(18f));
            shimmer.style.backgroundImage = Gradient(32, 2, (u, _) =>
            {
                // Alpha follows sin² across the strip, peaking at 0.10 in the middle and reaching
                // zero at both edges, so the highlight has no hard edge.
                var w = Mathf.Sin(u * Mathf.PI);
                return new Color(1f, 0.95f, 0.8f, w * w * 0.10f);
            });
            shimmer.pickingMode = PickingMode.Ignore;
            champ.Root.Add(shimmer);

            var head = Row(champ.Root);
            head.style.alignItems = Align.Center;
            head.style.justifyContent = Justify.SpaceBetween;

            var medalRow = Row(head);
            medalRow.style.alignItems = Align.Center;
            // A drawn crown that lays out with the row.
            var crown = new VisualElement();
            crown.style.width = 54f;
            crown.style.height = 40f;
            crown.style.marginRight = 16f;
            // The crown is drawn in its own draw callback, so it lays out with the row and scales
            // with its box.
            crown.generateVisualContent += DrawCrown;
            medalRow.Add(crown);
            MakeLabel(medalRow, "CHAMPION", 30, labelFont, Gold, 9f);
            MakeLabel(head, "#1", 46, displayFont, Gold, 2f);

            champ.Name = MakeLabel(champ.Root, "", 60, displayFont, Text, 2f);
            champ.Name.style.marginTop = 14f;

            var scoreRow = Row(champ.Root);
            scoreRow.style.alignItems = Align.FlexEnd;
            champ.Score = MakeLabel(scoreRow, "", 150, displayFont, Gold, 4f);
            champ.Score.style.marginTop = -14f;
            champ.Score.style.marginBottom = -18f;
            champ.Unit = MakeLabel(scoreRow, "", 34, labelFont, Muted, 6f);
            champ.Unit.style.marginLeft = 16f;
            champ.Unit.style.marginBottom = 26f;
            champ.Note = MakeLabel(champ.Root, "", 26, labelFont, Mint, 4f);

            // --- Second and third ---
            var runners = Row(left);
            runners.style.marginTop = 20f;
            runners.style.flexGrow = 1f;
            // SmallPodium gives both cards a zero flex basis and flexGrow 1, so they split the row
            // equally; the third card's 20 px margin forms the gap.
            second = SmallPodium(runners, "#2", Silver, 0f);
            third = SmallPodium(runners, "#3", Bronze, 20f);

            // --- The next seven ---
            var right = new VisualElement();
            right.style.flexGrow = 1f;
            right.style.marginLeft = 30f;
            body.Add(right);

            var header = Row(right);
            header.style.height = 36f;
            header.style.alignItems = Align.Center;
            header.style.borderBottomWidth = 2f;
            header.style.borderBottomColor = Line;
            header.style.marginBottom = 6f;
            // The 84 px RANK column equals a row's 14 px left padding plus its 70 px rank label,
            // so the header lines up with the rows.
            Fixed(MakeLabel(header, "RANK", 22, labelFont, Muted, 5f), 84f);
            MakeLabel(header, "PLAYER", 22, labelFont, Muted, 5f).style.flexGrow = 1f;
            var hUnit = MakeLabel(header, "BEST", 22, labelFont, Muted, 5f);
            Fixed(hUnit, 170f).style.unityTextAlign = TextAnchor.MiddleRight;
            var hTrend = MakeLabel(header, "TREND", 22, labelFont, Muted, 5f);
            Fixed(hTrend, 120f).style.unityTextAlign = TextAnchor.MiddleRight;

            // The rows are created once; ShowPage only rewrites their contents.
            for (int i = 0; i < ListRows; i++) rows.Add(MakeRow(right, i));

            // --- You, pinned ---
            youRow = Row(right);
            youRow.style.height = 58f;
            youRow.style.marginTop = 6f;
            youRow.style.alignItems = Align.Center;
            youRow.style.paddingLeft = 14f;
            youRow.style.paddingRight = 16f;
            youRow.style.backgroundColor = new Color(Mint.r, Mint.g, Mint.b, 0.07f);
            SetBorder(youRow, 2f, new Color(Mint.r, Mint.g, Mint.b, 0.55f));
            Radius(youRow, 12f);
            Fixed(MakeLabel(youRow, "--", 28, monoFont, Mint, 0f), 70f);
            var you = new VisualElement();
            you.style.width = you.style.height = 42f;
            you.style.backgroundColor = Mint;
            you.style.justifyContent = Justify.Center;
            Radius(you, 21f);
            you.style.marginRight = 18f;
            youRow.Add(you);
            MakeLabel(you, "YOU", 17, labelFont, Ink, 1f).style.unityTextAlign = TextAnchor.MiddleCenter;
            youHint = MakeLabel(youRow, "", 26, labelFont, Text, 2f);
            youHint.style.flexGrow = 1f;
            MakeLabel(youRow, "---", 40, displayFont, Mint, 3f).style.unityTextAlign = TextAnchor.MiddleRight;
        }

        /// <summary>
        /// Builds a rank-2 or rank-3 card tinted by the medal colour. It creates no Note label, so
        /// Note stays null.
        /// </summary>
        private Podium SmallPodium(VisualElement parent, string rank, Color medal, float marginLeft)
        {
            var p = new Podium { Root = new VisualElement() };
            p.Root.style.flexGrow = 1f;
            p.Root.style.flexBasis = 0f;
            p.Root.style.marginLeft = marginLeft;
            p.Root.style.paddingTop = 16f;
            p.Root.style.paddingLeft = p.Root.style.paddingRight = 22f;
            p.Root.style.backgroundColor = Card;
            SetBorder(p.Root, 2f, new Color(medal.r, medal.g, medal.b, 0.85f));
            Radius(p.Root, 16f);
            parent.Add(p.Root);

            var head = Row(p.Root);
            head.style.justifyContent = Justify.SpaceBetween;
            head.style.alignItems = Align.Center;

            var dot = new VisualElement();
            dot.style.width = dot.style.height = 22f;
            dot.style.backgroundColor = medal;
            Radius(dot, 11f);
            head.Add(dot);
            MakeLabel(head, rank, 36, displayFont, medal, 2f);

            p.Name = MakeLabel(p.Root, "", 32, labelFont, Text, 2f);
            p.Name.style.marginTop = 4f;

            var row = Row(p.Root);
            row.style.alignItems = Align.FlexEnd;
            p.Score = MakeLabel(row, "", 70, displayFont, medal, 3f);
            p.Unit = MakeLabel(row, "", 22, labelFont, Muted, 4f);
            p.Unit.style.marginLeft = 10f;
            p.Unit.style.marginBottom = 16f;
            return p;
        }

        private ListRow MakeRow(VisualElement list, int i)
        {
            var r = new ListRow { Root = Row(list) };
            r.Root.style.height = 58f;
            r.Root.style.marginTop = 4f;
            r.Root.style.alignItems = Align.Center;
            r.Root.style.paddingLeft = 14f;
            r.Root.style.paddingRight = 16f;
            // Even indexes get a faint stripe, which shades the rows ranked 04, 06, 08 and 10.
            r.Root.style.backgroundColor = i % 2 == 0 ? new Color(1f, 1f, 1f, 0.035f) : Color.clear;
            Radius(r.Root, 12f);

            r.Rank = Fixed(MakeLabel(r.Root, "", 28, monoFont, Muted, 0f), 70f);

            r.Avatar = new VisualElement();
            r.Avatar.style.width = r.Avatar.style.height = 42f;
            r.Avatar.style.justifyContent = Justify.Center;
            r.Avatar.style.marginRight = 18f;
            Radius(r.Avatar, 21f);
            r.Root.Add(r.Avatar);
            r.Initials = MakeLabel(r.Avatar, "", 21, labelFont, Ink, 1f);
            r.Initials.style.unityTextAlign = TextAnchor.MiddleCenter;

            var name = new VisualElement();
            name.style.flexGrow = 1f;
            r.Root.Add(name);
            r.Name = MakeLabel(name, "", 30, labelFont, Text, 2f);
            r.Name.style.marginBottom = -4f;
            r.Note = MakeLabel(name, "", 18, labelFont, Muted, 3f);

            r.Score = Fixed(MakeLabel(r.Root, "", 42, displayFont, Text, 2f), 150f);
            r.Score.style.unityTextAlign = TextAnchor.MiddleRight;

            var trend = Row(r.Root);
            trend.style.width = 120f;
            trend.style.justifyContent = Justify.FlexEnd;
            trend.style.alignItems = Align.Center;
            r.Arrow = new VisualElement();
            r.Arrow.style.width = 18f;
            r.Arrow.style.height = 14f;
            r.Arrow.style.marginRight = 8f;
            // The callback captures the row, not the trend value, so it reads Trend at draw time;
            // ShowPage only needs to update Trend and request a repaint.
            var captured = r;
            r.Arrow.generateVisualContent += ctx => DrawArrow(ctx, captured.Trend);
            trend.Add(r.Arrow);
            r.Delta = MakeLabel(trend, "", 26, monoFont, Muted, 0f);
            r.Delta.style.minWidth = 26f;
            r.Delta.style.unityTextAlign = TextAnchor.MiddleRight;
            return r;
        }

        /// <summary>
        /// A bar with a gold LATEST cap and a clipped box in which the doubled ticker label
        /// scrolls.
        /// </summary>
        private void BuildTicker(VisualElement root)
        {
            var bar = Row(root);
            bar.style.height = 62f;
            bar.style.marginTop = 18f;
            bar.style.backgroundColor = Card;
            bar.style.overflow = Overflow.Hidden;
            SetBorder(bar, 2f, Line);
            Radius(bar, 14f);

            var cap = new VisualElement();
            cap.style.backgroundColor = Gold;
            cap.style.justifyContent = Justify.Center;
            cap.style.paddingLeft = cap.style.paddingRight = 24f;
            bar.Add(cap);
            MakeLabel(cap, "LATEST", 30, displayFont, Ink, 5f);

            tickerBox = new VisualElement();
            tickerBox.style.flexGrow = 1f;
            tickerBox.style.overflow = Overflow.Hidden;
            tickerBox.style.justifyContent = Justify.Center;
            bar.Add(tickerBox);

            tickerLabel = MakeLabel(tickerBox, Ticker + Ticker, 28, labelFont, Text, 3f);
            // Absolute positioning lets the label keep its full text width instead of being
            // squeezed by flex. NoWrap keeps it on one line, and top sets its vertical place,
            // since justifyContent does not position absolute children.
            tickerLabel.style.position = Position.Absolute;
            tickerLabel.style.whiteSpace = WhiteSpace.NoWrap;
            tickerLabel.style.top = 14f;
        }

        // Crown as a pointed outline above a flat band - drawn, so it scales with its container and needs no texture.
        private static void DrawCrown(MeshGenerationContext ctx)
        {
            var rect = ctx.visualElement.contentRect;
            float w = rect.width;
            float h = rect.height;
            var painter = ctx.painter2D;
            painter.fillColor = Gold;

            // Painter2D's y grows downward. The outline rises to three points, with the tallest at
            // the centre top, over a body ending at 76% height.
            painter.BeginPath();
            painter.MoveTo(new Vector2(0f, h * 0.76f));
            painter.LineTo(new Vector2(0f, h * 0.18f));
            painter.LineTo(new Vector2(w * 0.27f, h * 0.48f));
            painter.LineTo(new Vector2(w * 0.50f, 0f));
            painter.LineTo(new Vector2(w * 0.73f, h * 0.48f));
            painter.LineTo(new Vector2(w, h * 0.18f));
            painter.LineTo(new Vector2(w, h * 0.76f));
            painter.ClosePath();
            painter.Fill();

            // A separate band from 84% height to the bottom leaves a thin gap below the points.
            painter.BeginPath();
            painter.MoveTo(new Vector2(0f, h * 0.84f));
            painter.LineTo(new Vector2(w, h * 0.84f));
            painter.LineTo(new Vector2(w, h));
            painter.LineTo(new Vector2(0f, h));
            painter.ClosePath();
            painter.Fill();
        }

        /// <summary>
        /// With a zero trend, draws a muted bar 20% of the height thick, inset 2 px at each side.
        /// Otherwise it draws a mint triangle pointing up or a coral triangle pointing down, both
        /// filling the content rect.
        /// </summary>
        private static void DrawArrow(MeshGenerationContext ctx, int trend)
        {
            var rect = ctx.visualElement.contentRect;
            float w = rect.width;
            float h = rect.height;
            var painter = ctx.painter2D;
            if (trend == 0)
            {
                painter.fillColor = Muted;
                painter.BeginPath();
                painter.MoveTo(new Vector2(2f, h * 0.40f));
                painter.LineTo(new Vector2(w - 2f, h * 0.40f));
                painter.LineTo(new Vector2(w - 2f, h * 0.60f));
                painter.LineTo(new Vector2(2f, h * 0.60f));
                painter.ClosePath();
                painter.Fill();
                return;
            }

            painter.fillColor = trend > 0 ? Mint : Coral;
            painter.BeginPath();
            if (trend > 0)
            {
                painter.MoveTo(new Vector2(w * 0.5f, 0f));
                painter.LineTo(new Vector2(w, h));
                painter.LineTo(new Vector2(0f, h));
            }
            else
            {
                painter.MoveTo(new Vector2(0f, 0f));
                painter.LineTo(new Vector2(w, 0f));
                painter.LineTo(new Vector2(w * 0.5f, h));
            }
            painter.ClosePath();
            painter.Fill();
        }

        /// <summary>
        /// Samples f at normalized coordinates whose edge pixels map exactly to 0 and 1: with w =
        /// 64, x = 63 gives u = 1. w and h must be at least 2, or the divisor is zero. Rows are
        /// written from y = 0, which SetPixels treats as the bottom row.
        /// </summary>
        private Texture2D Gradient(int w, int h, System.Func<float, float, Color> f)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    pixels[y * w + x] = f(x / (float)(w - 1), y / (float)(h - 1));
                }
            }
            t.SetPixels(pixels);
            // The CPU copy is dropped after upload, and the texture is recorded in owned for
            // OnDestroy, which is why this method is not static.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            owned.Add(t);
            return t;
        }

        /// <summary>
        /// Adds a horizontal flex container under parent and returns it for further styling.
        /// </summary>
        private static VisualElement Row(VisualElement parent)
        {
            var e = new VisualElement();
            e.style.flexDirection = FlexDirection.Row;
            parent.Add(e);
            return e;
        }

        private static Label Fixed(Label l, float width)
        {
            l.style.width = width;
            // With shrink disabled, fixed columns keep their width when the flexible name column
            // runs out of room.
            l.style.flexShrink = 0f;
            return l;
        }

        /// <summary>
        /// Sets the same radius on all four corners.
        /// </summary>
        private static void Radius(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;
        }

        /// <summary>
        /// Sets the same width and colour on all four sides.
        /// </summary>
        private static void SetBorder(VisualElement e, float w, Color c)
        {
            e.style.borderLeftWidth = e.style.borderRightWidth = e.style.borderTopWidth = e.style.borderBottomWidth = w;
            e.style.borderLeftColor = e.style.borderRightColor = e.style.borderTopColor = e.style.borderBottomColor = c;
        }

        // Margins and padding are pinned to zero so every label sits exactly where its layout puts it.
        private static Label MakeLabel(VisualElement parent, string text, int size, FontAsset font, Color color, float spacing)
        {
            var l = new Label(text);
            l.style.fontSize = size;
            l.style.color = color;
            l.style.letterSpacing = spacing;
            l.style.marginLeft = l.style.marginRight = l.style.marginTop = l.style.marginBottom = 0f;
            l.style.paddingLeft = l.style.paddingRight = l.style.paddingTop = l.style.paddingBottom = 0f;
            l.style.unityTextAlign = TextAnchor.MiddleLeft;
            // Ignoring picking keeps labels out of hit testing; a null font leaves the theme's
            // default font in place.
            l.pickingMode = PickingMode.Ignore;
            if (font != null) l.style.unityFontDefinition = FontDefinition.FromSDFFont(font);
            parent.Add(l);
            return l;
        }
    }
}
