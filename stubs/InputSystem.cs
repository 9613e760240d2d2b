// Stand-in for Unity's Input System: action assets built from JSON, maps, actions, bindings and overrides; the host presses and releases actions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding
    {
        public string name;
        public Guid id;
        public string path;
        /// <summary>Null means no override; an empty string switches the binding off.</summary>
        public string overridePath;
        public string groups;
        public string action;
        public string interactions;
        public string processors;
        public bool isComposite;
        public bool isPartOfComposite;
        public string effectivePath => overridePath ?? path;
        public override string ToString() => (action ?? "") + ":" + effectivePath;
    }

    public sealed class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        readonly List<InputActionMap> maps = new List<InputActionMap>();
        public IReadOnlyList<InputActionMap> actionMaps => maps;
        public bool enabled => maps.Any(m => m.enabled);
        /// <summary>The JSON this asset was built from, as passed to FromJson.</summary>
        public string sourceJson { get; private set; }

        /// <summary>Builds maps, actions and bindings from the asset JSON ({"name", "maps": [{"name", "id", "actions": [...], "bindings": [...]}]}).</summary>
        public static InputActionAsset FromJson(string json)
        {
            var root = MiniJson.Parse(json) as Dictionary<string, object> ?? throw new ArgumentException("Input action asset JSON must be an object.");
            var asset = CreateInstance<InputActionAsset>();
            asset.sourceJson = json;
            asset.name = MiniJson.Str(root, "name") ?? "";
            // Only the asset name and its maps are read here; any "controlSchemes" in the JSON are
            // skipped, whereas Unity's FromJson also loads them into the asset's control schemes.
            if (root.TryGetValue("maps", out var ms) && ms is List<object> list)
                foreach (var m in list.OfType<Dictionary<string, object>>())
                    asset.maps.Add(InputActionMap.FromJson(m, asset));
            return asset;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var map = maps.FirstOrDefault(m => m.Matches(nameOrId));
            if (map == null && throwIfNotFound) throw new ArgumentException("Cannot find action map '" + nameOrId + "' in '" + name + "'");
            return map;
        }

        /// <summary>Finds "Map/Action", an action name (first map that has it) or an action id.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction action = null;
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            if (slash > 0) action = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else if (actionNameOrId != null) action = maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (action == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in '" + name + "'");
            return action;
        }

        public void Enable() { foreach (var m in maps) m.Enable(); }
        public void Disable() { foreach (var m in maps) m.Disable(); }
        public IEnumerator<InputAction> GetEnumerator() => maps.SelectMany(m => m.actions).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class InputActionMap : IEnumerable<InputAction>
    {
        internal readonly List<InputAction> actionList = new List<InputAction>();
        internal readonly List<InputBinding> bindingList = new List<InputBinding>();
        public string name { get; }
        public Guid id { get; }
        public InputActionAsset asset { get; }
        public IReadOnlyList<InputAction> actions => actionList;
        public IReadOnlyList<InputBinding> bindings => bindingList;
        public bool enabled => actionList.Any(a => a.enabled);

        public InputActionMap(string name = null) { this.name = name ?? ""; id = Guid.NewGuid(); }
        InputActionMap(string name, Guid id, InputActionAsset asset) { this.name = name; this.id = id; this.asset = asset; }

        internal static InputActionMap FromJson(Dictionary<string, object> json, InputActionAsset asset)
        {
            var map = new InputActionMap(MiniJson.Str(json, "name") ?? "", MiniJson.Id(json), asset);
            foreach (var a in MiniJson.Objects(json, "actions"))
            {
                var action = new InputAction(MiniJson.Str(a, "name"),
                    Enum.TryParse(MiniJson.Str(a, "type"), true, out InputActionType t) ? t : InputActionType.Value, null, MiniJson.Str(a, "interactions"), MiniJson.Str(a, "processors"), MiniJson.Str(a, "expectedControlType"))
                { map = map, id = MiniJson.Id(a) };
                map.actionList.Add(action);
            }
            foreach (var b in MiniJson.Objects(json, "bindings"))
                map.bindingList.Add(new InputBinding
                {
                    name = MiniJson.Str(b, "name") ?? "", id = MiniJson.Id(b), path = MiniJson.Str(b, "path") ?? "",
                    groups = MiniJson.Str(b, "groups") ?? "", action = MiniJson.Str(b, "action") ?? "",
                    interactions = MiniJson.Str(b, "interactions") ?? "", processors = MiniJson.Str(b, "processors") ?? "",
                    isComposite = b.TryGetValue("isComposite", out var c) && c is bool cb && cb,
                    isPartOfComposite = b.TryGetValue("isPartOfComposite", out var p) && p is bool pb && pb,
                });
            return map;
        }

        internal bool Matches(string nameOrId) => nameOrId != null && (string.Equals(name, nameOrId, StringComparison.OrdinalIgnoreCase)
            || (Guid.TryParse(nameOrId.Trim('{', '}'), out var g) && g == id));

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var action = actionList.FirstOrDefault(a => a.Matches(actionNameOrId));
            if (action == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + name + "'");
            return action;
        }

        public void Enable() { foreach (var a in actionList) a.Enable(); }
        public void Disable() { foreach (var a in actionList) a.Disable(); }
        public IEnumerator<InputAction> GetEnumerator() => actionList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// An action. Press/Release/SetValue stand for the bound control changing: while enabled they move the phase and raise
    /// started/performed/canceled with CallbackContext.time (default InputState.currentTime); ReadValue and IsPressed read it.
    /// </summary>
    public sealed class InputAction
    {
        internal InputActionMap map;
        readonly List<InputBinding> ownBindings = new List<InputBinding>();
        object value;
        double startTime;
        int performFrame = -1;

        public string name { get; }
        public Guid id { get; internal set; } = Guid.NewGuid();
        public InputActionType type { get; }
        public string expectedControlType { get; }
        public string interactions { get; }
        public string processors { get; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public bool triggered => enabled && performFrame == Time.frameCount;

        public event Action<CallbackContext> started, performed, canceled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name ?? ""; this.type = type; this.interactions = interactions ?? ""; this.processors = processors ?? "";
            this.expectedControlType = expectedControlType ?? (type == InputActionType.Button ? "Button" : "");
            if (binding != null) ownBindings.Add(new InputBinding { id = Guid.NewGuid(), path = binding, action = this.name, name = "", groups = "" });
        }

        internal bool Matches(string nameOrId) => nameOrId != null && (string.Equals(name, nameOrId, StringComparison.OrdinalIgnoreCase)
            || (Guid.TryParse(nameOrId.Trim('{', '}'), out var g) && g == id));

        internal List<InputBinding> BindingStore => map != null ? map.bindingList : ownBindings;
        internal bool Owns(InputBinding b) => string.Equals(b.action, name, StringComparison.OrdinalIgnoreCase)
            || (Guid.TryParse(b.action?.Trim('{', '}'), out var g) && g == id);
        internal List<int> BindingIndices()
        {
            var store = BindingStore; var list = new List<int>();
            for (int i = 0; i < store.Count; i++) if (map == null || Owns(store[i])) list.Add(i);
            return list;
        }
        public IReadOnlyList<InputBinding> bindings { get { var s = BindingStore; return BindingIndices().Select(i => s[i]).ToList(); } }

        public void Enable()
        {
            if (enabled) return;
            // Enabling raises no events, even when a value was set while the action was disabled.
            // Unity instead runs an initial state check for Value actions on enable, which can
            // start and perform them at once.
            enabled = true; phase = InputActionPhase.Waiting;
        }

        /// <summary>Disabling an action in progress cancels it.</summary>
        public void Disable()
        {
            if (!enabled) return;
            if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed)
                Raise(canceled, InputActionPhase.Canceled, InputState.currentTime);
            enabled = false; phase = InputActionPhase.Disabled;
        }

        public TValue ReadValue<TValue>() where TValue : struct => enabled ? Convert<TValue>(value) : default;
        public bool IsPressed() => enabled && Magnitude(value) >= 0.5f;

        /// <summary>The bound button goes down (value 1).</summary>
        public void Press(double? time = null) => SetValue(1f, time);
        /// <summary>The bound button comes up (value 0).</summary>
        public void Release(double? time = null) => SetValue(0f, time);

        /// <summary>The bound control takes this value (a float, a Vector2 ...); zero magnitude means released.</summary>
        public void SetValue<TValue>(TValue newValue, double? time = null)
        {
            // No device or binding feeds the value here; only Press, Release and SetValue change
            // it. Bindings and their overrides therefore never affect what the action reads,
            // unlike Unity, where an enabled action follows its bound controls.
            double t = time ?? InputState.currentTime;
            float after = Magnitude(newValue);
            bool changed = !Equals(value, newValue);
            value = newValue;
            if (!enabled || !changed) return;
            if (type == InputActionType.PassThrough) { Raise(performed, InputActionPhase.Performed, t); return; }
            bool wasActive = phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
            // Interactions and processors are stored but never applied, so crossing the threshold
            // starts and performs in the same call. In Unity a Hold interaction performs only
            // after its duration, and processors alter the value that is read.
            bool active = type == InputActionType.Button ? after >= 0.5f : after > 0f;
            if (!wasActive && active)
            {
                startTime = t;
                Raise(started, InputActionPhase.Started, t);
                Raise(performed, InputActionPhase.Performed, t);
            }
            else if (wasActive && active && type == InputActionType.Value) Raise(performed, InputActionPhase.Performed, t);
            else if (wasActive && !active) { Raise(canceled, InputActionPhase.Canceled, t); phase = InputActionPhase.Waiting; }
        }

        void Raise(Action<CallbackContext> handlers, InputActionPhase p, double t)
        {
            phase = p;
            if (p == InputActionPhase.Performed) performFrame = Time.frameCount;
            handlers?.Invoke(new CallbackContext(this, p, t, startTime, value));
        }

        static float Magnitude(object v)
        {
            switch (v)
            {
                case null: return 0f;
                case bool b: return b ? 1f : 0f;
                case Vector2 v2: return v2.magnitude;
                case Vector3 v3: return v3.magnitude;
                case IConvertible c: return Math.Abs(System.Convert.ToSingle(c, CultureInfo.InvariantCulture));
                default: return 1f;
            }
        }

        internal static TValue Convert<TValue>(object v) where TValue : struct
        {
            if (v == null) return default;
            if (v is TValue same) return same;
            object r = null;
            // Reading float, bool or double from another held type gives its magnitude here: a
            // Vector2 (3, 4) read as float gives 5, and read as bool gives true. Unity's ReadValue
            // throws when the requested type does not match the control's value type.
            if (typeof(TValue) == typeof(float)) r = Magnitude(v);
            else if (typeof(TValue) == typeof(bool)) r = Magnitude(v) >= 0.5f;
            else if (typeof(TValue) == typeof(double)) r = (double)Magnitude(v);
            else if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(TValue))) r = System.Convert.ChangeType(v, typeof(TValue), CultureInfo.InvariantCulture);
            if (r == null) throw new InvalidOperationException("Cannot read value of type " + typeof(TValue).Name + " from a control holding " + v.GetType().Name);
            return (TValue)r;
        }

        public override string ToString() => (map != null ? map.name + "/" : "") + name;

        public struct CallbackContext
        {
            readonly object value;
            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public double time { get; }
            public double startTime { get; }
            public double duration => time - startTime;
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            internal CallbackContext(InputAction action, InputActionPhase phase, double time, double startTime, object value)
            { this.action = action; this.phase = phase; this.time = time; this.startTime = startTime; this.value = value; }
            public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(value);
            public override string ToString() => action + " " + phase + " @" + time;
        }
    }

    /// <summary>Binding overrides loaded from their JSON form {"bindings":[{"action":"Map/Action","id","path","interactions","processors"}]}.</summary>
    public static class InputActionRebindingExtensions
    {
        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            var store = action.BindingStore;
            foreach (int i in action.BindingIndices()) { var b = store[i]; b.overridePath = null; store[i] = b; }
        }
        public static void RemoveAllBindingOverrides(this InputActionAsset asset) { foreach (var a in asset) a.RemoveAllBindingOverrides(); }

        /// <summary>Applies overrides by binding id (entries for unknown ids are skipped).</summary>
        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool removeExisting = true)
        {
            if (removeExisting) asset.RemoveAllBindingOverrides();
            if (!(MiniJson.Parse(json) is Dictionary<string, object> root)) return;
            foreach (var entry in MiniJson.Objects(root, "bindings"))
            {
                var id = MiniJson.Id(entry);
                foreach (var map in asset.actionMaps)
                    for (int i = 0; i < map.bindingList.Count; i++)
                        if (map.bindingList[i].id == id) { var b = map.bindingList[i]; b.overridePath = MiniJson.Str(entry, "path"); map.bindingList[i] = b; }
            }
        }
    }

    /// <summary>A small JSON reader: objects become dictionaries, arrays lists, numbers doubles.</summary>
    internal static class MiniJson
    {
        public static object Parse(string text) { int i = 0; var v = Value(text, ref i); Skip(text, ref i); if (i != text.Length) throw Error(i); return v; }

        public static string Str(Dictionary<string, object> o, string key) => o.TryGetValue(key, out var v) ? v as string ?? (v is bool b ? (b ? "true" : "false") : v?.ToString()) : null;
        public static Guid Id(Dictionary<string, object> o) => Guid.TryParse((Str(o, "id") ?? "").Trim('{', '}'), out var g) ? g : Guid.NewGuid();
        public static IEnumerable<Dictionary<string, object>> Objects(Dictionary<string, object> o, string key)
            => o.TryGetValue(key, out var v) && v is List<object> l ? l.OfType<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();

        static Exception Error(int i) => new FormatException("Invalid JSON at " + i);
        static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw Error(i);
            char c = s[i];
            if (c == '{')
            {
                var o = new Dictionary<string, object>(); i++;
                Skip(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return o; }
                while (true)
                {
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Error(i);
                    string k = String(s, ref i);
                    Skip(s, ref i);
                    if (i >= s.Length || s[i++] != ':') throw Error(i);
                    o[k] = Value(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return o; }
                    throw Error(i);
                }
            }
            if (c == '[')
            {
                var l = new List<object>(); i++;
                Skip(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw Error(i);
                }
            }
            if (c == '"') return String(s, ref i);
            if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i) throw Error(i);
            return double.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
        }

        static string String(string s, ref int i)
        {
            var b = new StringBuilder(); i++;
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { b.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u': b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                    default: b.Append(e); break;
                }
            }
            if (i >= s.Length) throw Error(i);
            i++;
            return b.ToString();
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        /// <summary>
        /// Once set, the clock stays at that value until it is set again, so event times do not
        /// advance by themselves. Unity's InputState.currentTime has no setter and moves with the
        /// input runtime.
        /// </summary>
        static double? setTime;
        /// <summary>The input clock: what the host set, else Time.realtimeSinceStartupAsDouble. Action events without a time use it.</summary>
        public static double currentTime { get => setTime ?? Time.realtimeSinceStartupAsDouble; set => setTime = value; }
    }
}
