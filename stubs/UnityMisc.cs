// Stand-in for Unity's small types: Color, AnimationCurve, Keyframe, Camera, Canvas, ParticleSystem.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color clear => new Color(0, 0, 0, 0);
        /// <summary>
        /// Components are compared exactly in this stub, while Unity's Color equality goes through
        /// Vector4 and also treats nearly equal colors as equal.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    // Hermite curve over keys, clamped outside the key range.
    public class AnimationCurve
    {
        List<Keyframe> keyList;
        public AnimationCurve(params Keyframe[] keys) { keyList = keys.OrderBy(k => k.time).ToList(); }
        public Keyframe[] keys { get => keyList.ToArray(); set => keyList = value.OrderBy(k => k.time).ToList(); }
        public int length => keyList.Count;
        public Keyframe this[int i] => keyList[i];
        public float Evaluate(float t)
        {
            if (keyList.Count == 0) return 0;
            if (t <= keyList[0].time) return keyList[0].value;
            var last = keyList[keyList.Count - 1];
            if (t >= last.time) return last.value;
            int i = 1; while (keyList[i].time < t) i++;
            Keyframe k0 = keyList[i - 1], k1 = keyList[i];
            float dt = k1.time - k0.time, u = (t - k0.time) / dt, u2 = u * u, u3 = u2 * u;
            return (2 * u3 - 3 * u2 + 1) * k0.value + (u3 - 2 * u2 + u) * dt * k0.outTangent + (-2 * u3 + 3 * u2) * k1.value + (u3 - u2) * dt * k1.inTangent;
        }
    }


    public class Camera : Behaviour
    {
        /// <summary>
        /// When no Camera is tagged MainCamera, this stub falls back to any Camera, while Unity
        /// returns null in that case.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera")) ?? FindObjectOfType<Camera>();
        public float fieldOfView { get; set; } = 60f;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

    // Keeps whether it plays and how often it was started; modules write through to the system.
    public class ParticleSystem : Component
    {
        internal ParticleSystemStopAction stop;
        internal float duration = 1f;
        internal bool loop;
        public bool isPlaying { get; private set; }
        public int playCount { get; private set; }
        public MainModule main => new MainModule(this);
        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            isPlaying = true; playCount++;
            if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Play(false);
            if (!loop) PlayerLoop.Later(duration, () => { if (this) Stop(false); });
        }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren)
        {
            if (!isPlaying) return;
            isPlaying = false;
            if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Stop(false);
            // The stop action runs at once here, while Unity runs it only after the system has
            // stopped and all its particles have died.
            if (stop == ParticleSystemStopAction.Destroy) Destroy(gameObject);
            else if (stop == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public ParticleSystemStopAction stopAction { get => ps.stop; set => ps.stop = value; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
        }
    }
}
