// Stand-in for Unity's animation: AnimationClip with transform curves, Animator, controllers, override controllers, playables.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }


    // Curves keyed by transform path and property ("localPosition.x", "localRotation.w", "localScale.y" ...).
    public class AnimationClip : Object
    {
        internal readonly Dictionary<(string path, string prop), AnimationCurve> curves = new Dictionary<(string, string), AnimationCurve>();
        float len = -1;
        /// <summary>
        /// The length can be set by hand here; otherwise it is the latest last-key time over all
        /// curves, or 0 with none. In Unity it is read-only and comes from the clip.
        /// </summary>
        public float length { get => len >= 0 ? len : curves.Values.Select(c => c.length > 0 ? c[c.length - 1].time : 0).DefaultIfEmpty(0).Max(); set => len = value; }
        /// <summary>
        /// The type argument is ignored, so curves are keyed only by path and property name; Unity
        /// uses the type to choose the component a curve binds to.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            if (curve == null) curves.Remove((relativePath, propertyName)); else curves[(relativePath, propertyName)] = curve;
        }
        // Writes the clip's pose at the given time onto the hierarchy under root.
        public void SampleAnimation(GameObject root, float time)
        {
            // Only local position, rotation, Euler angles and scale are written, and paths not
            // found are skipped; Unity samples every property the clip animates.
            foreach (var g in curves.GroupBy(k => k.Key.path))
            {
                var t = g.Key == "" ? root.transform : root.transform.Find(g.Key);
                if (t == null) continue;
                Vector3 p = t.localPosition, s = t.localScale; var q = t.localRotation; var e = t.localEulerAngles;
                bool rot = false, eul = false;
                foreach (var kv in g)
                {
                    float v = kv.Value.Evaluate(time);
                    var parts = kv.Key.prop.Split('.');
                    if (parts.Length != 2) continue;
                    int i = "xyzw".IndexOf(parts[1][0]);
                    switch (parts[0])
                    {
                        case "localPosition": case "m_LocalPosition": p[i] = v; break;
                        case "localScale": case "m_LocalScale": s[i] = v; break;
                        case "localRotation": case "m_LocalRotation": rot = true; if (i == 0) q.x = v; else if (i == 1) q.y = v; else if (i == 2) q.z = v; else q.w = v; break;
                        case "localEulerAngles": case "localEulerAnglesRaw": eul = true; e[i] = v; break;
                    }
                }
                t.localPosition = p; t.localScale = s;
                if (rot) t.localRotation = q.normalized; else if (eul) t.localRotation = Quaternion.Euler(e);
            }
        }
    }

    public class RuntimeAnimatorController : Object
    {
        AnimationClip[] clips = new AnimationClip[0];
        public virtual AnimationClip[] animationClips { get => clips; set => clips = value ?? new AnimationClip[0]; }
        // Full state paths ("Base Layer.Idle") of the controller's state machines.
        public List<string> statePaths { get; set; } = new List<string>();
        internal virtual bool Has(int hash) => statePaths.Any(p => Animator.StringToHash(p) == hash || Animator.StringToHash(p.Substring(p.LastIndexOf('.') + 1)) == hash);
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<AnimationClip, AnimationClip> map = new Dictionary<AnimationClip, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        AnimationClip[] Originals => runtimeAnimatorController ? runtimeAnimatorController.animationClips : new AnimationClip[0];
        public override AnimationClip[] animationClips
        {
            get => Originals.Select(c => map.TryGetValue(c, out var o) && o ? o : c).ToArray();
            set { }
        }
        public int overridesCount => Originals.Length;
        internal override bool Has(int hash) => runtimeAnimatorController && runtimeAnimatorController.Has(hash);
        public AnimationClip this[AnimationClip original]
        {
            get => original != null && map.TryGetValue(original, out var o) ? o : null;
            set { if (original == null) return; if (value) map[original] = value; else map.Remove(original); }
        }
        public AnimationClip this[string name]
        {
            get { var c = Originals.FirstOrDefault(x => x.name == name); return c ? this[c] : null; }
            set { var c = Originals.FirstOrDefault(x => x.name == name); if (c) this[c] = value; }
        }
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (var c in Originals) overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, this[c]));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (var kv in overrides) this[kv.Key] = kv.Value;
        }
    }


    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
    }

    // Keeps controller, parameters and played states; state time runs with the Time clock.
    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        readonly Dictionary<int, (int state, double start, float offset)> states = new Dictionary<int, (int, double, float)>();
        RuntimeAnimatorController controller;
        public RuntimeAnimatorController runtimeAnimatorController { get => controller; set { controller = value; states.Clear(); } }
        public float speed { get; set; } = 1f;
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isInitialized => controller && isActiveAndEnabled;
        /// <summary>
        /// This is settable by hand; Unity's layerCount is read-only and follows the controller's
        /// layers.
        /// </summary>
        public int layerCount { get; set; } = 1;
        // State length (seconds) used to turn time into normalizedTime.
        public float stateLength { get; set; } = 1f;

        public static int StringToHash(string name)
        {
            uint h = 0xFFFFFFFF;
            foreach (char ch in name ?? "") { h ^= ch; for (int k = 0; k < 8; k++) h = (h >> 1) ^ (0xEDB88320 & (uint)-(int)(h & 1)); }
            return (int)~h;
        }

        T Get<T>(int id, T def) => parameters.TryGetValue(id, out var v) && v is T t ? t : def;
        public float GetFloat(int id) => Get(id, 0f);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        /// <summary>
        /// Any id is stored whether or not the controller defines it, and no state machine reads
        /// these values; Unity only sets parameters the controller has.
        /// </summary>
        public void SetFloat(int id, float v) => parameters[id] = v;
        public void SetFloat(string name, float v) => SetFloat(StringToHash(name), v);
        public int GetInteger(int id) => Get(id, 0);
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public void SetInteger(int id, int v) => parameters[id] = v;
        public void SetInteger(string name, int v) => SetInteger(StringToHash(name), v);
        public bool GetBool(int id) => Get(id, false);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetBool(int id, bool v) => parameters[id] = v;
        public void SetBool(string name, bool v) => SetBool(StringToHash(name), v);
        /// <summary>
        /// The trigger stays true until it is set otherwise; Unity resets a trigger when a
        /// transition consumes it.
        /// </summary>
        public void SetTrigger(int id) => parameters[id] = true;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => states[Math.Max(0, layer)] = (stateNameHash, Time.timeAsDouble, float.IsNegativeInfinity(normalizedTime) ? 0 : normalizedTime);
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            states.TryGetValue(layer, out var s);
            float t = s.offset + (float)(Time.timeAsDouble - s.start) * speed / Math.Max(stateLength, 1e-6f);
            // Both hashes are the value given to Play, and time runs from the Time clock and
            // stateLength rather than a clip; in Unity the full-path and short-name hashes differ.
            return new AnimatorStateInfo { fullPathHash = s.state, shortNameHash = s.state, normalizedTime = s.state == 0 && s.start == 0 ? 0 : t, length = stateLength, speed = speed };
        }
        public bool HasState(int layer, int stateID) => controller && layer >= 0 && layer < layerCount && controller.Has(stateID);
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    internal sealed class GraphData
    {
        internal string name; internal bool valid = true, playing; internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        internal readonly List<OutputData> outputs = new List<OutputData>();
        internal readonly List<ClipData> clips = new List<ClipData>();
    }
    internal sealed class OutputData { internal Animator target; internal ClipData source; }
    internal sealed class ClipData { internal AnimationClip clip; internal double time; internal double speed = 1; internal bool valid = true; }

    public struct PlayableGraph
    {
        internal GraphData d;
        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph { d = new GraphData { name = name } };
        public bool IsValid() => d != null && d.valid;
        public void SetTimeUpdateMode(DirectorUpdateMode m) => d.mode = m;
        public void Play() => d.playing = true;
        public void Stop() => d.playing = false;
        // Advances every clip by dt and writes the sampled poses onto the output animators' hierarchies.
        public void Evaluate(float deltaTime = 0)
        {
            // Clips advance only through this call, whatever the playing flag or update mode; in
            // Unity a playing graph in GameTime mode updates each frame.
            foreach (var c in d.clips) c.time += deltaTime * c.speed;
            foreach (var o in d.outputs)
                if (o.target && o.source != null && o.source.valid && o.source.clip)
                    o.source.clip.SampleAnimation(o.target.gameObject, (float)o.source.time);
        }
        public void Destroy() { if (d == null) return; d.valid = false; d.playing = false; foreach (var c in d.clips) c.valid = false; d.outputs.Clear(); }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable
    {
        internal ClipData d;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var c = new ClipData { clip = clip }; graph.d.clips.Add(c);
            return new AnimationClipPlayable { d = c };
        }
        public bool IsValid() => d != null && d.valid;
        public void SetTime(double t) => d.time = t;
        public void Destroy() { if (d != null) d.valid = false; }
    }

    public struct AnimationPlayableOutput
    {
        internal OutputData d;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var o = new OutputData { target = target };
            graph.d.outputs.Add(o);
            return new AnimationPlayableOutput { d = o };
        }
        public void SetSourcePlayable(AnimationClipPlayable p) => d.source = p.d;
    }
}
