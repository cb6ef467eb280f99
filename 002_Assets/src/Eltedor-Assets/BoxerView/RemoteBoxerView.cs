using Unity.Netcode;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UIElements;

namespace Eltedor.Multiplayer
{
    /// <summary>
    /// A remote player, drawn on THIS client from its owner's TRANSFORM and its ANIMATOR state.
    /// That state is sent as (state hash, start tick): we crossfade into it and *seek*
    /// forward to where the owner actually is, so everyone's animation runs off the same
    /// count instead of phasing in late.
    /// </summary>
    public sealed class RemoteBoxerView : MonoBehaviour
    {
        // Crossfade — NOT hard Play: a state switch is a BLEND, and a hard one visibly
        // snapped the pose. A short fade still looks like the state change.
        private const float CrossfadeSeconds = 0.12f;

        // The name tag is shown only while the camera is closer than this.
        private const float TagDistance = 25f;

        // Offset above the Head bone, so the tag sits over the head rather than in the face.
        private const float TagAboveHead = 0.34f;

        // Fallback height above the feet, used until the head bone resolves
        // (loadout installing) or when there isn't one.
        private const float TagFallbackHeight = 2.05f;

        // The drawing distance — the whole rig is hidden past here.
        private const float DrawDistance = 40f;

        // Roster id used when the owner hasn't sent one, or when theirs isn't found.
        private const string FallbackBoxer = "James";

        private NetworkPlayerLink link;
        /// <summary>
        /// Empty rather than null so SetDrawn can run before any rig is installed.
        /// </summary>
        private Renderer[] renderers = System.Array.Empty<Renderer>();       // the avatar's, for culling
        private float tagHeight = -1f;                                        // smoothed world height of the tag anchor

        private UnityEngine.GameObject avatar;
        private Animator animator;
        private Label nameTag;
        private Transform headBone;
        private string installedId;
        private bool drawn = true;
        private AnimState applied;
        private float speed;
        private float scrubPhase = -1f;                                       // smoothed phase; <0 = snap to the wire's on the next steady frame
        private CapsuleCollider capsule;                                      // lets the local player collide with this body

        // Sitting.
        private PlayableGraph    sitGraph;                                    // own graph, separate from the controller the scrub drives
        private static Eltedor.Theater.TheaterSeating seating;           // source of the sitting clip
        private static float           nextSeatingLookup;
        private bool placed;                                                  // true once an authoritative position has been applied
        private Vector3 lastSeen;                                             // avatar position at the previous LateUpdate
        private float createdAt;                                              // so a player who never moves still appears, after a grace period

        // FindAnyObjectByType every frame was scanning the whole scene for EVERY remote
        // avatar, so the lookup is cached and throttled.
        private static BoxerMovement localPlayer;
        private static float         nextLocalLookup;

        public void Init(NetworkPlayerLink owner)
        {
            link = owner;
            createdAt = Time.unscaledTime;
            lastSeen = transform.position;

            avatar = new UnityEngine.GameObject("RemoteAvatar");
            avatar.transform.SetParent(transform, false);

            animator = avatar.AddComponent<Animator>();
            animator.applyRootMotion = false;
            // Don't write transforms while none of the avatar's renderers is visible —
            // a far boxer is dozens of skinned-mesh bones for a few pixels.
            animator.cullingMode = UnityEngine.AnimatorCullingMode.CullUpdateTransforms;
            // The boxer controller: the Idle mixer + rope / bag / push-up states, driven by
            // Speed, SpeedBagRate, JumpRopeRate and IsJumpRoping / IsSpeedBagging / IsPushingUp.
            // On OUR side this is just the AVATAR — its inputs come off the wire (see Update).
            animator.runtimeAnimatorController
                = SyraNoAccount.Instance?.Config?.boxerController;

            // The name tag, in the HUD overlay (screen space, so "above the head" is a real
            // screen position). It ignores picking so it never blocks the HUD under it.
            var hud = Eltedor.UI.UIStateService.Instance?.HudRoot;
            if (hud != null)
            {
                nameTag = new Label
                {
                    pickingMode = UnityEngine.UIElements.PickingMode.Ignore,
                    name = "remote-name-tag"
                };
                nameTag.AddToClassList("cb-code");
                nameTag.style.position = UnityEngine.UIElements.Position.Absolute;
                nameTag.style.fontSize = 22;
                nameTag.style.color = UnityEngine.Color.white;
                nameTag.style.unityFontStyleAndWeight = UnityEngine.FontStyle.Bold;
                nameTag.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
                nameTag.style.backgroundColor = new UnityEngine.Color(0.04f, 0.04f, 0.06f, 0.62f);
                nameTag.style.paddingLeft = 9;
                nameTag.style.paddingRight = 9;
                nameTag.style.paddingTop = 2;
                nameTag.style.paddingBottom = 3;
                nameTag.style.borderTopLeftRadius = nameTag.style.borderTopRightRadius = 7;
                nameTag.style.borderBottomLeftRadius = nameTag.style.borderBottomRightRadius = 7;
                nameTag.style.whiteSpace = UnityEngine.UIElements.WhiteSpace.NoWrap;
                // Shifts the label left by half its width and up by its full height, so its bottom
                // center sits on the anchor point.
                nameTag.style.translate = new UnityEngine.UIElements.Translate(
                    UnityEngine.UIElements.Length.Percent(-50f),
                    UnityEngine.UIElements.Length.Percent(-100f));
                // Hidden until LateUpdate decides it should show.
                nameTag.style.display = UnityEngine.UIElements.DisplayStyle.None;
                hud.Add(nameTag);
            }

            // Applies states as they arrive; Update covers any this drops before the rig is ready.
            link.Anim.OnValueChanged += (_, next) => ApplyState(next);
            CreateCapsule();
        }

        /// <summary>
        /// A capsule on a KINEMATIC body, for the local player's movement to collide with.
        /// It starts disabled; UpdateCapsule turns it on once the player is placed.
        /// </summary>
        private void CreateCapsule()
        {
            int layer = RemotePlayerLayer.Index;
            if (layer < 0)
            {
                Debug.LogWarning("[Multiplayer] No 'RemotePlayer' layer; remote players have no collision.");
                return;
            }
            var obj = new UnityEngine.GameObject("RemoteCollider") { layer = layer };
            obj.transform.SetParent(transform, false);

            var rb = obj.AddComponent<Rigidbody>();
            // Kinematic, so the local player is blocked by it but can't push it around.
            rb.isKinematic = true;
            rb.useGravity = false;

            capsule = obj.AddComponent<CapsuleCollider>();
            capsule.height = CapsuleHeight;
            capsule.radius = CapsuleRadius;
            // Centered at half height so the capsule spans from the feet to 1.8 m.
            capsule.center = new Vector3(0f, CapsuleHeight * 0.5f, 0f);
            capsule.enabled = false;
        }

        // Sized to the SHOULDERS, and SITTING players get no capsule at all.
        // When you step INTO a body the capsule ghosts and stays off until you are
        // clear again — switching it on while inside threw you across the room.
        private const float CapsuleHeight = 1.8f;

        private const float CapsuleRadius = 0.3f;

        private const float SolidAfterMetres = 0.7f;

        private const float GhostWithinMetres = 0.25f;

        private static BoxerMovement LocalPlayer()
        {
            // Shared by every remote view: while no local player exists, the scene is scanned at
            // most every 0.5 s for all of them together.
            if (localPlayer == null && Time.unscaledTime >= nextLocalLookup)
            {
                nextLocalLookup = Time.unscaledTime + 0.5f;
                localPlayer = FindAnyObjectByType<BoxerMovement>();
            }
            return localPlayer;
        }

        private void UpdateCapsule()
        {
            if (capsule == null) return;
            var me = LocalPlayer();
            float distance = float.PositiveInfinity;
            if (me != null)
            {
                var delta = me.transform.position - transform.position;
                delta.y = 0f;
                distance = delta.magnitude;
            }
            // Close in → ghost; out of range → solid. The gap between is the
            // hysteresis: a capsule turning on while inside pinballs you.
            bool wantSolid = placed && link.TheaterSeat.Value < 0
                && (capsule.enabled ? distance > GhostWithinMetres : distance > SolidAfterMetres);
            // Only assigned on a change, so the physics state isn't rewritten every frame.
            if (wantSolid != capsule.enabled) capsule.enabled = wantSolid;
        }

        // Sitting is its own graph, played on the same animator.
        private void UpdateSeated()
        {
            bool seated = link.TheaterSeat.Value >= 0;
            // Nothing to do when the graph already matches the seat; with no seating or clip found
            // the graph stays invalid, so this retries, with the scene scan held to once a second.
            if (seated == sitGraph.IsValid()) return;
            if (!seated) { sitGraph.Destroy(); return; }

            if (seating == null && Time.unscaledTime >= nextSeatingLookup)
            {
                nextSeatingLookup = Time.unscaledTime + 1f;
                seating = FindAnyObjectByType<Eltedor.Theater.TheaterSeating>();
            }
            if (seating != null && seating.SitClip != null)
                AnimationPlayableUtilities.PlayClip(animator, seating.SitClip, out sitGraph);
        }

        private void OnDestroy()
        {
            if (sitGraph.IsValid()) sitGraph.Destroy();
            nameTag?.RemoveFromHierarchy();
            if (avatar != null) Destroy(avatar);
        }

        private void Update()
        {
            // The link can despawn before this view is destroyed, so don't touch
            // half-torn-down state. IsSpawned is the real "still alive" bit.
            if (link == null || !link.IsSpawned) return;

            UpdateCapsule();

            InstallIfChanged();
            // Until a rig with an avatar is installed, no parameters, state or scrub are written.
            if (animator == null || animator.avatar == null) return; // still installing, or the install failed

            // Fallback for a state the value-changed event didn't apply (e.g. it arrived
            // before the rig was installed). The equals guard keeps it from re-applying.
            if (!applied.Equals(link.Anim.Value)) ApplyState(link.Anim.Value);

            var p = link.Params.Value;

            // Ease speed so the stance blends instead of snapping.
            speed = Mathf.MoveTowards(speed, p.Speed, 12f * Time.deltaTime);
            animator.SetFloat(SpeedParam, speed);
            animator.SetFloat(SpeedBagRateParam, p.SpeedBagRate);
            animator.SetFloat(JumpRopeRateParam, p.JumpRopeRate);

            animator.SetBool(JumpRopingParam, (p.Flags & AnimParams.JumpRoping) != 0);
            animator.SetBool(SpeedBaggingParam, (p.Flags & AnimParams.SpeedBagging) != 0);
            animator.SetBool(PushingUpParam, (p.Flags & AnimParams.PushingUp) != 0);

            Scrub();
            UpdateSeated();
        }

        // Track the owner's on-clip phase from the wire. The first steady frame snaps to it;
        // after that a smoothing filter absorbs the send cadence.
        private void Scrub()
        {
            float phase = Eltedor.Multiplayer.Core.ClipPhase.Decode(link.ClipPhaseWire.Value);
            // Mid-transition, or when the current state isn't the applied one, playing at a
            // target phase would fight the crossfade — so only scrub when steady.
            bool steady = !animator.IsInTransition(0)
                && animator.GetCurrentAnimatorStateInfo(0).fullPathHash == applied.Hash;
            // A negative phase is treated as no phase sent; dropping scrubPhase to -1 makes the
            // next steady frame snap instead of smoothing from a stale value.
            if (phase < 0f || applied.Hash == 0 || !steady)
            {
                scrubPhase = -1f;
                return;
            }
            scrubPhase = scrubPhase < 0f
                ? phase
                : Eltedor.Multiplayer.Core.ClipPhase.Follow(scrubPhase, phase, Time.deltaTime, 18f);
            // Playing at a normalized time every steady frame overrides the animator's own advance
            // of this state.
            animator.Play(applied.Hash, 0, scrubPhase);
        }

        // --- Name tag + draw distance, in LateUpdate --------------------------------
        // Measured AFTER the camera has moved, so the tag never lags a frame behind.
        /// <summary>
        /// The anchor's HEIGHT ABOVE THE FEET, smoothed in WORLD space, so the tag doesn't
        /// jitter with the head bone's animation.
        /// </summary>
        private Vector3 TagAnchor()
        {
            float measured = headBone != null
                ? headBone.position.y - transform.position.y + TagAboveHead
                : TagFallbackHeight;
            tagHeight = tagHeight < 0f ? measured
                : Mathf.Lerp(tagHeight, measured, 1f - Mathf.Exp(-10f * Time.deltaTime));
            return transform.position + Vector3.up * tagHeight;
        }

        private void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;

            // Stay hidden until a movement update has arrived AND the position has settled,
            // so a player never appears at the world origin mid-slide.
            if (!placed)
            {
                var p = transform.position;
                // Settled means more than 0.1 m from the origin and moved less than 0.2 m since
                // the previous LateUpdate.
                bool settled = p.sqrMagnitude > 0.01f && (p - lastSeen).sqrMagnitude < 0.04f;
                // Once set, `placed` never goes back to false for this view.
                placed = settled || Time.unscaledTime - createdAt > 2f; // timeout is the safety net
                lastSeen = p;
            }

            float distance = Vector3.Distance(cam.transform.position, transform.position);
            SetDrawn(placed && distance <= DrawDistance);

            if (nameTag == null) return;
            var at = TagAnchor();
            var sp = cam.WorldToViewportPoint(at);
            // z > 0 keeps points behind the camera out; the 10% viewport margin lets a tag just
            // past the screen edge stay up rather than flicker at the border.
            bool show = drawn && distance <= TagDistance && sp.z > 0f
                     && sp.x > -0.1f && sp.x < 1.1f && sp.y > -0.1f && sp.y < 1.1f
                     && !Occluded(cam.transform.position, at);
            nameTag.style.display = show ? UnityEngine.UIElements.DisplayStyle.Flex : UnityEngine.UIElements.DisplayStyle.None;

            // A label not attached to a panel can't be mapped to panel coordinates.
            if (!show || nameTag.panel == null) return;
            // Placed and sized HERE, this frame.
            nameTag.text = link.Handle.Value.ToString();

            var screen = UnityEngine.UIElements.RuntimePanelUtils.CameraTransformWorldToPanel(
                nameTag.panel, at, cam);
            nameTag.style.left = screen.x;
            nameTag.style.top = screen.y;

            // Fade it rather than popping it off at the line.
            nameTag.style.opacity = UnityEngine.Mathf.InverseLerp(TagDistance, TagDistance * 0.6f, distance);
            // Font size runs from 24 at 3 m or closer to 15 at 25 m; at 14 m it lerps to 19.5,
            // which Mathf.Round takes to 20.
            nameTag.style.fontSize = UnityEngine.Mathf.Round(
                UnityEngine.Mathf.Lerp(24f, 15f, UnityEngine.Mathf.InverseLerp(3f, TagDistance, distance)));
        }

        /// <summary>
        /// Without this the NAME TAG draws THROUGH walls. Ray it: if something solid is
        /// in the way, the tag is hidden. Remote bodies are masked out, and the local
        /// player's rig never counts as an occluder.
        /// </summary>
        private static bool Occluded(Vector3 from, Vector3 to)
        {
            if (Physics.Linecast(from, to, out var hit, RemotePlayerLayer.Exclude(Physics.DefaultRaycastLayers),
                                 UnityEngine.QueryTriggerInteraction.Ignore)
                && hit.distance < Vector3.Distance(from, to) - 0.5f)
            {
                // A hit on anything under a BoxerMovement is not an occluder; only other geometry
                // hides the tag.
                return hit.collider.GetComponentInParent<BoxerMovement>() == null;
            }
            return false;
        }

        private void SetDrawn(bool on)
        {
            if (on == drawn) return;
            drawn = on;
            foreach (var r in renderers) if (r != null) r.enabled = on;
        }

        private void InstallIfChanged()
        {
            string id = link.BoxerId.Value.ToString();
            if (string.IsNullOrEmpty(id)) id = FallbackBoxer;
            if (id == installedId) return;
            // The id is recorded before the install is tried, so a failed install isn't retried
            // every frame; only a new BoxerId tries again.
            installedId = id;

            // Destroying the old avatar takes its graph with it — drop our handle first.
            if (sitGraph.IsValid()) sitGraph.Destroy();

            var roster = Eltedor.Characters.PlayerCharacterService.Instance?.Roster;
            // An unknown id falls back to the default roster entry; the warning below still names
            // the requested id.
            var entry = roster?.Find(id) ?? roster?.Find(FallbackBoxer);
            var prefab = entry != null ? UnityEngine.Resources.Load<UnityEngine.GameObject>(entry.resourcePath) : null;

            if (prefab == null || !Eltedor.Characters.BoxerRigTransplant.Install(avatar, prefab, entry.id))
            {
                Debug.LogWarning($"[Multiplayer] Couldn't dress remote player {link.Handle.Value} as '{id}'.");
                return;
            }

            // Inactive children are included, so SetDrawn also covers renderers that are switched
            // on later.
            renderers = avatar.GetComponentsInChildren<Renderer>(true);
            headBone = animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            tagHeight = -1f; // re-seed: the new rig's head height differs
            // Set true to match the new renderers, so the SetDrawn(false) below sees a change and
            // actually disables them.
            drawn = true;    // the new renderers start enabled
            if (!placed)
            {
                // A remote boxer whose position hasn't been applied yet should never
                // render at the spawn origin after the model lands.
                SetDrawn(false);
            }

            // A different rig has nothing of the old one's state in it.
            applied = default;
        }

        private void ApplyState(AnimState state)
        {
            if (animator == null || animator.avatar == null) return; // dressing still in flight
            // A hash the controller doesn't have leaves `applied` unchanged, so Update's fallback
            // tries it again every frame until the rig or the state changes.
            if (state.Hash == 0 || !animator.HasState(0, state.Hash)) return;

            applied = state;

            // Seek forward by how long the boxer has been in this state, so the
            // animation isn't visibly behind the owner's.
            var nm = link.NetworkManager;
            // Ticks are turned into seconds at 30 per second, so 45 ticks since StartTick seeks
            // 1.5 s into the state; a StartTick ahead of server time clamps to 0 rather than
            // seeking backwards.
            float seconds = nm != null
                ? Mathf.Max(0f, (nm.ServerTime.Tick - state.StartTick) / 30f)
                : 0f;

            animator.CrossFadeInFixedTime(state.Hash, CrossfadeSeconds, 0, seconds);
        }

        // These must match the parameter names on the boxer controller asset.
        private static readonly int SpeedParam = Animator.StringToHash("Speed");
        private static readonly int SpeedBagRateParam = Animator.StringToHash("SpeedBagRate");
        private static readonly int JumpRopeRateParam = Animator.StringToHash("JumpRopeRate");
        private static readonly int JumpRopingParam = Animator.StringToHash("IsJumpRoping");
        private static readonly int SpeedBaggingParam = Animator.StringToHash("IsSpeedBagging");
        private static readonly int PushingUpParam = Animator.StringToHash("IsPushingUp");
    }
}
