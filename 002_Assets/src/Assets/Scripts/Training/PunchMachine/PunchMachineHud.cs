/*
 * Draws a punch machine's readout as a UI Toolkit panel, which is built the first time Show(true)
 * is called. While the HUD is visible, the caller uses SetBar to light the LED tube and its side
 * marker. ShowResult starts a result pop that Update animates from popAt, popValue and countUp
 * using unscaled time, so the count-up, fades and scale bumps all run off one timestamp.
 * ShowGameOver hides the pop and shows the end card in its place. Every other public method does
 * nothing until Build has created root, so Show(true) has to come first.
 */
using System;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace Eltedor.Training.PunchMachine
{
    /// <summary>
    /// The cabinet's face, in UI Toolkit over world space: a bezel, 24 LEDs
    /// up the tube, and the result card. No controls; the game over card
    /// shows two keys.
    /// </summary>
    public sealed class PunchMachineHud : MonoBehaviour
    {
        static readonly Color Bezel = new Color(0.035f, 0.038f, 0.045f, 0.9f);
        static readonly Color BezelEdge = new Color(1f, 1f, 1f, 0.07f);
        static readonly Color SegOff = new Color(0.11f, 0.12f, 0.135f, 1f);
        static readonly Color SegGood = new Color(0.42f, 0.30f, 0.07f, 1f);
        static readonly Color SegBand = new Color(0.22f, 0.86f, 0.44f, 1f);
        static readonly Color SegBandDim = new Color(0.10f, 0.32f, 0.18f, 1f);
        static readonly Color Muted = new Color(0.70f, 0.72f, 0.76f, 1f);
        public static readonly Color PerfectColor = new Color(0.30f, 0.92f, 0.50f);
        public static readonly Color GoodColor = new Color(1f, 0.72f, 0.18f);
        public static readonly Color WeakColor = new Color(1f, 0.36f, 0.30f);
        [SerializeField] private PanelSettings panelSettings;
        [SerializeField] private FontAsset digitFont;
        [SerializeField] private FontAsset textFont;
        [SerializeField] private FontAsset monoFont;
        [Tooltip("The cabinet's colour: the strip on top of the bezel.")]
        [SerializeField] private Color accent = new Color(1f, 0.16f, 0.18f);
        [SerializeField] private float popSeconds = 2f;

        private VisualElement root, housing, pointer, pop, rule, card;
        private VisualElement[] segs;
        private Label tag, score, cardScore, cardStatus;
        private bool built;
        private int popValue;
        /// <summary>
        /// Starts 100 s in the past, so with the default popSeconds the age in Update already
        /// exceeds the hide threshold and no pop is drawn. ShowGameOver and Clear reset it to this
        /// value to dismiss the pop.
        /// </summary>
        private float popAt = -100f;
        private float countUp = 0.9f;
        private float popPosition = 0.5f;
        public bool Visible { get; private set; }
        /// <summary>
        /// Reads the label as it is being animated, so during a count-up it returns a partial
        /// value, such as "175" on the way to 200.
        /// </summary>
        public string ScoreText { get { return score == null ? "" : score.text; } }
        public bool CardShown { get { return card != null && card.style.display == DisplayStyle.Flex; } }

        public void Show(bool on)
        {
            // built is set even when Build bails out for missing panelSettings, so a failed build
            // is never retried and root stays null.
            if (on && !built) Build();
            // The early return on an unchanged state keeps repeated Show(false) calls from running
            // Clear again.
            if (root == null || Visible == on) return;
            Visible = on;
            root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            // Hiding also resets the pop, the card and the housing dimming, so the next Show(true)
            // starts from a bare tube.
            if (!on) Clear();
        }

        public void Clear()
        {
            popAt = -100f;
            if (pop != null) pop.style.opacity = 0f;
            if (card != null) card.style.display = DisplayStyle.None;
            if (housing != null) housing.style.opacity = 1f;
        }

        /// <summary>position01: 0 at the base, 1 at the marquee.</summary>
        public void SetBar(float position01, PunchMachineZone zone, bool showBand)
        {
            SetBar(position01, zone, showBand, Color.white);
        }

        public void SetBar(float position01, PunchMachineZone zone, bool showBand, Color lightColor)
        {
            if (root == null) return;
            // A negative zone.Lo marks no band, and every LED except the lit one stays SegOff.
            bool banded = zone.Lo >= 0;
            // A negative position means nothing is lit: lightSeg becomes -1, which matches no
            // index and hides the pointer.
            int lightSeg = position01 >= 0f ? PunchMachineScoring.SegmentAt(position01) : -1;
            for (int i = 0; i < segs.Length; i++)
            {
                Color c = SegOff;
                if (banded)
                {
                    // Band colour wins over the good colour. With showBand false, the band is
                    // drawn dim and the good LEDs stay off.
                    if (zone.Contains(i)) c = showBand ? SegBand : SegBandDim;
                    else if (zone.InGood(i) && showBand) c = SegGood;
                }
                // The lit LED is set last, so it overrides the band colours.
                if (i == lightSeg) c = lightColor;
                segs[i].style.backgroundColor = c;
            }
            pointer.style.display = lightSeg >= 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (lightSeg >= 0)
            {
                // A marker beside the LED it names, in the LED's colour.
                pointer.style.bottom = Length.Percent((lightSeg + 0.5f) / segs.Length * 100f);
                pointer.style.backgroundColor = lightColor;
            }
        }

        public void ShowResult(int value, PunchMachineTiming timing, float position01, float countUpSeconds)
        {
            if (root == null) return;
            popValue = value;
            // Uses unscaled time so the pop keeps animating while timeScale is changed or zero.
            popAt = Time.unscaledTime;
            // The 0.05 floor keeps the age/countUp division in Update away from zero.
            countUp = Mathf.Max(0.05f, countUpSeconds);
            // Keeps the pop off the tube's ends. A hit at 0.95 is drawn at 0.82, and one at 0.05
            // at 0.18.
            popPosition = Mathf.Clamp(position01, 0.18f, 0.82f);
            Color c = TimingColor(timing);
            tag.text = TimingTag(timing);
            tag.style.color = c;
            rule.style.backgroundColor = c;
            // Start at 0.
            score.text = "0";
            // A new result takes the place of a game over card still on screen.
            card.style.display = DisplayStyle.None;
        }

        public void ShowGameOver(int best, bool newRecord, string recordLine)
        {
            if (root == null) return;
            // Pushing popAt back makes the next Update see an expired age, set the pop's opacity
            // to 0 and stop there.
            popAt = -100f;
            pop.style.opacity = 0f;
            cardScore.text = best.ToString();
            cardStatus.text = newRecord ? "NEW RECORD" : recordLine;
            cardStatus.style.color = newRecord ? PerfectColor : Muted;
            card.style.display = DisplayStyle.Flex;
            housing.style.opacity = 0.35f; // the pop and the card share the place
        }

        public static string TimingTag(PunchMachineTiming t)
        {
            switch (t)
            {
                case PunchMachineTiming.Perfect: return "PERFECT";
                case PunchMachineTiming.Good: return "GOOD";
                // Any timing other than Perfect or Good falls through to the weak text, and
                // TimingColor below does the same.
                default: return "WEAK";
            }
        }

        public static Color TimingColor(PunchMachineTiming t)
        {
            switch (t)
            {
                case PunchMachineTiming.Perfect: return PerfectColor;
                case PunchMachineTiming.Good: return GoodColor;
                default: return WeakColor;
            }
        }

        private void Update()
        {
            if (!Visible || pop == null) return;
            float age = Time.unscaledTime - popAt;
            // The window is the count-up, then the hold, then 0.5 s, which covers the 0.35 s
            // fade-out. With the defaults, the pop stops after 3.4 s.
            if (age > popSeconds + countUp + 0.5f)
            {
                pop.style.opacity = 0f;
                return;
            }
            // Count-up first, then hold.
            float t = Mathf.Clamp01(age / countUp);
            // Ease-out cubic. At t = 0.5, eased is 1 - 0.125 = 0.875, so a popValue of 200 reads
            // 175 halfway through the count-up.
            float eased = 1f - (1f - t) * (1f - t) * (1f - t);
            score.text = Mathf.RoundToInt(popValue * eased).ToString();
            float inFade = Mathf.Clamp01(age / 0.08f);
            // The fade-out starts once the count-up and hold are over. With the defaults, opacity
            // drops from 1 at 2.9 s to 0 at 3.25 s.
            float outFade = 1f - Mathf.Clamp01((age - countUp - popSeconds) / 0.35f);
            pop.style.opacity = inFade * outFade;
            pop.style.bottom = Length.Percent(popPosition * 100f);
            // The score beat: the tag snaps in, the score counts up and bumps over it.
            float tagScale = age < 0.14f ? Mathf.Lerp(1.35f, 1f, age / 0.14f) : 1f;
            tag.style.scale = new Scale(new Vector3(tagScale, tagScale, 1f));
            float beat = age - countUp;
            // A half sine over 0.16 s starts as the count-up ends and peaks at scale 1.08 at 0.08
            // s.
            float scoreScale = (beat >= 0f && beat < 0.16f) ? 1f + 0.08f * Mathf.Sin(beat / 0.16f * Mathf.PI) : 1f;
            score.style.scale = new Scale(new Vector3(scoreScale, scoreScale, 1f));
            // The coloured rule under the score grows from 0 to full width over the first 0.25 s.
            rule.style.width = Length.Percent(Mathf.Lerp(0f, 100f, Mathf.Clamp01(age / 0.25f)));
        }

        #region Construction
        private void Build()
        {
            built = true;
            if (panelSettings == null) return;
            var go = new GameObject(name + " HUD");
            // The object is kept inactive while the UIDocument is added, so it is enabled only
            // after its panel settings and sorting order are set.
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = panelSettings;
            doc.sortingOrder = 5f;
            go.SetActive(true);
            var r = doc.rootVisualElement;
            // Ignoring picking here and in every element from El and MakeLabel means the HUD never
            // takes pointer input.
            r.pickingMode = PickingMode.Ignore;
            r.style.position = Position.Absolute;
            r.style.left = r.style.right = r.style.top = r.style.bottom = 0f;

            // The readout + LED tube, staged on the cabinet's right. Hidden
            // until the session starts: the panel must not cast ghosts over
            // the press it belongs to, viewed from behind.
            root = El(r);
            root.style.position = Position.Absolute;
            root.style.right = 64f;
            root.style.top = Length.Percent(24f);
            root.style.bottom = Length.Percent(24f);
            root.style.width = 34f;
            root.style.display = DisplayStyle.None;

            housing = El(root);
            housing.style.flexGrow = 1f;
            housing.style.backgroundColor = Bezel;
            Border(housing, 1f, BezelEdge);
            Round(housing, 3f);
            housing.style.paddingLeft = housing.style.paddingRight = 5f;
            housing.style.paddingBottom = 6f;
            housing.style.paddingTop = 0f;
            var trim = El(housing); // red top strip, bleeds into the side bevels
            trim.style.height = 3f;
            // The negative margins cancel the housing's 5 px side padding, so the strip spans the
            // full width.
            trim.style.marginLeft = trim.style.marginRight = -5f;
            trim.style.marginBottom = 6f;
            trim.style.backgroundColor = accent;
            trim.style.borderTopLeftRadius = trim.style.borderTopRightRadius = 2f;

            // 24 LEDs up the tube, the first at the base.
            var rows = El(housing);
            rows.style.flexGrow = 1f;
            // Reversing the column puts segs[0] at the bottom, so the index order in SetBar and
            // the pointer's bottom percentage use the same direction.
            rows.style.flexDirection = FlexDirection.ColumnReverse;
            // The array length comes from PunchMachineScoring.Segments, so SetBar and the pointer
            // maths follow that count.
            segs = new VisualElement[PunchMachineScoring.Segments];
            for (int i = 0; i < segs.Length; i++)
            {
                var seg = El(rows);
                seg.style.flexGrow = 1f;
                seg.style.marginTop = seg.style.marginBottom = 1f;
                seg.style.backgroundColor = SegOff;
                Round(seg, 1f);
                segs[i] = seg;
            }

            // The marker, plainly beside the tube, centred on its LED.
            pointer = El(root);
            pointer.style.position = Position.Absolute;
            // The negative left offset sets the marker just outside the tube's left edge.
            pointer.style.left = -9f;
            pointer.style.width = 5f;
            pointer.style.height = 3f;
            pointer.style.translate = new Translate(0f, Length.Percent(50f));
            pointer.style.backgroundColor = Color.white;

            // The result card.
            pop = El(root);
            pop.style.position = Position.Absolute;
            pop.style.right = 58f;
            // The pop is positioned by bottom, which Update sets each frame. As with the pointer,
            // this translate centres it on that height.
            pop.style.translate = new Translate(0f, Length.Percent(50f));
            pop.style.alignItems = Align.FlexEnd;
            pop.style.opacity = 0f;
            Plate(pop);
            tag = MakeLabel(pop, 22, textFont, Color.white, 5f);
            score = MakeLabel(pop, 104, digitFont, Color.white, 0f);
            score.style.marginTop = -6f; // the caps sit above their own box
            score.style.marginBottom = 2f;
            rule = El(pop);
            rule.style.height = 2f;
            rule.style.alignSelf = Align.FlexEnd;
            rule.style.width = Length.Percent(100f);

            // The game over card: two lines and the dock's two keys.
            card = El(root);
            card.style.position = Position.Absolute;
            card.style.right = 58f;
            card.style.top = Length.Percent(50f);
            // top 50% plus a -50% translate centres the card vertically on the tube.
            card.style.translate = new Translate(0f, Length.Percent(-50f));
            card.style.alignItems = Align.FlexEnd;
            card.style.display = DisplayStyle.None;
            Plate(card);
            // Falls back to textFont when no mono font is assigned, as the status line and key
            // caps do.
            var head = MakeLabel(card, 14, monoFont != null ? monoFont : textFont, Muted, 4f);
            head.text = "BEST OF 3";
            cardScore = MakeLabel(card, 120, digitFont, Color.white, 0f);
            cardScore.style.marginTop = -4f;
            var cardRule = El(card);
            cardRule.style.height = 1f;
            cardRule.style.width = Length.Percent(100f);
            cardRule.style.marginTop = 4f;
            cardRule.style.marginBottom = 10f;
            cardRule.style.backgroundColor = new Color(1f, 1f, 1f, 0.18f);
            cardStatus = MakeLabel(card, 15, monoFont != null ? monoFont : textFont, Muted, 2f);
            cardStatus.style.marginBottom = 14f;
            var keys = El(card);
            keys.style.flexDirection = FlexDirection.Row;
            keys.style.alignItems = Align.Center;
            Key(keys, "PUNCH", "AGAIN");
            El(keys).style.width = 18f;
            // The second key's cap text comes from TrainingInput.KeyLabel, with "E" passed
            // alongside the action name.
            Key(keys, TrainingInput.KeyLabel("Interact", "E"), "LEAVE");
        }

        private void Plate(VisualElement e)
        {
            e.style.backgroundColor = Bezel;
            Border(e, 1f, BezelEdge);
            e.style.borderTopWidth = 3f;
            e.style.borderTopColor = accent;
            Round(e, 3f);
            e.style.paddingLeft = e.style.paddingRight = 20f;
            e.style.paddingTop = 12f;
            e.style.paddingBottom = 16f;
            e.style.minWidth = 200f;
        }

        private void Key(VisualElement parent, string key, string action)
        {
            var font = monoFont != null ? monoFont : textFont;
            // Each call adds two labels to the parent row: a bordered cap holding the key, then
            // the muted action word beside it.
            var cap = MakeLabel(parent, 13, font, Color.white, 1f);
            cap.text = key;
            cap.style.unityTextAlign = TextAnchor.MiddleCenter;
            cap.style.paddingLeft = cap.style.paddingRight = 7f;
            cap.style.paddingTop = cap.style.paddingBottom = 3f;
            cap.style.minWidth = 24f;
            Border(cap, 1f, new Color(1f, 1f, 1f, 0.45f));
            Round(cap, 2f);
            var label = MakeLabel(parent, 13, font, Muted, 2f);
            label.text = action;
            label.style.marginLeft = 7f;
        }

        private static VisualElement El(VisualElement parent)
        {
            var e = new VisualElement();
            e.pickingMode = PickingMode.Ignore;
            parent.Add(e);
            return e;
        }

        private static void Round(VisualElement e, float r)
        {
            // A single radius is applied to all four corners.
            e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;
        }

        private static void Border(VisualElement e, float w, Color c)
        {
            e.style.borderTopWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = e.style.borderRightWidth = w;
            e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = c;
        }

        private static Label MakeLabel(VisualElement parent, int size, FontAsset font, Color color, float spacing)
        {
            var l = new Label("");
            l.pickingMode = PickingMode.Ignore;
            l.style.fontSize = size;
            l.style.color = color;
            // The right alignment matches the FlexEnd alignment of the pop and the card, so the
            // text lines share a right edge.
            l.style.unityTextAlign = TextAnchor.MiddleRight;
            l.style.marginTop = l.style.marginBottom = 0f;
            l.style.paddingTop = l.style.paddingBottom = 0f;
            l.style.paddingLeft = l.style.paddingRight = 0f;
            l.style.letterSpacing = spacing;
            // A null font leaves the label with whatever font it inherits from the panel.
            if (font != null) l.style.unityFontDefinition = FontDefinition.FromSDFFont(font);
            parent.Add(l);
            return l;
        }
        #endregion
    }
}
