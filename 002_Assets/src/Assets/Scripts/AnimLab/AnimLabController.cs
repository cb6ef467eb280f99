/*
 * Runs a preview lab that plays each library clip on a subject character and an optional ghost,
 * with playback controls and a review file of verdicts and notes. Awake installs an override
 * controller on each animator, and OnEnable wires up the UI and filters the library. Selecting a
 * clip swaps it into both override controllers and starts play from home. Update and LateUpdate
 * then keep the scrub bar, the end-of-clip handling and the floor clamp in step with the subject.
 * Start runs after the first selection: it measures sole offsets, turns Foot IK on and selects the
 * clip again so it plays in the IK state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Eltedor.AnimLab
{
    /// <summary>
    /// Dev tool for previewing every generated clip on the subject character, next to a ghost
    /// for comparison, with playback controls and a local review file.
    /// </summary>
    public sealed class AnimLabController : MonoBehaviour
    {
        /// <summary>
        /// Animator state names the base controller must contain: the blend-from state, and the
        /// clip state without and with Foot IK. ClipState picks between the last two.
        /// </summary>
        public const string StateFrom = "From";
        public const string StateClip = "Clip";
        public const string StateClipIK = "ClipIK";
        /// <summary>
        /// Clip names in the base controller that the override controllers replace. PlaceholderFrom
        /// takes the blend-from clip, and PlaceholderClip takes the selected entry's clip, or the
        /// blend-from clip while Start measures.
        /// </summary>
        public const string PlaceholderFrom = "LabFrom";
        public const string PlaceholderClip = "LabClip";

        /// <summary>
        /// Turns normalized time into frame numbers for stepping and for the time label.
        /// </summary>
        const float Fps = 30f;

        [SerializeField] AnimPackLibrary library;
        [SerializeField] RuntimeAnimatorController baseController;
        [SerializeField] Animator subject;
        [SerializeField] Animator ghost;
        [SerializeField] AnimationClip blendFromClip;
        [SerializeField] UIDocument document;
        [SerializeField] AnimLabOrbitCamera orbit;

        /// <summary>
        /// One override controller per animator, built in Awake. Select puts the same clip into
        /// both so the ghost plays along.
        /// </summary>
        AnimatorOverrideController subjectAoc;
        AnimatorOverrideController ghostAoc;
        /// <summary>
        /// Home transforms are captured in Awake before anything moves. ResetPositions returns to
        /// them, and ApplySoleOffset rewrites subjectHome.y.
        /// </summary>
        Vector3 subjectHome;
        Vector3 ghostHome;
        Quaternion subjectHomeRot;
        Quaternion ghostHomeRot;

        /// <summary>
        /// Entries that pass the pack and category filters and have a clip. selected indexes into
        /// this list and is -1 when nothing is chosen.
        /// </summary>
        readonly List<AnimPackLibrary.Entry> filtered = new List<AnimPackLibrary.Entry>();
        int selected = -1;
        bool playing = true;
        bool loop = true;
        bool mirror;
        bool rootMotion;
        bool ghostOn = true;
        float speed = 1f;
        /// <summary>
        /// Handle of the running blend, kept so a second blend request can stop the first.
        /// </summary>
        Coroutine blendRoutine;
        /// <summary>
        /// Set while Update pushes the playhead into the slider, so the slider's change callback
        /// does not treat it as a user seek that pauses playback.
        /// </summary>
        bool suppressScrub;

        VisualElement root;
        ListView list;
        DropdownField packFilter;
        DropdownField catFilter;
        Slider scrub, speedSlider;
        Label timeLabel, infoLabel, reviewLabel, speedLabel, titleLabel;
        Button playButton;
        Toggle loopToggle, mirrorToggle, rootToggle, ghostToggle, followToggle, footIkToggle, floorClampToggle;
        TextField noteField;

        ReviewFile review = new ReviewFile();

        public AnimPackLibrary Library => library;
        /// <summary>
        /// Null when no row is selected or the index falls outside the filtered list.
        /// </summary>
        public AnimPackLibrary.Entry Current => selected >= 0 && selected < filtered.Count ? filtered[selected] : null;
        public int FilteredCount => filtered.Count;
        public bool Playing => playing;
        public bool Mirror => mirror;
        public float Speed => speed;
        public Animator Subject => subject;
        public Animator Ghost => ghost;

        /// <summary>
        /// Resolved in a Temp folder one level above Application.dataPath, so reviews are written
        /// outside the asset folder.
        /// </summary>
        static string ReviewPath
            => System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "Temp", "AnimLab", "review.json"));

        public UIDocument Document => document;

        // The game's UI root, hidden while the lab is open.
        const string GameUiRig = "__EltedorUI";

        /// <summary>
        /// Hides the game UI and records the home transforms before animation moves anything. It
        /// then installs the override controllers and loads stored reviews, all of which OnEnable's
        /// first ApplyFilter relies on when it selects a clip.
        /// </summary>
        void Awake()
        {
            UnityEngine.GameObject rig = UnityEngine.GameObject.Find(GameUiRig);
            if (rig != null)
            {
                rig.SetActive(false);
            }
            subjectHome = subject.transform.position;
            subjectHomeRot = subject.transform.rotation;
            subjectAoc = MakeAoc(subject);
            if (ghost != null)
            {
                ghostHome = ghost.transform.position;
                ghostHomeRot = ghost.transform.rotation;
                ghostAoc = MakeAoc(ghost);
            }
            LoadReview();
        }

        /// <summary>
        /// Sole offsets are in metres and measured once in Start. subjectBaseY is the unshifted
        /// home height that the active offset is added to.
        /// </summary>
        float soleOffsetIk;
        float soleOffsetNoIk;
        float subjectBaseY;

        /// <summary>Vertical offset that puts the subject's soles level with the ghost's,
        /// for the current Foot IK mode.</summary>
        public float SoleOffset => footIk ? soleOffsetIk : soleOffsetNoIk;

        /// <summary>
        /// By this point OnEnable has already selected a clip with Foot IK off, so after measuring,
        /// Start turns Foot IK on, applies its offset and selects the clip again in the IK state.
        /// </summary>
        void Start()
        {
            // Poses both characters on the blend-from clip and compares their lowest points.
            float Measure(string state)
            {
                foreach (Animator a in new[] { subject, ghost })
                {
                    a.Play(state, 0, 0f);
                    // Evaluating with zero time poses the animator at once, so LowestVertex reads
                    // this pose in the same frame.
                    a.Update(0f);
                }
                // Positive when the ghost's lowest point is higher. For example, ghost at 0.02 and
                // subject at -0.01 gives 0.03, which raises the subject 3 cm. Results past 10 cm
                // either way are clamped.
                return Mathf.Clamp(LowestVertex(ghost) - LowestVertex(subject), -0.1f, 0.1f);
            }

            subjectBaseY = subjectHome.y;
            // Without a ghost or a blend-from clip both offsets stay 0 and the subject keeps its
            // home height.
            if (ghost != null && blendFromClip != null)
            {
                // Both animators measure the same pose from the clip slot; Select later replaces
                // this clip with the entry's.
                subjectAoc[PlaceholderClip] = blendFromClip;
                ghostAoc[PlaceholderClip] = blendFromClip;
                soleOffsetNoIk = Measure(StateClip);
                soleOffsetIk = Measure(StateClipIK);
                Debug.Log($"[AnimLab] James sole offset {soleOffsetNoIk * 100f:0.0} cm without Foot IK, {soleOffsetIk * 100f:0.0} cm with it");
            }
            footIk = true;
            footIkToggle?.SetValueWithoutNotify(true);
            ApplySoleOffset();
            if (Current != null)
            {
                Select(selected);
            }
        }

        /// <summary>
        /// Always starts from subjectBaseY, so switching Foot IK back and forth swaps offsets
        /// instead of stacking them. Only the height changes; x and z keep any root-motion travel.
        /// </summary>
        void ApplySoleOffset()
        {
            subjectHome.y = subjectBaseY + SoleOffset;
            Vector3 p = subject.transform.position;
            subject.transform.position = new Vector3(p.x, subjectHome.y, p.z);
        }

        const float ClampGive = 0.01f; // clamp when a foot gets past 1 cm below the floor

        /// <summary>
        /// Lowest world-space height reached by the animator's skinned meshes in their current pose.
        /// </summary>
        public static float LowestVertex(Animator a)
        {
            // Returns float.MaxValue when the animator has no skinned meshes.
            float lowest = float.MaxValue;
            // One scratch mesh is reused for every renderer and destroyed before returning.
            var baked = new Mesh();
            foreach (SkinnedMeshRenderer r in a.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // With useScale the renderer's scale is baked into the vertices, so the matrix
                // below carries only position and rotation and scale is not applied twice.
                r.BakeMesh(baked, useScale: true);
                var m = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                foreach (Vector3 v in baked.vertices)
                {
                    lowest = Mathf.Min(lowest, m.MultiplyPoint3x4(v).y);
                }
            }
            Object.Destroy(baked);
            return lowest;
        }

        /// <summary>
        /// Each animator gets its own override controller named after it. Root motion starts off;
        /// Select turns it on for travelling entries.
        /// </summary>
        AnimatorOverrideController MakeAoc(Animator a)
        {
            var aoc = new AnimatorOverrideController(baseController) { name = "AnimLab (" + a.name + ")" };
            if (blendFromClip != null)
            {
                aoc[PlaceholderFrom] = blendFromClip;
            }
            a.runtimeAnimatorController = aoc;
            a.applyRootMotion = false;
            a.cullingMode = AnimatorCullingMode.AlwaysAnimate; // keep animating when off-screen
            return aoc;
        }

        void OnEnable()
        {
            // Elements are found by name, so these names must match the UI document.
            root = document.rootVisualElement;
            titleLabel = root.Q<Label>("title");
            packFilter = root.Q<DropdownField>("pack-filter");
            catFilter = root.Q<DropdownField>("cat-filter");
            list = root.Q<ListView>("clip-list");
            scrub = root.Q<Slider>("scrub");
            speedSlider = root.Q<Slider>("speed");
            speedLabel = root.Q<Label>("speed-label");
            timeLabel = root.Q<Label>("time-label");
            infoLabel = root.Q<Label>("info-label");
            reviewLabel = root.Q<Label>("review-label");
            playButton = root.Q<Button>("btn-play");
            loopToggle = root.Q<Toggle>("tog-loop");
            mirrorToggle = root.Q<Toggle>("tog-mirror");
            rootToggle = root.Q<Toggle>("tog-root");
            ghostToggle = root.Q<Toggle>("tog-ghost");
            followToggle = root.Q<Toggle>("tog-follow");
            footIkToggle = root.Q<Toggle>("tog-footik");
            floorClampToggle = root.Q<Toggle>("tog-clamp");
            noteField = root.Q<TextField>("note-field");

            // One choice per pack, labelled with the tier of the pack's first entry. Main packs
            // sort before the others and by name within each group. All packs is appended last, so
            // the lab opens on the first single pack.
            List<string> packChoices = library.entries
                .GroupBy(e => e.pack)
                .OrderBy(g => g.First().tier == "main" ? 0 : 1) // main packs first, backups after
                .ThenBy(g => g.Key)
                .Select(g => PackLabel(g.Key, g.First().tier))
                .ToList();
            packChoices.Add(AllPacks);
            packFilter.choices = packChoices;
            packFilter.value = packChoices[0];
            RefreshCategoryChoices();
            // Categories are rebuilt before filtering so CatMatches compares against a category
            // that exists in the new pack.
            packFilter.RegisterValueChangedCallback(_ => { RefreshCategoryChoices(); ApplyFilter(); });
            catFilter.RegisterValueChangedCallback(_ => ApplyFilter());

            // ListView recycles the rows made here, and bindItem refills them for each index.
            list.makeItem = () =>
            {
                var row = new VisualElement();
                row.AddToClassList("clip-row");
                var name = new Label { name = "row-name" };
                name.AddToClassList("clip-row__name");
                var meta = new Label { name = "row-meta" };
                meta.AddToClassList("clip-row__meta");
                row.Add(name);
                row.Add(meta);
                return row;
            };
            list.bindItem = (el, i) =>
            {
                AnimPackLibrary.Entry e = filtered[i];
                el.Q<Label>("row-name").text = e.name;
                // Verdicts are looked up by clip name. For example, a 1.23 s looping clip marked
                // good reads "1.2s  LOOP  GOOD" and gets the good style.
                string verdict = review.items.FirstOrDefault(r => r.clip == e.name)?.verdict;
                el.Q<Label>("row-meta").text =
                    $"{e.duration:0.0}s{(e.tier == "backup" ? "  BACKUP" : "")}{(e.loop ? "  LOOP" : "")}{(e.root == "travel" ? "  MOVES" : "")}{(verdict != null ? "  " + verdict.ToUpperInvariant() : "")}";
                el.EnableInClassList("clip-row--good", verdict == "good");
                el.EnableInClassList("clip-row--bad", verdict == "bad");
            };
            list.fixedItemHeight = 50f;
            list.selectionType = SelectionType.Single;
            list.selectedIndicesChanged += idx =>
            {
                // An emptied selection yields -1 and is ignored. An index equal to selected is
                // skipped so clicking the current row does not restart it.
                int i = idx.DefaultIfEmpty(-1).First();
                if (i >= 0 && i != selected)
                {
                    Select(i);
                }
            };

            playButton.clicked += TogglePlay;
            root.Q<Button>("btn-restart").clicked += Restart;
            root.Q<Button>("btn-step-back").clicked += () => Step(-1);
            root.Q<Button>("btn-step-fwd").clicked += () => Step(1);
            root.Q<Button>("btn-prev-clip").clicked += () => SelectRelative(-1);
            root.Q<Button>("btn-next-clip").clicked += () => SelectRelative(1);
            root.Q<Button>("btn-blend").clicked += BlendFromIdle;
            root.Q<Button>("btn-reset").clicked += ResetPositions;
            root.Q<Button>("btn-good").clicked += () => SetVerdict("good");
            root.Q<Button>("btn-bad").clicked += () => SetVerdict("bad");
            noteField.textEdition.placeholder = "Click here and type a note for this clip...";
            noteField.textEdition.hidePlaceholderOnFocus = true;
            noteField.textSelection.cursorColor = new Color(1f, 0.84f, 0.40f);
            noteField.textSelection.selectionColor = new Color(0.84f, 0.67f, 0.24f, 0.45f);
            // The note is saved on every change and on focus loss, and each save rewrites the
            // review file.
            noteField.RegisterValueChangedCallback(_ => SaveNote());
            noteField.RegisterCallback<FocusOutEvent>(_ => SaveNote());

            scrub.RegisterValueChangedCallback(evt => { if (!suppressScrub) Seek(evt.newValue, pause: true); });
            speedSlider.RegisterValueChangedCallback(evt => SetSpeed(evt.newValue));
            loopToggle.RegisterValueChangedCallback(evt => loop = evt.newValue);
            mirrorToggle.RegisterValueChangedCallback(evt => SetMirror(evt.newValue));
            rootToggle.RegisterValueChangedCallback(evt => SetRootMotion(evt.newValue));
            ghostToggle.RegisterValueChangedCallback(evt => SetGhost(evt.newValue));
            followToggle.RegisterValueChangedCallback(evt => { if (orbit != null) orbit.Follow = evt.newValue; });
            footIkToggle.RegisterValueChangedCallback(evt => SetFootIk(evt.newValue));
            floorClampToggle.RegisterValueChangedCallback(evt => SetFloorClamp(evt.newValue));

            // This first pass selects a clip before Start has measured offsets or enabled Foot IK.
            ApplyFilter();
        }

        void RefreshCategoryChoices()
        {
            // "All categories" stays at index 0, so choices[0] is the reset value below.
            var choices = new List<string> { "All categories" };
            choices.AddRange(library.entries.Where(PackMatches).Select(e => e.category)
                .Distinct().OrderBy(c => c));
            catFilter.choices = choices;
            // A category that also exists in the new pack is kept. Otherwise it is reset without
            // notifying, since the pack callback calls ApplyFilter right after.
            if (!choices.Contains(catFilter.value))
            {
                catFilter.SetValueWithoutNotify(choices[0]);
            }
        }

        /// <summary>
        /// The same label format builds the dropdown choices and is compared in PackMatches, so the
        /// two must stay identical.
        /// </summary>
        static string PackLabel(string pack, string tier) => pack + " · " + tier;

        bool PackMatches(AnimPackLibrary.Entry e)
            => packFilter.value == AllPacks || PackLabel(e.pack, e.tier) == packFilter.value;

        bool CatMatches(AnimPackLibrary.Entry e)
            => catFilter.value == "All categories" || e.category == catFilter.value;

        void ApplyFilter()
        {
            // The current clip's name is kept so the same clip stays selected when it survives the
            // new filter. FindIndex returns -1 when it does not, and Max turns that into the first
            // row.
            string keep = Current?.name;
            filtered.Clear();
            filtered.AddRange(library.entries.Where(e => e.clip != null && PackMatches(e) && CatMatches(e)));
            list.itemsSource = filtered;
            list.Rebuild();
            int i = Mathf.Max(0, filtered.FindIndex(e => e.name == keep));
            // Reset so that an empty result leaves Current null instead of pointing into the
            // rebuilt list.
            selected = -1;
            if (filtered.Count > 0)
            {
                Select(i);
            }
            titleLabel.text = $"ANIM LAB  ·  {filtered.Count} / {library.entries.Count} clips";
        }

        const string AllPacks = "All packs";

        public void SelectByName(string clipName)
        {
            int i = filtered.FindIndex(e => e.name == clipName);
            if (i < 0)
            {
                // Not in the current filter: clear the filters rather than
                // quietly landing on the wrong clip.
                packFilter.value = AllPacks;
                catFilter.value = "All categories";
                i = filtered.FindIndex(e => e.name == clipName);
            }
            if (i >= 0)
            {
                Select(i);
            }
        }

        public void SelectRelative(int d)
        {
            if (filtered.Count == 0)
            {
                return;
            }
            // Wraps both ways. With 5 clips, -1 from index 0 gives (0 - 1 + 5) % 5 = 4, and +1
            // from index 4 gives 0.
            Select((selected + d + filtered.Count) % filtered.Count);
        }

        /// <summary>
        /// Expects a valid index into filtered. Swaps the clip into both controllers, resyncs the
        /// toggles and note, sets root motion from the entry, homes both characters and plays from
        /// frame 0.
        /// </summary>
        public void Select(int i)
        {
            selected = i;
            AnimPackLibrary.Entry e = filtered[i];
            list.SetSelectionWithoutNotify(new[] { i });
            list.ScrollToItem(i);

            subjectAoc[PlaceholderClip] = e.clip;
            if (ghostAoc != null)
            {
                ghostAoc[PlaceholderClip] = e.clip;
            }
            // loop is a viewer setting kept across clips, so only the toggle is resynced.
            loopToggle.SetValueWithoutNotify(loop);
            // The note box shows the selected clip's note.
            noteField.SetValueWithoutNotify(review.items.FirstOrDefault(r => r.clip == e.name)?.note ?? "");
            // Entries whose root is "travel" start with root motion on, and all others play in
            // place.
            rootMotion = e.root == "travel";
            rootToggle.SetValueWithoutNotify(rootMotion);
            ForEachAnimator(a => a.applyRootMotion = rootMotion);

            ResetPositions();
            // Evaluating at once shows the first frame before the next animator tick.
            ForEachAnimator(a => { a.Play(ClipState, 0, 0f); a.Update(0f); });
            playing = true;
            ApplySpeed();
            UpdateInfo();
        }

        public void TogglePlay()
        {
            if (Current == null)
            {
                return;
            }
            // If paused on the last frame, play resumes from the start instead of staying at the
            // end.
            if (!playing && NormalizedTime() >= 0.999f)
            {
                ForEachAnimator(a => a.Play(ClipState, 0, 0f));
            }
            playing = !playing;
            ApplySpeed();
        }

        public void Restart()
        {
            ResetPositions();
            ForEachAnimator(a => { a.Play(ClipState, 0, 0f); a.Update(0f); });
            playing = true;
            ApplySpeed();
        }

        /// <summary>Pause and move by whole frames at 30 fps.</summary>
        public void Step(int frames)
        {
            AnimPackLibrary.Entry e = Current;
            if (e == null)
            {
                return;
            }
            // A 2 s clip has 60 frames, so one step moves 1/60 ≈ 0.0167. The floor of 1 keeps zero
            // or tiny durations from dividing by zero, and Clamp01 stops stepping at either end
            // without wrapping.
            float norm = NormalizedTime() + frames / (Mathf.Max(1f, e.duration * Fps));
            Seek(Mathf.Clamp01(norm), pause: true);
        }

        /// <summary>Scrub to a normalized time, cheap enough to call every frame from the slider.</summary>
        public void Seek(float t01, bool pause)
        {
            if (Current == null)
            {
                return;
            }
            if (pause)
            {
                playing = false;
            }
            // Runs even when not pausing, so the Speed parameter always matches the playing flag
            // after a seek.
            ApplySpeed();
            // Each animator is posed at the target time right away, and the clamp then snaps to
            // that pose instead of easing.
            ForEachAnimator(a => { a.Play(ClipState, 0, t01); a.Update(0f); });
            ApplyFloorClamp(snap: true);
        }

        /// <summary>Upward lift of the subject applied by the floor clamp.</summary>
        public float ClampLift { get; private set; }

        bool floorClamp = true;

        /// <summary>Whether the subject is lifted out of the floor when its feet go below it.</summary>
        public bool FloorClamp => floorClamp;

        /// <summary>
        /// Clears the lift first, so turning the clamp off drops the subject back to its home
        /// height. Turning it on measures the current pose again.
        /// </summary>
        public void SetFloorClamp(bool on)
        {
            floorClamp = on;
            floorClampToggle?.SetValueWithoutNotify(on);
            ClampLift = 0f;
            ApplyLift();
            if (on)
            {
                ApplyFloorClamp(snap: true);
            }
            UpdateInfo();
        }

        void ApplyFloorClamp(bool snap)
        {
            if (!floorClamp) return;
            // Depth measured from the animated feet, without the lift already applied.
            float animatedLowest = LowestVertex(subject)
                - (subject.transform.position.y - subjectHome.y);
            float target = Mathf.Max(0f, -animatedLowest - ClampGive);
            // Snapping and lifting happen at once; only lowering is eased.
            ClampLift = snap || target > ClampLift
                ? target
                : Mathf.MoveTowards(ClampLift, target, 0.5f * Time.deltaTime);
            ApplyLift();
        }

        void ApplyLift()
        {
            Vector3 p = subject.transform.position;
            // Height is rebuilt from home plus lift each time, so it never accumulates; x and z
            // keep any root-motion travel.
            subject.transform.position = new Vector3(p.x, subjectHome.y + ClampLift, p.z);
        }

        /// <summary>
        /// Runs after Unity has evaluated animation for the frame, so the clamp measures this
        /// frame's pose.
        /// </summary>
        void LateUpdate()
        {
            if (Current != null)
            {
                ApplyFloorClamp(snap: false);
            }
        }

        public void SetSpeed(float s)
        {
            // Kept between 0.1 and 2: a request of 5 becomes 2.00x and 0 becomes 0.10x.
            speed = Mathf.Clamp(s, 0.1f, 2f);
            speedLabel.text = speed.ToString("0.00") + "x";
            ApplySpeed();
        }

        public void SetMirror(bool on)
        {
            mirror = on;
            mirrorToggle.SetValueWithoutNotify(on);
            // Mirroring is driven by the controller's Mirror parameter on each active animator.
            ForEachAnimator(a => a.SetBool("Mirror", on));
        }

        public void SetRootMotion(bool on)
        {
            rootMotion = on;
            rootToggle.SetValueWithoutNotify(on);
            ForEachAnimator(a => a.applyRootMotion = on);
            // Homes both characters so switching root motion does not leave them where earlier
            // travel moved them.
            ResetPositions();
        }

        public void SetGhost(bool on)
        {
            ghostOn = on;
            ghostToggle.SetValueWithoutNotify(on);
            if (ghost != null)
            {
                // A hidden ghost drops out of ForEachAnimator and stops following playback. When
                // shown again it gets the current mirror setting, and both animators seek to the
                // subject's time, keeping the paused state.
                ghost.gameObject.SetActive(on);
                if (on)
                {
                    ghost.SetBool("Mirror", mirror);
                }
            }
            if (on && Current != null)
            {
                Seek(NormalizedTime(subject), pause: !playing);
            }
        }

        public void ResetPositions()
        {
            subject.transform.SetPositionAndRotation(subjectHome, subjectHomeRot);
            if (ghost != null)
            {
                ghost.transform.SetPositionAndRotation(ghostHome, ghostHomeRot);
            }
        }

        /// <summary>Play the blend-from clip, then cross-fade into the current clip.</summary>
        public void BlendFromIdle()
        {
            if (Current == null || blendFromClip == null)
            {
                return;
            }
            if (blendRoutine != null)
            {
                StopCoroutine(blendRoutine);
            }
            blendRoutine = StartCoroutine(BlendRoutine());
        }

        System.Collections.IEnumerator BlendRoutine()
        {
            // Homes the characters, plays the blend-from state and then cross-fades over 0.2 s
            // into the clip state at time 0.
            ResetPositions();
            playing = true;
            ApplySpeed();
            ForEachAnimator(a => a.Play(StateFrom, 0, 0f));
            // Hold the from-state for one second at the current speed.
            yield return new WaitForSeconds(1f / Mathf.Max(0.1f, speed));
            ForEachAnimator(a => a.CrossFadeInFixedTime(ClipState, 0.2f, 0, 0f));
            // Cleared so a later BlendFromIdle does not try to stop a finished routine.
            blendRoutine = null;
        }

        void ApplySpeed()
        {
            // Pausing works through the controller's Speed parameter: 0 while paused, the slider
            // speed while playing.
            ForEachAnimator(a => a.SetFloat("Speed", playing ? speed : 0f));
        }

        void ForEachAnimator(System.Action<Animator> f)
        {
            f(subject);
            // An inactive ghost is skipped, so hiding it takes it out of every playback call.
            if (ghost != null && ghost.gameObject.activeInHierarchy)
            {
                f(ghost);
            }
        }

        /// <summary>
        /// False until Start turns it on, so the first selection from OnEnable plays the non-IK
        /// state.
        /// </summary>
        bool footIk;

        public bool FootIk => footIk;
        string ClipState => footIk ? StateClipIK : StateClip;

        /// <summary>
        /// Accepts both clip states so time reads and end checks work with Foot IK on or off.
        /// </summary>
        static bool IsClip(AnimatorStateInfo st) => st.IsName(StateClip) || st.IsName(StateClipIK);

        /// <summary>Switch Foot IK, re-apply the matching sole offset and keep the current time.</summary>
        public void SetFootIk(bool on)
        {
            // Time is read before the switch, because NormalizedTime reads the state now playing.
            // Seek then plays the other state at that same time.
            float t = NormalizedTime();
            footIk = on;
            footIkToggle?.SetValueWithoutNotify(on);
            ApplySoleOffset();
            UpdateInfo();
            if (Current != null)
            {
                Seek(t, pause: !playing);
            }
        }

        /// <summary>Normalized time within the current clip, wrapped per the loop setting.</summary>
        public float NormalizedTime(Animator a = null)
        {
            a ??= subject;
            AnimatorStateInfo st = a.GetCurrentAnimatorStateInfo(0);
            if (!IsClip(st))
            {
                // Any other state, such as the blend-from state during a blend, reads as 0.
                return 0f;
            }
            AnimPackLibrary.Entry e = Current;
            float n = st.normalizedTime;
            if (e == null || !e.loop || !loop)
            {
                return Mathf.Clamp01(n);
            }
            // When both the entry and the viewer loop, 2.3 wraps to 0.3. Otherwise the value is
            // clamped, so a finished one-shot reads 1.
            return Mathf.Repeat(n, 1f);
        }

        /// <summary>
        /// Handles keys first, then the end of the clip, then pushes the playhead into the slider
        /// and labels.
        /// </summary>
        void Update()
        {
            HandleKeys();
            AnimPackLibrary.Entry e = Current;
            if (e == null)
            {
                return;
            }
            AnimatorStateInfo st = subject.GetCurrentAnimatorStateInfo(0);
            // Clips that do not loop on their own are restarted or stopped on their last frame.
            if (playing && IsClip(st) && !subject.IsInTransition(0) && st.normalizedTime >= 1f)
            {
                if (!e.loop || !loop)
                {
                    // With loop on but a clip that does not loop itself, the clip restarts from
                    // home. With loop off, playback stops and Seek(1) pins the last frame.
                    if (loop)
                    {
                        Restart();
                    }
                    else
                    {
                        playing = false;
                        Seek(1f, pause: true);
                    }
                }
            }

            float n = NormalizedTime();
            suppressScrub = true;
            scrub.SetValueWithoutNotify(n);
            suppressScrub = false;
            // At n = 0.5 of a 2 s clip the label reads "1.00 / 2.00s   frame 30 / 60".
            int frame = Mathf.RoundToInt(n * e.duration * Fps);
            timeLabel.text = $"{n * e.duration:0.00} / {e.duration:0.00}s   frame {frame} / {Mathf.RoundToInt(e.duration * Fps)}";
            playButton.text = playing ? "PAUSE" : "PLAY";
        }

        /// <summary>The note box owns the keyboard while it has focus; Esc hands it back and saves.</summary>
        public bool Typing
            => noteField?.focusController?.focusedElement is VisualElement f
               && (f is TextField || f.GetFirstAncestorOfType<TextField>() != null);

        void HandleKeys()
        {
            Keyboard k = Keyboard.current;
            Mouse m = Mouse.current;
            if (Typing)
            {
                // Clicking anywhere outside the panels ends the edit.
                bool clickedOutside = m != null
                    && (m.leftButton.wasPressedThisFrame || m.rightButton.wasPressedThisFrame)
                    && !PointerOverUi(m.position.ReadValue());
                // Esc or a click outside saves before blurring, so the last text is not lost.
                if ((k != null && k.escapeKey.wasPressedThisFrame) || clickedOutside)
                {
                    SaveNote();
                    noteField.Blur();
                }
                // Shortcuts are skipped while typing so keys like space or comma go into the note.
                return;
            }
            // Without a keyboard device no shortcuts run.
            if (k == null)
            {
                return;
            }
            if (k.spaceKey.wasPressedThisFrame) TogglePlay();
            if (k.commaKey.wasPressedThisFrame) Step(-1);
            if (k.periodKey.wasPressedThisFrame) Step(1);
            if (k.upArrowKey.wasPressedThisFrame) SelectRelative(-1);
            if (k.downArrowKey.wasPressedThisFrame) SelectRelative(1);
            if (k.rKey.wasPressedThisFrame) Restart();
            if (k.bKey.wasPressedThisFrame) BlendFromIdle();
            if (k.mKey.wasPressedThisFrame) SetMirror(!mirror);
            if (k.gKey.wasPressedThisFrame) SetGhost(!ghostOn);
            if (k.fKey.wasPressedThisFrame && orbit != null) orbit.Frame();
        }

        /// <summary>True when a screen point lands on one of the AnimLab panels rather than on the 3D view.</summary>
        bool PointerOverUi(Vector2 screen)
        {
            IPanel panel = root?.panel;
            if (panel == null)
            {
                return false;
            }
            // Mouse y counts up from the bottom of the screen, so it is flipped before conversion
            // to panel space.
            VisualElement hit = panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y)));
            // A hit on root itself counts as the 3D view; only its descendants count as panels.
            return hit != null && hit != root;
        }

        void UpdateInfo()
        {
            AnimPackLibrary.Entry e = Current;
            if (e == null)
            {
                infoLabel.text = "";
                return;
            }
            // Length of the entry's travel vector, shown in metres for travelling entries.
            float travel = e.travel.magnitude;
            infoLabel.text =
                $"<b>{e.name}</b>\n" +
                $"{e.pack} ({e.tier}) · {e.category} · {e.duration:0.00}s · {(e.loop ? "loop" : "one-shot")} · " +
                $"{(e.root == "travel" ? $"moves {travel:0.00} m" : "in place")}\n" +
                $"source frames {e.sourceFrames.x}–{e.sourceFrames.y} (30 fps)\n" +
                $"foot below floor {e.footPenetration * 100f:0.0} cm · stance slide {e.stanceSlide * 100f:0} cm (source {e.sourceStanceSlide * 100f:0} cm)\n" +
                $"held frames repaired {e.heldFramesRepaired} · filter {e.filter}" +
                (e.loop ? $" · loop seam {e.loopSeamDeg:0.0}°" : "") +
                $"\nJames: Foot IK {(footIk ? "on" : "off")}, soles lifted {SoleOffset * 100f:0.0} cm, floor clamp {(floorClamp ? "on" : "off")}";
            ReviewItem r = review.items.FirstOrDefault(x => x.clip == e.name);
            // Shows the stored verdict, which may be "note", with its timestamp.
            reviewLabel.text = r == null ? "not reviewed" : r.verdict.ToUpperInvariant() + "  " + r.timeUtc;
        }

        /// <summary>
        /// Creates or updates the clip's review, stores the note text alongside the verdict, saves,
        /// and restyles the row.
        /// </summary>
        public void SetVerdict(string verdict)
        {
            AnimPackLibrary.Entry e = Current;
            if (e == null)
            {
                return;
            }
            ReviewItem r = review.items.FirstOrDefault(x => x.clip == e.name);
            if (r == null)
            {
                r = new ReviewItem { clip = e.name };
                review.items.Add(r);
            }
            r.verdict = verdict;
            r.note = noteField.value;
            // UTC to the minute, shown on the review label.
            r.timeUtc = System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm");
            SaveReview();
            list.RefreshItem(selected);
            UpdateInfo();
        }

        void SaveNote()
        {
            AnimPackLibrary.Entry e = Current;
            if (e == null)
            {
                return;
            }
            // No verdict and no text, no entry: a stray click into the box must not invent a review.
            ReviewItem r = review.items.FirstOrDefault(x => x.clip == e.name);
            if (r == null)
            {
                if (string.IsNullOrEmpty(noteField.value))
                {
                    return;
                }
                // A note alone creates an entry with verdict "note", shown as NOTE until
                // SetVerdict replaces it.
                r = new ReviewItem { clip = e.name, verdict = "note" };
                review.items.Add(r);
            }
            r.note = noteField.value;
            r.timeUtc = System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm");
            SaveReview();
            UpdateInfo();
        }

        /// <summary>
        /// A missing file keeps the empty review. A null parse result is replaced, and a read or
        /// parse failure only logs a warning.
        /// </summary>
        void LoadReview()
        {
            try
            {
                if (System.IO.File.Exists(ReviewPath))
                {
                    review = JsonUtility.FromJson<ReviewFile>(System.IO.File.ReadAllText(ReviewPath)) ?? new ReviewFile();
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[AnimLab] review file unreadable: " + ex.Message);
            }
        }

        void SaveReview()
        {
            // Creates the folder on the first save; the JSON is written pretty-printed.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ReviewPath));
            System.IO.File.WriteAllText(ReviewPath, JsonUtility.ToJson(review, true));
        }

        /// <summary>
        /// JsonUtility needs serializable classes with public fields. Lookups take the first item
        /// with a matching clip name.
        /// </summary>
        [System.Serializable] class ReviewFile { public List<ReviewItem> items = new List<ReviewItem>(); }
        [System.Serializable] class ReviewItem { public string clip, verdict, note, timeUtc; }
    }
}
