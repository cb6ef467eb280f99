// Stand-in for the Input System package's actions: an InputActionAsset read from the project's
// .inputactions file (Unity's JSON), its maps, actions and bindings, read against the stand-in keyboard and
// mouse; binding overrides and their JSON; InputSystem.actions (the project-wide asset, enabled at start);
// InputControlPath's readable names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        /// <summary>Where the project-wide actions live in Resources.</summary>
        internal const string ProjectWideActionsPath = "InputSystem_Actions";
        static InputActionAsset projectWide;

        public static InputActionAsset actions
        {
            get
            {
                if (projectWide == null)
                {
                    projectWide = Resources.Load<InputActionAsset>(ProjectWideActionsPath);
                    projectWide?.Enable();
                }
                return projectWide;
            }
        }

        internal static void Reset() => projectWide = null;
    }

    public struct InputBinding
    {
        public string id { get; set; }
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> maps = new List<InputActionMap>();

        public void Enable() { foreach (var m in maps) m.Enable(); }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var map = maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (map == null && throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'");
            return map;
        }

        /// <summary>"Map/Action", or an action name looked up in every map.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found;
            int slash = actionNameOrId.IndexOf('/');
            if (slash >= 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else found = maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (found == null && throwIfNotFound) throw new ArgumentException($"Cannot find action '{actionNameOrId}' in '{name}'");
            return found;
        }

        /// <summary>Reads Unity's .inputactions JSON.</summary>
        internal static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
            JsonElement root = doc.RootElement;
            asset.name = Str(root, "name");
            foreach (var m in root.GetProperty("maps").EnumerateArray())
            {
                var map = new InputActionMap(Str(m, "name"));
                foreach (var a in m.GetProperty("actions").EnumerateArray())
                    map.actionList.Add(new InputAction(Str(a, "name"), map));
                foreach (var b in m.GetProperty("bindings").EnumerateArray())
                {
                    var binding = new InputBinding
                    {
                        id = Str(b, "id"), name = Str(b, "name"), path = Str(b, "path"), groups = Str(b, "groups"),
                        action = Str(b, "action"),
                        isComposite = b.TryGetProperty("isComposite", out var c) && c.GetBoolean(),
                        isPartOfComposite = b.TryGetProperty("isPartOfComposite", out var p) && p.GetBoolean(),
                    };
                    // A binding whose action is not found is dropped here, while Unity keeps it in
                    // the map's own bindings list; interactions and processors in the JSON are not
                    // read at all.
                    map.FindAction(binding.action)?.bindingList.Add(binding);
                }
                asset.maps.Add(map);
            }
            return asset;
        }

        static string Str(JsonElement e, string property) => e.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

        internal IEnumerable<InputAction> AllActions => maps.SelectMany(m => m.actionList);
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> actionList = new List<InputAction>();

        internal InputActionMap(string name) { this.name = name; }

        public string name { get; }
        public IReadOnlyList<InputAction> actions => actionList;
        public bool enabled => actionList.Any(a => a.enabled);

        public void Enable() { foreach (var a in actionList) a.Enable(); }

        public void Disable() { foreach (var a in actionList) a.Disable(); }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Only names are compared, case-insensitively; Unity's FindAction also accepts an
            // action's ID and a "Map/Action" path.
            var found = actionList.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException($"Cannot find action '{actionNameOrId}' in map '{name}'");
            return found;
        }
    }

    public sealed class InputAction
    {
        internal readonly List<InputBinding> bindingList = new List<InputBinding>();

        internal InputAction(string name, InputActionMap map)
        {
            this.name = name;
            actionMap = map;
        }

        public string name { get; }
        public InputActionMap actionMap { get; }
        public IReadOnlyList<InputBinding> bindings => bindingList;
        public bool enabled { get; private set; }

        public void Enable() => enabled = true;

        public void Disable() => enabled = false;

        /// <summary>The controls bound outside composites, and each composite's parts by part name.</summary>
        IEnumerable<InputControl> Controls()
            => bindingList.Where(b => !b.isComposite && !b.isPartOfComposite).Select(b => Devices.Resolve(b.effectivePath)).Where(c => c != null);

        Vector2 CompositeValue()
        {
            var v = Vector2.zero;
            foreach (var b in bindingList)
            {
                if (!b.isPartOfComposite || !(Devices.Resolve(b.effectivePath) is ButtonControl button) || !button.isPressed) continue;
                switch (b.name?.ToLowerInvariant())
                {
                    case "up": v.y += 1f; break;
                    case "down": v.y -= 1f; break;
                    case "left": v.x -= 1f; break;
                    case "right": v.x += 1f; break;
                }
            }
            return v;
        }

        public bool WasPressedThisFrame()
            => enabled && (Controls().OfType<ButtonControl>().Any(b => b.wasPressedThisFrame)
                           || bindingList.Any(b => b.isPartOfComposite && Devices.Resolve(b.effectivePath) is ButtonControl c && c.wasPressedThisFrame));

        public bool IsPressed() => enabled && (Controls().OfType<ButtonControl>().Any(b => b.isPressed) || CompositeValue().sqrMagnitude > 0.25f);

        public T ReadValue<T>() where T : struct
        {
            object value;
            if (typeof(T) == typeof(Vector2))
            {
                // Composite parts are summed with no normalization, so W and D together give (1,
                // 1); Unity's 2D vector composite normalizes by default, giving about (0.71,
                // 0.71).
                Vector2 v = enabled ? CompositeValue() : Vector2.zero;
                if (enabled) foreach (var c in Controls()) if (c is Vector2Control vc) v += vc.ReadValue();
                value = v;
            }
            else if (typeof(T) == typeof(float)) value = enabled && IsPressed() ? 1f : 0f;
            else value = default(T);
            return (T)value;
        }
    }

    public static class InputActionRebindingExtensions
    {
        /// <summary>Listens for the next control pressed and binds it to the binding at <paramref name="bindingIndex"/>.</summary>
        public sealed class RebindingOperation : IDisposable
        {
            readonly InputAction action;
            readonly int bindingIndex;
            readonly List<string> excluded = new List<string>();
            readonly List<string> matching = new List<string>();
            string cancelPath;
            Action<RebindingOperation> onComplete, onCancel;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                this.action = action;
                this.bindingIndex = bindingIndex;
            }

            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }

            public RebindingOperation WithControlsExcluding(string path) { excluded.Add(path); return this; }
            public RebindingOperation WithControlsHavingToMatchPath(string path) { matching.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string path) { cancelPath = path; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { onCancel = callback; return this; }

            public RebindingOperation Start()
            {
                // This stub starts whether or not the action is enabled; Unity throws
                // InvalidOperationException when the action being rebound is enabled.
                started = true;
                Devices.Listen(this);
                return this;
            }

            public void Cancel()
            {
                if (!started || completed || canceled) return;
                canceled = true;
                Devices.StopListening(this);
                onCancel?.Invoke(this);
            }

            public void Dispose() => Devices.StopListening(this);

            static bool Matches(string path, string pattern)
                => path.StartsWith(pattern, StringComparison.OrdinalIgnoreCase)
                   && (path.Length == pattern.Length || path[pattern.Length] == '/');

            /// <summary>Offered each control pressed this frame, in device order; true when it took one.</summary>
            internal bool Offer(string path)
            {
                if (cancelPath != null && string.Equals(path, cancelPath, StringComparison.OrdinalIgnoreCase))
                {
                    Cancel();
                    return true;
                }
                if (excluded.Any(e => Matches(path, e))) return false;
                if (matching.Count > 0 && !matching.Any(m => Matches(path, m))) return false;
                completed = true;
                Devices.StopListening(this);
                action.ApplyBindingOverride(bindingIndex, path);
                onComplete?.Invoke(this);
                return true;
            }
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
            => new RebindingOperation(action, bindingIndex);

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            var b = action.bindingList[bindingIndex];
            b.overridePath = path;
            action.bindingList[bindingIndex] = b;
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) => action.ApplyBindingOverride(bindingIndex, null);

        public static void RemoveAllBindingOverrides(this InputActionAsset asset)
        {
            foreach (var a in asset.AllActions)
                for (int i = 0; i < a.bindingList.Count; i++) a.RemoveBindingOverride(i);
        }

        /// <summary>{"bindings":[{"action":"Map/Action","id":"...","path":"...","interactions":"","processors":""}]}</summary>
        public static string SaveBindingOverridesAsJson(this InputActionAsset asset)
        {
            var list = new List<Dictionary<string, string>>();
            foreach (var a in asset.AllActions)
                foreach (var b in a.bindingList)
                    if (b.overridePath != null)
                        list.Add(new Dictionary<string, string>
                        {
                            ["action"] = a.actionMap.name + "/" + a.name, ["id"] = b.id, ["path"] = b.overridePath,
                            ["interactions"] = "", ["processors"] = "",
                        });
            return JsonSerializer.Serialize(new Dictionary<string, object> { ["bindings"] = list },
                new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool removeExisting = true)
        {
            if (removeExisting) asset.RemoveAllBindingOverrides();
            using var doc = JsonDocument.Parse(json);
            foreach (var o in doc.RootElement.GetProperty("bindings").EnumerateArray())
            {
                string id = o.GetProperty("id").GetString(), path = o.GetProperty("path").GetString();
                foreach (var a in asset.AllActions)
                    for (int i = 0; i < a.bindingList.Count; i++)
                        if (a.bindingList[i].id == id) a.ApplyBindingOverride(i, path);
            }
        }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 2, UseShortNames = 4 }

        /// <summary>"&lt;Keyboard&gt;/leftShift" reads "Left Shift" (or "Left Shift [Keyboard]" with the device).</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            if (string.IsNullOrEmpty(path)) return "";
            if (!TrySplit(path, out string device, out string control)) return path;
            control = Display(control);
            // UseShortNames is ignored here, and names come from splitting the camel-case control
            // name; Unity takes display names and short names from the device layout.
            return (options & HumanReadableStringOptions.OmitDevice) != 0 ? control : control + " [" + device + "]";
        }

        /// <summary>"&lt;Keyboard&gt;/leftShift" as its device ("Keyboard") and control ("leftShift").</summary>
        internal static bool TrySplit(string path, out string device, out string control)
        {
            device = control = null;
            int close = string.IsNullOrEmpty(path) || path[0] != '<' ? -1 : path.IndexOf('>');
            if (close < 0 || close + 2 > path.Length) return false;
            device = path.Substring(1, close - 1);
            control = path.Substring(close + 2);
            return true;
        }

        static string Display(string controlName)
        {
            var words = new List<string>();
            int start = 0;
            for (int i = 1; i <= controlName.Length; i++)
                if (i == controlName.Length || char.IsUpper(controlName[i]))
                {
                    string w = controlName.Substring(start, i - start);
                    words.Add(char.ToUpperInvariant(w[0]) + w.Substring(1));
                    start = i;
                }
            return string.Join(" ", words);
        }
    }
}
