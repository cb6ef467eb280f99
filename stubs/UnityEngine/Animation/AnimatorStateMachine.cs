// Stand-in for the state machine inside Unity's Animator: one per Animator and controller, holding the
// parameter values and, per layer, the current state, the next one while cross-fading and the time in each.
// Not a Unity API. An update (Step): apply the last Play/CrossFade asked for; advance the states' normalized
// time by deltaTime x animator speed x state speed x speed parameter / clip length (the integer part counts
// loops, for clips that do not loop too); send OnStateUpdate; finish a cross-fade whose time is up
// (OnStateExit of the state left); then take the first transition whose conditions hold (Any State ones
// first), consuming its triggers (OnStateEnter of the state entered). Animation events crossed in the update
// are sent afterwards to the scripts on the Animator's GameObject, once the states' position curves have posed
// the transforms below the Animator (cross-fading from the current state's pose to the next one's).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal sealed class AnimatorStateMachine
    {
        internal sealed class Playback
        {
            internal readonly StateDef state;
            internal float time;
            internal float previous;
            internal bool entered;
            internal bool fresh;          // entered this update: no OnStateUpdate in it
            internal bool includeStart;   // an event exactly at its start time fires on the first advance

            internal Playback(StateDef state, float time)
            {
                this.state = state;
                this.time = previous = time;
            }
        }

        internal sealed class Request
        {
            internal StateDef state;
            internal bool crossFade;
            internal float time = float.NegativeInfinity;   // Play: normalized time; CrossFadeInFixedTime: offset in seconds
            internal float duration;                        // CrossFadeInFixedTime: seconds
            internal float transitionTime;
        }

        sealed class Layer
        {
            internal Playback current;
            internal Playback next;
            internal float elapsed;
            internal float duration;
            internal Request request;
        }

        internal readonly Animator animator;
        internal readonly RuntimeAnimatorController controller;
        readonly ControllerDef def;
        readonly float[] values;
        readonly float[] velocities;
        readonly Layer[] layers;
        readonly Dictionary<StateDef, StateMachineBehaviour[]> behaviours = new Dictionary<StateDef, StateMachineBehaviour[]>();
        readonly HashSet<string> warned = new HashSet<string>();
        readonly List<(AnimationClip clip, AnimationEvent evt)> fired = new List<(AnimationClip, AnimationEvent)>();
        int generation;
        bool updating;
        // Each animated transform, and the local position it had when first animated.
        readonly Dictionary<string, (Transform transform, Vector3 rest)> animated = new Dictionary<string, (Transform, Vector3)>();

        /// <summary>Nothing has happened since the last reset (no update, no parameter set).</summary>
        internal bool pristine;

        internal AnimatorStateMachine(Animator animator, RuntimeAnimatorController controller)
        {
            this.animator = animator;
            this.controller = controller;
            def = controller.Definition;
            values = new float[def.parameters.Length];
            velocities = new float[def.parameters.Length];
            layers = new Layer[def.layers.Length];
            Reset();
        }

        internal int layerCount => layers.Length;

        /// <summary>Back to the default states and the parameters' default values (OnStateExit is not sent).</summary>
        internal void Reset()
        {
            generation++;
            for (int i = 0; i < values.Length; i++) { values[i] = def.parameters[i].defaultValue; velocities[i] = 0f; }
            for (int i = 0; i < layers.Length; i++)
            {
                var start = def.layers[i].defaultState;
                layers[i] = new Layer { current = start != null ? new Playback(start, 0f) { includeStart = true } : null };
            }
            fired.Clear();
            foreach (var (t, rest) in animated.Values) if (t != null) t.localPosition = rest;
            animated.Clear();
            pristine = true;
        }

        bool Broken(int gen) => gen != generation || animator.destroyed || !animator.IsDrivenBy(this);

        internal void WarnOnce(string message)
        {
            if (warned.Add(message)) Debug.LogWarning(message);
        }

        // ---- parameters ----

        int Parameter(int hash, string name, ParameterKind want)
        {
            int index = def.ParameterIndex(hash);
            string label = name ?? "Hash " + hash;
            if (index < 0)
            {
                WarnOnce($"Parameter '{label}' does not exist.");
                return -1;
            }
            var kind = def.parameters[index].kind;
            bool fits = kind == want || ((want == ParameterKind.Bool || want == ParameterKind.Trigger) && (kind == ParameterKind.Bool || kind == ParameterKind.Trigger));
            if (!fits)
            {
                WarnOnce($"Parameter type '{want}' does not match the type '{kind}' of parameter '{label}'.");
                return -1;
            }
            return index;
        }

        internal float Get(int hash, ParameterKind kind)
        {
            int i = Parameter(hash, null, kind);
            return i < 0 ? 0f : values[i];
        }

        internal void Set(int hash, string name, ParameterKind kind, float value)
        {
            int i = Parameter(hash, name, kind);
            if (i < 0) return;
            pristine = false;
            values[i] = value;
        }

        internal void SetDamped(int hash, float value, float dampTime, float deltaTime)
        {
            int i = Parameter(hash, null, ParameterKind.Float);
            if (i < 0) return;
            pristine = false;
            if (dampTime <= 0f) { values[i] = value; velocities[i] = 0f; return; }
            values[i] = Mathf.SmoothDamp(values[i], value, ref velocities[i], dampTime, float.PositiveInfinity, deltaTime);
        }

        // ---- states ----

        internal bool HasLayer(int layer) => layer >= 0 && layer < layers.Length;

        internal StateDef FindState(int layer, int hash) => HasLayer(layer) ? def.layers[layer].Find(hash) : null;

        /// <summary>The layer holding the state: the given one, or with -1 the first that has it.</summary>
        internal int LayerOf(int layer, int hash)
        {
            if (layer >= 0) return FindState(layer, hash) != null ? layer : -1;
            for (int i = 0; i < layers.Length; i++) if (def.layers[i].Find(hash) != null) return i;
            return -1;
        }

        internal void Ask(int layer, Request request)
        {
            pristine = false;
            layers[layer].request = request;
        }

        internal bool InTransition(int layer) => HasLayer(layer) && layers[layer].next != null;

        internal AnimatorStateInfo CurrentInfo(int layer) => HasLayer(layer) && layers[layer].current != null ? Info(layers[layer].current) : default;

        internal AnimatorStateInfo NextInfo(int layer) => HasLayer(layer) && layers[layer].next != null ? Info(layers[layer].next) : default;

        internal static float ClipLength(AnimationClip clip) => clip != null && clip.length > 0f ? clip.length : 1f;

        float Multiplier(StateDef state) => state.speedParameter >= 0 ? values[state.speedParameter] : 1f;

        /// <summary>Seconds one loop of the state takes at its speed (its clip's length when it does not move).</summary>
        float Duration(StateDef state)
        {
            float length = ClipLength(controller.ClipFor(state));
            float k = Math.Abs(state.speed * Multiplier(state));
            return k > 0f ? length / k : length;
        }

        AnimatorStateInfo Info(Playback p)
            => new AnimatorStateInfo(p.state.fullPathHash, p.state.shortNameHash, p.time, p.state.speed, Multiplier(p.state));

        // ---- update ----

        internal void Step(float deltaTime)
        {
            if (updating) return;
            updating = true;
            pristine = false;
            int gen = generation;
            try
            {
                for (int i = 0; i < layers.Length && !Broken(gen); i++) StepLayer(i, deltaTime);
                if (!Broken(gen)) Pose();
                var events = fired.ToArray();
                fired.Clear();
                foreach (var e in events)
                {
                    if (animator.destroyed) break;
                    SendEvent(animator, e.clip, e.evt);
                }
            }
            finally { updating = false; }
        }

        void Pose()
        {
            // Most animators never pose anything: no dictionaries for them each frame.
            if (animated.Count == 0 && !layers.Any(l => HasCurves(l.current) || HasCurves(l.next))) return;
            var pose = new Dictionary<string, Vector3>();
            // Each layer that samples a bone replaces what the layers before it wrote, so the last
            // such layer wins outright; Unity instead blends layers by their weight and blending
            // mode (override or additive) and limits them by their avatar masks, none of which
            // this stub applies.
            foreach (var layer in layers)
            {
                if (layer.current == null) continue;
                var from = Sample(layer.current);
                if (layer.next == null)
                {
                    foreach (var pair in from) pose[pair.Key] = pair.Value;
                    continue;
                }
                var to = Sample(layer.next);
                float w = layer.duration > 0f ? Mathf.Clamp01(layer.elapsed / layer.duration) : 1f;
                foreach (var path in from.Keys.Union(to.Keys))
                {
                    if (!Bone(path, out var rest)) continue;
                    pose[path] = Vector3.Lerp(from.TryGetValue(path, out var a) ? a : rest, to.TryGetValue(path, out var b) ? b : rest, w);
                }
            }
            foreach (var pair in animated)
                if (pair.Value.transform != null) pair.Value.transform.localPosition = pose.TryGetValue(pair.Key, out var p) ? p : pair.Value.rest;
        }

        bool HasCurves(Playback p) => p != null && controller.ClipFor(p.state)?.Curves.Length > 0;

        /// <summary>
        /// Only the local positions of transforms are sampled and posed here; Unity's Animator also
        /// animates rotation, scale and other animated properties of a clip.
        /// </summary>
        Dictionary<string, Vector3> Sample(Playback p)
        {
            var values = new Dictionary<string, Vector3>();
            var clip = controller.ClipFor(p.state);
            if (clip == null || clip.Curves.Length == 0) return values;
            float t = clip.isLooping ? p.time - (float)Math.Floor(p.time) : Mathf.Clamp01(p.time);
            foreach (var (path, times, keys) in clip.Curves)
                if (Bone(path, out _)) values[path] = AnimationClip.Sample(times, keys, t * ClipLength(clip));
            return values;
        }

        /// <summary>The transform at the path below the Animator, remembered with its rest position.</summary>
        bool Bone(string path, out Vector3 rest)
        {
            if (!animated.TryGetValue(path, out var bone) || bone.transform == null)
            {
                var t = animator.transform.Find(path);
                if (t == null) { rest = default; return false; }
                animated[path] = bone = (t, t.localPosition);
            }
            rest = bone.rest;
            return true;
        }

        void StepLayer(int index, float deltaTime)
        {
            var layer = layers[index];
            int gen = generation;
            if (layer.current == null) return;
            if (!layer.current.entered)
            {
                layer.current.fresh = true;
                Enter(index, layer.current);
                if (Broken(gen)) return;
            }
            if (layer.request != null)
            {
                var request = layer.request;
                layer.request = null;
                Apply(index, layer, request);
                if (Broken(gen)) return;
            }

            var current = layer.current;
            var next = layer.next;
            bool finishing = false;
            if (next != null)
            {
                layer.elapsed += deltaTime * Math.Abs(animator.speed);
                finishing = layer.elapsed >= layer.duration;
            }
            Advance(index, current, deltaTime, !finishing);
            if (Broken(gen)) return;
            if (next != null)
            {
                Advance(index, next, deltaTime, true);
                if (Broken(gen)) return;
            }
            if (finishing && layer.current == current && layer.next == next)
            {
                layer.current = next;
                layer.next = null;
                Exit(index, current);
                if (Broken(gen)) return;
            }
            // Transitions are looked for only when no cross-fade is under way, so a running
            // transition is never interrupted by another one; in Unity a transition can be
            // interrupted when its interruption source allows it.
            if (layer.next == null && layer.current != null) Evaluate(index, layer);
            if (Broken(gen)) return;
            if (layer.current != null) layer.current.fresh = false;
            if (layer.next != null) layer.next.fresh = false;
        }

        void Advance(int index, Playback p, float deltaTime, bool sendUpdate)
        {
            var clip = controller.ClipFor(p.state);
            p.previous = p.time;
            p.time += deltaTime * animator.speed * p.state.speed * Multiplier(p.state) / ClipLength(clip);
            foreach (var (_, evt) in Crossed(clip, p.previous, p.time, p.includeStart)) fired.Add((clip, evt));
            p.includeStart = false;
            if (sendUpdate && !p.fresh) Call(index, p, Info(p), 1);
        }

        void Evaluate(int index, Layer layer)
        {
            var current = layer.current;
            foreach (var t in def.layers[index].anyState)
            {
                if (!t.canTransitionToSelf && t.to == current.state) continue;
                if (Holds(t, current)) { Take(index, layer, t); return; }
            }
            foreach (var t in current.state.transitions)
                if (Holds(t, current)) { Take(index, layer, t); return; }
        }

        bool Holds(TransitionDef t, Playback from)
        {
            if (t.hasExitTime && !ExitTimeReached(from.previous, from.time, t.exitTime)) return false;
            foreach (var c in t.conditions)
            {
                float v = values[c.parameter];
                bool ok;
                switch (c.mode)
                {
                    case ConditionMode.If: ok = v != 0f; break;
                    case ConditionMode.IfNot: ok = v == 0f; break;
                    case ConditionMode.Greater: ok = v > c.threshold; break;
                    case ConditionMode.Less: ok = v < c.threshold; break;
                    case ConditionMode.Equals: ok = v == (float)Math.Round(c.threshold); break;
                    default: ok = v != (float)Math.Round(c.threshold); break;
                }
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>Whether the state's time passed the exit time in this update: below 1, at that point of
        /// any loop; from 1 on, at that exact normalized time.</summary>
        static bool ExitTimeReached(float previous, float now, float exitTime)
        {
            if (now <= previous) return false;
            if (exitTime >= 1f) return previous < exitTime && exitTime <= now;
            float k = Math.Max(0f, (float)Math.Floor(previous - exitTime) + 1f);
            return k + exitTime <= now;
        }

        void Take(int index, Layer layer, TransitionDef t)
        {
            foreach (var c in t.conditions)
                if (def.parameters[c.parameter].kind == ParameterKind.Trigger) values[c.parameter] = 0f;
            float seconds = t.fixedDuration ? t.duration : t.duration * Duration(layer.current.state);
            Begin(index, layer, new Playback(t.to, t.offset) { includeStart = true }, seconds, 0f);
        }

        /// <summary>Starts playing <paramref name="to"/>: at once when <paramref name="seconds"/> is 0, else as
        /// the next state of a cross-fade of that length (dropping the next state of one under way).</summary>
        void Begin(int index, Layer layer, Playback to, float seconds, float transitionTime)
        {
            int gen = generation;
            if (seconds <= 0f)
            {
                var left = layer.current;
                var dropped = layer.next;
                layer.current = to;
                layer.next = null;
                if (dropped != null) Exit(index, dropped);
                if (left != null && !Broken(gen)) Exit(index, left);
                if (!Broken(gen)) Enter(index, to);
                return;
            }
            var abandoned = layer.next;
            layer.next = to;
            layer.duration = seconds;
            layer.elapsed = Mathf.Clamp01(transitionTime) * seconds;
            if (abandoned != null) Exit(index, abandoned);
            if (!Broken(gen)) Enter(index, to);
        }

        void Apply(int index, Layer layer, Request r)
        {
            var target = r.state;
            if (!r.crossFade)
            {
                bool timed = !float.IsNegativeInfinity(r.time) && !float.IsNaN(r.time);
                if (layer.next == null && layer.current.state == target)
                {
                    if (timed) Jump(layer.current, r.time);
                    return;
                }
                if (layer.next != null && layer.next.state == target)
                {
                    var left = layer.current;
                    layer.current = layer.next;
                    layer.next = null;
                    if (timed) Jump(layer.current, r.time);
                    Exit(index, left);
                    return;
                }
                Begin(index, layer, new Playback(target, timed ? r.time : 0f) { includeStart = true, fresh = true }, 0f, 0f);
                return;
            }
            if (layer.next != null && layer.next.state == target) return;
            float offset = float.IsNegativeInfinity(r.time) || float.IsNaN(r.time) ? 0f : r.time;
            offset /= Duration(target);
            Begin(index, layer, new Playback(target, offset) { includeStart = true, fresh = true }, Math.Max(0f, r.duration), r.transitionTime);
        }

        static void Jump(Playback p, float time)
        {
            p.time = p.previous = time;
            p.includeStart = false;
        }

        void Enter(int index, Playback p)
        {
            p.entered = true;
            Call(index, p, Info(p), 0);
        }

        void Exit(int index, Playback p)
        {
            if (!p.entered) return;
            p.entered = false;
            Call(index, p, Info(p), 2);
        }

        /// <summary>Sends OnStateEnter (0), OnStateUpdate (1) or OnStateExit (2) to the state's behaviours.</summary>
        void Call(int index, Playback p, AnimatorStateInfo info, int which)
        {
            var list = Behaviours(p.state);
            if (list.Length == 0) return;
            int gen = generation;
            foreach (var b in list)
            {
                if (Broken(gen)) return;
                try
                {
                    // Only OnStateEnter, OnStateUpdate and OnStateExit are ever sent; Unity also
                    // calls OnStateMove, OnStateIK, OnStateMachineEnter and OnStateMachineExit on
                    // a StateMachineBehaviour, and this stub never does.
                    if (which == 0) b.OnStateEnter(animator, info, index);
                    else if (which == 1) b.OnStateUpdate(animator, info, index);
                    else b.OnStateExit(animator, info, index);
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>This Animator's own instances of a state's behaviours, made on first use.</summary>
        StateMachineBehaviour[] Behaviours(StateDef state)
        {
            if (behaviours.TryGetValue(state, out var list)) return list;
            var made = new List<StateMachineBehaviour>();
            foreach (var (type, data) in state.behaviours)
            {
                try
                {
                    made.Add((StateMachineBehaviour)ScriptableObject.CreateInstance(type, so =>
                    {
                        if (!string.IsNullOrEmpty(data)) JsonUtility.FromJsonOverwrite(data, so);
                    }));
                }
                catch (Exception e) { Debug.LogException(e); }
            }
            return behaviours[state] = made.ToArray();
        }

        // ---- animation events ----

        /// <summary>The clip's events passed going from <paramref name="from"/> to <paramref name="to"/> (normalized
        /// time, whose integer part counts loops), in time order, with the loop-relative time they fire at.</summary>
        static readonly List<(float at, AnimationEvent evt)> NoEvents = new List<(float, AnimationEvent)>();

        internal static List<(float at, AnimationEvent evt)> Crossed(AnimationClip clip, float from, float to, bool includeStart)
        {
            if (clip == null || clip.EventsNoCopy.Length == 0 || to <= from && !(includeStart && to == from)) return NoEvents;
            var events = clip.EventsNoCopy;
            var list = new List<(float, AnimationEvent)>();
            float length = ClipLength(clip);
            foreach (var e in events)
            {
                float at = e.time / length;
                if (clip.isLooping)
                {
                    float k = includeStart ? (float)Math.Ceiling(from - at) : (float)Math.Floor(from - at) + 1f;
                    for (k = Math.Max(0f, k); k + at <= to && list.Count < 10000; k++) list.Add((k + at, e));
                }
                else if ((includeStart ? at >= from : at > from) && at <= to) list.Add((at, e));
            }
            list.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            return list;
        }

        /// <summary>Calls the event's function on the scripts of the Animator's GameObject, as Unity does:
        /// with no argument, or the one its parameter asks for (float, int, string, object or the event).</summary>
        internal static void SendEvent(Animator animator, AnimationClip clip, AnimationEvent evt)
        {
            var go = animator.gameObject;
            if (go == null) return;
            bool received = false;
            foreach (var mb in go.GetComponents<MonoBehaviour>())
            {
                if (mb.destroyed) continue;
                MethodInfo m = Messages.Find(mb.GetType(), evt.functionName, 1);
                object arg = null;
                if (m != null)
                {
                    Type p = m.GetParameters()[0].ParameterType;
                    if (p == typeof(float)) arg = evt.floatParameter;
                    else if (p == typeof(int)) arg = evt.intParameter;
                    else if (p == typeof(string)) arg = evt.stringParameter ?? "";
                    else if (p == typeof(AnimationEvent)) arg = evt.Copy();
                    else if (p.IsEnum) arg = Enum.ToObject(p, evt.intParameter);
                    else if (typeof(Object).IsAssignableFrom(p)) arg = evt.objectReferenceParameter;
                    else m = null;
                }
                if (m == null) m = Messages.Find(mb.GetType(), evt.functionName, 0);
                if (m == null) continue;
                received = true;
                Engine.Call(m, mb, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            if (!received)
                Debug.LogError($"'{go.name}' AnimationEvent '{evt.functionName}' on animation '{clip?.name}' has no receiver! Are you missing a component?");
        }
    }
}
