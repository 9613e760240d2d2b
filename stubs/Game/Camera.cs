// Stand-in for the game's camera modules (orbit and first person) and the controller that runs the current one.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public abstract class CameraModule
{
    protected float axisSensitivity = 1f;
    public float Yaw, Pitch;
    // Pose the module computed in its last update; the controller puts the camera there.
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public abstract CameraModuleType Type { get; }

    public float AxisSensitivity { get => axisSensitivity; set => axisSensitivity = value; }
    public void SetYaw(float yaw) => Yaw = Mathf.Repeat(yaw, 360f);

    // Turns by the look input: x is yaw, y is pitch (inverted when the settings ask).
    public virtual void Rotate(Vector2 axis)
    {
        Yaw = Mathf.Repeat(Yaw + axis.x * axisSensitivity, 360f);
        float invert = GameSettings.All.General.InvertMouseY ? -1f : 1f;
        Pitch = Mathf.Clamp(Pitch - axis.y * axisSensitivity * invert, -80f, 80f);
    }

    public abstract void UpdateModule();
}

public class OrbitCameraModule : CameraModule
{
    bool yawLockedToSubjectForward;
    public Transform Subject;
    public float Distance = 5f, TrackedPointHeight = 1.5f;
    public override CameraModuleType Type => CameraModuleType.Orbit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Rotate(Vector2 axis) => base.Rotate(axis);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCurrentTargetTrackedPoint() => Subject ? Subject.position + Vector3.up * TrackedPointHeight * Subject.lossyScale.y : Vector3.zero;

    public override void UpdateModule()
    {
        if (yawLockedToSubjectForward && Subject) Yaw = Subject.eulerAngles.y;
        rotation = Quaternion.Euler(Pitch, Yaw, 0f);
        position = GetCurrentTargetTrackedPoint() - rotation * Vector3.forward * Distance;
    }
}

public class FirstPersonCameraModule : CameraModule
{
    public Transform Viewer;
    public float EyeHeight = 1.6f;
    public override CameraModuleType Type => CameraModuleType.FirstPerson;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Rotate(Vector2 axis) => base.Rotate(axis);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateModule()
    {
        rotation = Quaternion.Euler(Pitch, Yaw, 0f);
        position = Viewer ? Viewer.position + Vector3.up * EyeHeight * Viewer.lossyScale.y : Vector3.zero;
    }
}

public static class CameraModuleController
{
    static readonly List<CameraModule> modules = new List<CameraModule>();
    static double transitionEndsAt = double.NegativeInfinity;

    public static CameraModule CurrentModule { get; private set; }
    public static CameraModuleType CurrentModuleType => CurrentModule?.Type ?? CameraModuleType.None;
    public static bool IsTransitioning => Time.timeAsDouble < transitionEndsAt;

    public static void Register(CameraModule module)
    {
        if (!modules.Contains(module)) modules.Add(module);
        if (CurrentModule == null) CurrentModule = module;
    }

    // Makes the module of that type current; a positive time blends to it, during which the controller is transitioning.
    public static bool SwitchTo(CameraModuleType type, float transitionSeconds = 0f)
    {
        var module = modules.Find(m => m.Type == type);
        if (module == null) return false;
        if (CurrentModule != null) module.SetYaw(CurrentModule.Yaw);
        CurrentModule = module;
        transitionEndsAt = transitionSeconds > 0f ? Time.timeAsDouble + transitionSeconds : double.NegativeInfinity;
        return true;
    }

    public static bool TryGetOrbitModule(out OrbitCameraModule module) => (module = modules.Find(m => m is OrbitCameraModule) as OrbitCameraModule) != null;
    public static bool TryGetFirstPersonModule(out FirstPersonCameraModule module) => (module = modules.Find(m => m is FirstPersonCameraModule) as FirstPersonCameraModule) != null;

    public static void Rotate(Vector2 axis) { if (axis != Vector2.zero) CurrentModule?.Rotate(axis); }

    public static void UpdateCurrent()
    {
        if (CurrentModule == null) return;
        CurrentModule.UpdateModule();
        var camera = GameManager.Camera;
        if (camera) camera.transform.SetPositionAndRotation(CurrentModule.position, CurrentModule.rotation);
    }

    public static void Clear()
    {
        modules.Clear();
        CurrentModule = null;
        transitionEndsAt = double.NegativeInfinity;
    }
}
