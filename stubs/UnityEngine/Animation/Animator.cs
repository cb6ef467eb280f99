// Stand-in for UnityEngine.Animator and AnimatorCullingMode: plays a RuntimeAnimatorController's state
// machine (AnimatorStateMachine.cs) on its GameObject: parameters by name or hash, the current and next state
// per layer and their normalized time, transitions, cross-fades, Play, StateMachineBehaviour callbacks and
// animation events; transforms are posed from the clips' position curves. Animators update once a frame after
// Update and before LateUpdate, as in Unity (the frame loop's AnimatorsUpdating), by Time.deltaTime x speed; Update(deltaTime) steps one by hand. An Animator that
// is disabled or whose GameObject goes inactive is back at its default state and parameters (Unity's default,
// keepAnimatorStateOnDisable off). A PlayableGraph playing a clip on it (AnimationPlayableUtilities.PlayClip)
// holds its state machine still until the graph is destroyed. Parameter and state names are hashed with a
// stable FNV-1a hash: the same name gives the same hash in every run.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class Animator : Behaviour
    {
        static readonly List<Animator> all = new List<Animator>();

        static Animator()
        {
            // Animators run after Update, before LateUpdate.
            Engine.AnimatorsUpdating += UpdateAll;
        }

        RuntimeAnimatorController controller;
        Avatar avatarValue;
        float speedValue = 1f;
        bool rootMotion;
        AnimatorCullingMode culling = AnimatorCullingMode.AlwaysAnimate;
        AnimatorStateMachine machine;
        bool wasLive;
        bool warnedNotPlaying;

        public Animator() { all.Add(this); }

        /// <summary>A stable 32-bit hash of the name (FNV-1a), the same for the same name in every run.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        // ---- setup ----

        /// <summary>The controller played; setting another one starts it over from its default states.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                if (ReferenceEquals(controller, value)) return;
                controller = value;
                machine = null;
            }
        }

        public Avatar avatar
        {
            get => avatarValue;
            set => avatarValue = value;
        }

        public bool isHuman => avatarValue != null && avatarValue.isHuman;

        /// <summary>Playback speed of the whole Animator (1 = normal).</summary>
        public float speed
        {
            get => speedValue;
            set => speedValue = value;
        }

        public bool applyRootMotion
        {
            get => rootMotion;
            set => rootMotion = value;
        }

        /// <summary>Kept; nothing is drawn, so every Animator animates as if visible.</summary>
        public AnimatorCullingMode cullingMode
        {
            get => culling;
            set => culling = value;
        }

        /// <summary>Back to the default states, with every parameter at its default value.</summary>
        public void Rebind()
        {
            if (machine != null && machine.animator == this) machine.Reset();
        }

        // ---- the state machine ----

        bool Bound => !destroyed && controller != null && gameObject != null && gameObject.activeInHierarchy && !gameObject.isAsset;

        internal bool IsDrivenBy(AnimatorStateMachine m) => ReferenceEquals(machine, m);

        AnimatorStateMachine Machine(bool warn)
        {
            if (!Bound)
            {
                if (warn && !warnedNotPlaying)
                {
                    warnedNotPlaying = true;
                    Debug.LogWarning($"Animator is not playing an AnimatorController ('{name}')");
                }
                return null;
            }
            if (machine == null || machine.animator != this || !ReferenceEquals(machine.controller, controller))
                machine = new AnimatorStateMachine(this, controller);
            return machine;
        }

        /// <summary>Evaluates the Animator <paramref name="deltaTime"/> seconds on (0: applies what Play and
        /// CrossFade asked for, without moving time).</summary>
        public void Update(float deltaTime)
        {
            if (!Bound || GraphRegistry.Drives(this)) return;
            Machine(false)?.Step(deltaTime);
        }

        static void UpdateAll()
        {
            float deltaTime = Time.deltaTime;
            all.RemoveAll(a => a.destroyed || (a.gameObject != null && a.gameObject.isAsset));
            foreach (var a in all.ToArray())
            {
                var go = a.gameObject;
                if (a.destroyed || go == null) continue;
                if (!a.enabled || !go.activeInHierarchy)
                {
                    if (a.wasLive && a.machine != null && a.machine.animator == a && !a.machine.pristine) a.machine.Reset();
                    a.wasLive = false;
                    continue;
                }
                a.wasLive = true;
                if (a.controller == null || GraphRegistry.Drives(a)) continue;
                try { a.Machine(false)?.Step(deltaTime); }
                catch (Exception e) { Debug.LogException(e); }
            }
            GraphRegistry.Tick(deltaTime);
        }

        // ---- parameters ----

        float Get(int id, ParameterKind kind) => Machine(true)?.Get(id, kind) ?? 0f;

        void Set(int id, string name, ParameterKind kind, float value) => Machine(true)?.Set(id, name, kind, value);

        public float GetFloat(int id) => Get(id, ParameterKind.Float);

        public void SetFloat(string name, float value) => Set(StringToHash(name), name, ParameterKind.Float, value);

        public void SetFloat(int id, float value) => Set(id, null, ParameterKind.Float, value);

        /// <summary>Moves the parameter toward <paramref name="value"/>, smoothed over <paramref name="dampTime"/> seconds.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
            => Machine(true)?.SetDamped(id, value, dampTime, deltaTime);

        public bool GetBool(int id) => Get(id, ParameterKind.Bool) != 0f;

        public void SetBool(string name, bool value) => Set(StringToHash(name), name, ParameterKind.Bool, value ? 1f : 0f);

        public void SetBool(int id, bool value) => Set(id, null, ParameterKind.Bool, value ? 1f : 0f);

        /// <summary>Sets the trigger until a transition that uses it is taken (or ResetTrigger).</summary>
        public void SetTrigger(int id) => Set(id, null, ParameterKind.Trigger, 1f);

        public void ResetTrigger(int id) => Set(id, null, ParameterKind.Trigger, 0f);

        // ---- states ----

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Machine(false)?.CurrentInfo(layerIndex) ?? default;

        /// <summary>The state being faded to; all zero when the layer is not in a transition.</summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => Machine(false)?.NextInfo(layerIndex) ?? default;

        public bool IsInTransition(int layerIndex) => Machine(false)?.InTransition(layerIndex) ?? false;

        /// <summary>Whether the layer has a state of that short name hash or full path hash.</summary>
        public bool HasState(int layerIndex, int stateID)
        {
            var def = controller != null ? controller.Definition : null;
            return def != null && layerIndex >= 0 && layerIndex < def.layers.Length && def.layers[layerIndex].Find(stateID) != null;
        }

        /// <summary>Goes to the state at the next update: at <paramref name="normalizedTime"/>, or (left out) from
        /// its start unless it is already playing. Layer -1: the first layer that has the state.</summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => Play(StringToHash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => Ask(stateNameHash, layer, new AnimatorStateMachine.Request { time = normalizedTime });

        /// <summary>Cross-fades to the state at the next update, over seconds, starting it that many seconds in.</summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1,
                                         float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
            => CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset, normalizedTransitionTime);

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1,
                                         float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
            => Ask(stateHashName, layer, new AnimatorStateMachine.Request
            {
                crossFade = true, duration = fixedTransitionDuration, time = fixedTimeOffset, transitionTime = normalizedTransitionTime,
            });

        void Ask(int stateHash, int layer, AnimatorStateMachine.Request request)
        {
            var m = Machine(true);
            if (m == null) return;
            if (layer >= m.layerCount)
            {
                Debug.LogWarning($"Invalid Layer Index '{layer}'");
                return;
            }
            int found = m.LayerOf(layer, stateHash);
            if (found < 0)
            {
                Debug.LogWarning($"Animator.GotoState: State could not be found ('{name}', hash {stateHash})");
                return;
            }
            request.state = m.FindState(found, stateHash);
            m.Ask(found, request);
        }

        // ---- bones ----

        /// <summary>
        /// The transform of a human bone, for a humanoid avatar (null otherwise). Looked for breadth-first in the
        /// Animator's hierarchy, inactive objects included: the transform the avatar names for that bone, else
        /// one named after the HumanBodyBones value ("RightHand"), else after the Mixamo rig's name for it
        /// ("RightForeArm" for RightLowerArm, "Spine1" for Chest ...); a name matches exactly or after a prefix
        /// ending in ':' ("mixamorig:RightHand").
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || gameObject == null) return null;
            if (avatarValue.boneNames.TryGetValue(humanBoneId, out var named))
            {
                var t = FindBone(named);
                if (t != null) return t;
            }
            foreach (var candidate in BoneNames(humanBoneId))
            {
                var t = FindBone(candidate);
                if (t != null) return t;
            }
            return null;
        }

        Transform FindBone(string boneName)
        {
            var queue = new Queue<Transform>();
            queue.Enqueue(transform);
            while (queue.Count > 0)
            {
                var t = queue.Dequeue();
                string n = t.name;
                if (n == boneName || (n.Length > boneName.Length && n.EndsWith(":" + boneName, StringComparison.Ordinal))) return t;
                foreach (Transform child in t) queue.Enqueue(child);
            }
            return null;
        }

        static IEnumerable<string> BoneNames(HumanBodyBones bone)
        {
            string name = bone.ToString();
            yield return name;
            string side = name.StartsWith("Left") ? "Left" : name.StartsWith("Right") ? "Right" : "";
            string part = name.Substring(side.Length);
            switch (part)
            {
                case "UpperArm": yield return side + "Arm"; yield break;
                case "LowerArm": yield return side + "ForeArm"; yield break;
                case "UpperLeg": yield return side + "UpLeg"; yield break;
                case "LowerLeg": yield return side + "Leg"; yield break;
                case "Toes": yield return side + "ToeBase"; yield break;
                case "Chest": yield return "Spine1"; yield break;
                case "UpperChest": yield return "Spine2"; yield break;
            }
            foreach (var finger in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
            {
                if (!part.StartsWith(finger)) continue;
                string joint = part.Substring(finger.Length);
                int n = joint == "Proximal" ? 1 : joint == "Intermediate" ? 2 : 3;
                yield return side + "Hand" + (finger == "Little" ? "Pinky" : finger) + n;
            }
        }
    }
}
