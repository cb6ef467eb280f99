// Stand-in for Unity's animation asset files (.controller, .anim, the avatar inside a model): the plain JSON
// format the stand-in reads them from (Resources/<path>.json, through JsonUtility), and the read-only form
// the Animator runs. Not a Unity API: Resources dispatches RuntimeAnimatorController, AnimationClip and
// Avatar loads here, and the Player and tests may build these assets in code.
//
// A controller (Resources.Load<RuntimeAnimatorController>(path) reads <path>.json):
//   { "parameters": [ { "name": "Speed", "type": "Float", "defaultFloat": 0 },      // Float | Int | Bool | Trigger
//                     { "name": "Jab", "type": "Trigger" } ],                       // defaultInt, defaultBool too
//     "layers": [ { "name": "Base Layer", "defaultState": "Idle",
//       "states": [ { "name": "Idle", "length": 2, "loop": true },
//                   { "name": "Jab", "clip": "XBot_Jab", "length": 0.6, "speed": 1, "speedParameter": "",
//                     "events": [ { "time": 0.2, "functionName": "punch" } ],
//                     "curves": [ { "path": "Hips/Hand_R", "keys": [ { "time": 0, "x": 0.2, "y": 1.3, "z": 0.2 } ] } ],
//                     "behaviours": [ { "type": "PunchImpactWindowBehaviour", "data": { "impactStartNormalizedTime": 0.2 } } ] },
//                   { "name": "Sit", "clipPath": "Animations/Sit" } ],
//       "transitions": [ { "from": "Any State", "to": "Jab", "conditions": [ { "parameter": "Jab", "mode": "If" } ],
//                          "duration": 0.05, "canTransitionToSelf": false },
//                        { "from": "Jab", "to": "Idle", "hasExitTime": true, "exitTime": 0.9, "duration": 0.1 } ] } ] }
// A state plays one clip: inline (clip = its name, default the state's name; length in seconds, default 1;
// loop; events and position keys with time in seconds) or an AnimationClip asset (clipPath). Condition modes are Unity's:
// If, IfNot (bool, trigger), Greater, Less (float, int), Equals, NotEqual (int), against "threshold".
// Transition defaults: no exit time (exitTime 1 when used), duration 0, fixedDuration true (seconds; false:
// a fraction of the source state's length), offset 0 (normalized start time of the destination).
// Behaviours are StateMachineBehaviour types by full name, "data" overwriting their serialized fields.
//
// A clip (Resources.Load<AnimationClip>(path) reads <path>.json): { "name": "Sit", "length": 1.5, "loop": true,
//   "events": [ { "time": 0.3, "functionName": "NewEvent", "floatParameter": 0, "intParameter": 0, "stringParameter": "" } ],
//   "curves": [ { "path": "Hips", "keys": [ { "time": 0, "x": 0, "y": 0.6, "z": 0 } ] } ] }
// Curves pose the local position of the transform at that path below the Animator; a transform that the
// playing states do not animate is back at the position it had when first animated (Unity's write defaults).
// An avatar (Resources.Load<Avatar>(path) reads <path>.json): { "isHuman": true,
//   "bones": [ { "humanName": "RightHand", "boneName": "hand_r" } ] }   // bones optional: see Animator.GetBoneTransform
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.StandIn
{
    [Serializable]
    public class AnimatorControllerData
    {
        public List<AnimatorParameterData> parameters = new List<AnimatorParameterData>();
        public List<AnimatorLayerData> layers = new List<AnimatorLayerData>();
    }

    [Serializable]
    public class AnimatorParameterData
    {
        public string name;
        public string type = "Float";
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
    }

    [Serializable]
    public class AnimatorLayerData
    {
        public string name;
        public string defaultState;
        public List<AnimatorStateData> states = new List<AnimatorStateData>();
        public List<AnimatorTransitionData> transitions = new List<AnimatorTransitionData>();
    }

    [Serializable]
    public class AnimatorStateData
    {
        public string name;
        public string clip;
        public string clipPath;
        public float length = 1f;
        public bool loop;
        public float speed = 1f;
        public string speedParameter;
        public List<AnimationEventData> events = new List<AnimationEventData>();
        public List<AnimationCurveData> curves = new List<AnimationCurveData>();
        public List<StateBehaviourData> behaviours = new List<StateBehaviourData>();
    }

    [Serializable]
    public class AnimationCurveData
    {
        public string path;
        public List<PositionKeyData> keys = new List<PositionKeyData>();
    }

    [Serializable]
    public class PositionKeyData
    {
        public float time;
        public float x, y, z;
    }

    [Serializable]
    public class StateBehaviourData
    {
        public string type;
        public string data;
    }

    [Serializable]
    public class AnimatorTransitionData
    {
        public string from;
        public string to;
        public List<AnimatorConditionData> conditions = new List<AnimatorConditionData>();
        public bool hasExitTime;
        public float exitTime = 1f;
        public float duration;
        public bool fixedDuration = true;
        public float offset;
        public bool canTransitionToSelf = true;
    }

    [Serializable]
    public class AnimatorConditionData
    {
        public string parameter;
        public string mode = "If";
        public float threshold;
    }

    [Serializable]
    public class AnimationClipData
    {
        public string name;
        public float length = 1f;
        public bool loop;
        public List<AnimationEventData> events = new List<AnimationEventData>();
        public List<AnimationCurveData> curves = new List<AnimationCurveData>();
    }

    [Serializable]
    public class AnimationEventData
    {
        public float time;
        public string functionName;
        public float floatParameter;
        public int intParameter;
        public string stringParameter = "";
    }

    [Serializable]
    public class AvatarData
    {
        public bool isHuman = true;
        public List<HumanBoneData> bones = new List<HumanBoneData>();
    }

    [Serializable]
    public class HumanBoneData
    {
        public string humanName;
        public string boneName;
    }

    /// <summary>Loads and builds the animation assets: controllers, clips and avatars.</summary>
    public static class AnimationAssets
    {
        /// <summary>The asset types Resources loads through here.</summary>
        internal static bool Handles(Type type)
            => type == typeof(RuntimeAnimatorController) || type == typeof(AnimationClip) || type == typeof(Avatar);

        internal static Object Load(string path, Type type)
        {
            string file = Resources.FileFor(path, ".json");
            if (file == null) return null;
            string name = Path.GetFileName(path);
            try
            {
                string json = File.ReadAllText(file);
                if (type == typeof(AnimationClip)) return ClipFromJson(json, name);
                if (type == typeof(Avatar)) return AvatarFromJson(json, name);
                return ControllerFromJson(json, name);
            }
            catch (ArgumentException e)
            {
                Debug.LogError($"Could not read the {type.Name} '{path}': {e.Message}");
                return null;
            }
        }

        public static RuntimeAnimatorController ControllerFromJson(string json, string name = "")
            => CreateController(JsonUtility.FromJson<AnimatorControllerData>(json), name);

        public static RuntimeAnimatorController CreateController(AnimatorControllerData data, string name = "")
            => new RuntimeAnimatorController(ControllerDef.Build(data ?? new AnimatorControllerData(), name)) { name = name ?? "" };

        public static AnimationClip ClipFromJson(string json, string name = "")
        {
            var data = JsonUtility.FromJson<AnimationClipData>(json);
            return WithCurves(CreateClip(string.IsNullOrEmpty(data.name) ? name : data.name, data.length, data.loop, Events(data.events)), data.curves);
        }

        internal static AnimationClip WithCurves(AnimationClip clip, List<AnimationCurveData> curves)
        {
            clip.Curves = (curves ?? new List<AnimationCurveData>())
                .Where(c => c != null && !string.IsNullOrEmpty(c.path) && c.keys != null && c.keys.Count > 0)
                .Select(c =>
                {
                    var keys = c.keys.OrderBy(k => k.time).ToArray();
                    return (c.path, keys.Select(k => k.time).ToArray(), keys.Select(k => new Vector3(k.x, k.y, k.z)).ToArray());
                }).ToArray();
            return clip;
        }

        /// <summary>A clip of <paramref name="length"/> seconds, as an imported .anim would be.</summary>
        public static AnimationClip CreateClip(string name, float length, bool loop = false, params AnimationEvent[] events)
            => new AnimationClip { name = name ?? "" }.Set(length, loop, events);

        public static Avatar AvatarFromJson(string json, string name = "")
        {
            var data = JsonUtility.FromJson<AvatarData>(json);
            var map = new Dictionary<HumanBodyBones, string>();
            foreach (var b in data.bones ?? new List<HumanBoneData>())
                if (b != null && Enum.TryParse(b.humanName, true, out HumanBodyBones bone) && !string.IsNullOrEmpty(b.boneName)) map[bone] = b.boneName;
            return CreateAvatar(name, data.isHuman, map);
        }

        /// <summary>An avatar as a model import makes it: humanoid or generic, optionally with an explicit
        /// human-bone-to-transform-name map (otherwise bones are found by name, see Animator.GetBoneTransform).</summary>
        public static Avatar CreateAvatar(string name, bool isHuman = true, IDictionary<HumanBodyBones, string> bones = null)
            => new Avatar(isHuman, bones != null ? new Dictionary<HumanBodyBones, string>(bones) : new Dictionary<HumanBodyBones, string>()) { name = name ?? "" };

        internal static AnimationEvent[] Events(List<AnimationEventData> list)
            => (list ?? new List<AnimationEventData>()).Where(e => e != null && !string.IsNullOrEmpty(e.functionName)).Select(e => new AnimationEvent
            {
                time = e.time, functionName = e.functionName, floatParameter = e.floatParameter,
                intParameter = e.intParameter, stringParameter = e.stringParameter ?? ""
            }).ToArray();
    }

    // ---- the read-only form a controller runs in ----

    internal enum ParameterKind { Float, Int, Bool, Trigger }

    internal enum ConditionMode { If, IfNot, Greater, Less, Equals, NotEqual }

    internal sealed class ParameterDef
    {
        internal string name;
        internal int hash;
        internal ParameterKind kind;
        internal float defaultValue;
    }

    internal sealed class ConditionDef
    {
        internal int parameter;
        internal ConditionMode mode;
        internal float threshold;
    }

    internal sealed class TransitionDef
    {
        internal StateDef to;
        internal ConditionDef[] conditions;
        internal bool hasExitTime;
        internal float exitTime;
        internal float duration;
        internal bool fixedDuration;
        internal float offset;
        internal bool canTransitionToSelf;
    }

    internal sealed class StateDef
    {
        internal LayerDef layer;
        internal string name;
        internal int shortNameHash;
        internal int fullPathHash;
        internal AnimationClip clip;
        internal float speed;
        internal int speedParameter = -1;
        internal (Type type, string data)[] behaviours;
        internal TransitionDef[] transitions = new TransitionDef[0];
    }

    internal sealed class LayerDef
    {
        internal int index;
        internal string name;
        internal StateDef[] states;
        internal StateDef defaultState;
        internal TransitionDef[] anyState = new TransitionDef[0];

        /// <summary>A state by its short name hash or its full path hash ("Layer.State").</summary>
        internal StateDef Find(int hash)
        {
            foreach (var s in states) if (s.shortNameHash == hash || s.fullPathHash == hash) return s;
            return null;
        }
    }

    internal sealed class ControllerDef
    {
        internal ParameterDef[] parameters;
        internal LayerDef[] layers;

        internal int ParameterIndex(int hash)
        {
            for (int i = 0; i < parameters.Length; i++) if (parameters[i].hash == hash) return i;
            return -1;
        }

        internal static ControllerDef Build(AnimatorControllerData data, string assetName)
        {
            void Warn(string message) => Debug.LogWarning($"Animator controller '{assetName}': {message}");

            var def = new ControllerDef();
            var parameters = new List<ParameterDef>();
            foreach (var p in data.parameters ?? new List<AnimatorParameterData>())
            {
                if (p == null || string.IsNullOrEmpty(p.name)) continue;
                if (!Enum.TryParse(p.type ?? "Float", true, out ParameterKind kind)) { Warn($"parameter '{p.name}' has unknown type '{p.type}'"); continue; }
                float value = kind == ParameterKind.Float ? p.defaultFloat : kind == ParameterKind.Int ? p.defaultInt : kind == ParameterKind.Bool && p.defaultBool ? 1f : 0f;
                parameters.Add(new ParameterDef { name = p.name, hash = Animator.StringToHash(p.name), kind = kind, defaultValue = value });
            }
            def.parameters = parameters.ToArray();

            var layers = new List<LayerDef>();
            foreach (var l in data.layers ?? new List<AnimatorLayerData>())
            {
                if (l == null) continue;
                var layer = new LayerDef { index = layers.Count, name = string.IsNullOrEmpty(l.name) ? (layers.Count == 0 ? "Base Layer" : "Layer " + layers.Count) : l.name };
                var states = new List<StateDef>();
                foreach (var s in l.states ?? new List<AnimatorStateData>())
                {
                    if (s == null || string.IsNullOrEmpty(s.name)) continue;
                    var state = new StateDef
                    {
                        layer = layer, name = s.name, shortNameHash = Animator.StringToHash(s.name),
                        fullPathHash = Animator.StringToHash(layer.name + "." + s.name),
                        speed = s.speed,
                    };
                    if (!string.IsNullOrEmpty(s.clipPath))
                    {
                        state.clip = Resources.Load<AnimationClip>(s.clipPath);
                        if (state.clip == null) Warn($"state '{s.name}': no clip at Resources '{s.clipPath}'");
                    }
                    if (state.clip == null)
                        state.clip = AnimationAssets.WithCurves(AnimationAssets.CreateClip(string.IsNullOrEmpty(s.clip) ? s.name : s.clip, s.length, s.loop, AnimationAssets.Events(s.events)), s.curves);
                    if (!string.IsNullOrEmpty(s.speedParameter))
                    {
                        state.speedParameter = def.ParameterIndex(Animator.StringToHash(s.speedParameter));
                        if (state.speedParameter < 0 || def.parameters[state.speedParameter].kind != ParameterKind.Float)
                        {
                            Warn($"state '{s.name}': speed parameter '{s.speedParameter}' is not a float parameter");
                            state.speedParameter = -1;
                        }
                    }
                    var behaviours = new List<(Type, string)>();
                    foreach (var b in s.behaviours ?? new List<StateBehaviourData>())
                    {
                        if (b == null || string.IsNullOrEmpty(b.type)) continue;
                        Type t = FindType(b.type);
                        if (t == null || !typeof(StateMachineBehaviour).IsAssignableFrom(t) || t.IsAbstract) { Warn($"state '{s.name}': no StateMachineBehaviour type '{b.type}'"); continue; }
                        behaviours.Add((t, b.data));
                    }
                    state.behaviours = behaviours.ToArray();
                    if (states.Any(x => x.shortNameHash == state.shortNameHash)) { Warn($"layer '{layer.name}' has two states named '{s.name}'"); continue; }
                    states.Add(state);
                }
                layer.states = states.ToArray();
                layer.defaultState = string.IsNullOrEmpty(l.defaultState) ? layer.states.FirstOrDefault() : layer.states.FirstOrDefault(x => x.name == l.defaultState);
                if (layer.defaultState == null && layer.states.Length > 0)
                {
                    Warn($"layer '{layer.name}' has no state '{l.defaultState}'; its first state is the default");
                    layer.defaultState = layer.states[0];
                }

                var fromState = new Dictionary<StateDef, List<TransitionDef>>();
                var any = new List<TransitionDef>();
                foreach (var t in l.transitions ?? new List<AnimatorTransitionData>())
                {
                    if (t == null) continue;
                    var to = layer.states.FirstOrDefault(x => x.name == t.to);
                    if (to == null) { Warn($"transition to unknown state '{t.to}'"); continue; }
                    bool fromAny = t.from == "Any State";
                    var from = fromAny ? null : layer.states.FirstOrDefault(x => x.name == t.from);
                    if (!fromAny && from == null) { Warn($"transition from unknown state '{t.from}' (use \"Any State\" for any state)"); continue; }
                    var conditions = new List<ConditionDef>();
                    bool ok = true;
                    foreach (var c in t.conditions ?? new List<AnimatorConditionData>())
                    {
                        if (c == null) continue;
                        int index = def.ParameterIndex(Animator.StringToHash(c.parameter ?? ""));
                        if (index < 0) { Warn($"transition {t.from} -> {t.to}: no parameter '{c.parameter}'"); ok = false; break; }
                        if (!Enum.TryParse(c.mode ?? "If", true, out ConditionMode mode)) { Warn($"transition {t.from} -> {t.to}: unknown condition mode '{c.mode}'"); ok = false; break; }
                        conditions.Add(new ConditionDef { parameter = index, mode = mode, threshold = c.threshold });
                    }
                    if (!ok) continue;
                    if (conditions.Count == 0 && !t.hasExitTime) { Warn($"transition {t.from} -> {t.to} has neither conditions nor exit time and is ignored"); continue; }
                    var transition = new TransitionDef
                    {
                        to = to, conditions = conditions.ToArray(), hasExitTime = t.hasExitTime, exitTime = t.exitTime,
                        duration = Mathf.Max(0f, t.duration), fixedDuration = t.fixedDuration, offset = t.offset,
                        canTransitionToSelf = t.canTransitionToSelf,
                    };
                    if (fromAny) any.Add(transition);
                    else
                    {
                        if (!fromState.TryGetValue(from, out var list)) fromState[from] = list = new List<TransitionDef>();
                        list.Add(transition);
                    }
                }
                layer.anyState = any.ToArray();
                foreach (var pair in fromState) pair.Key.transitions = pair.Value.ToArray();
                layers.Add(layer);
            }
            def.layers = layers.ToArray();
            return def;
        }

        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        /// <summary>A type by its full name (or, failing that, its plain name) in any loaded assembly.</summary>
        static Type FindType(string name)
        {
            if (typeCache.TryGetValue(name, out var hit)) return hit;
            Type found = null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                found = assembly.GetType(name, false);
                if (found != null) break;
            }
            if (found == null)
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                    found = types.FirstOrDefault(x => x.Name == name && typeof(StateMachineBehaviour).IsAssignableFrom(x));
                    if (found != null) break;
                }
            return typeCache[name] = found;
        }
    }
}
