/*
 * Builds a hidden copy of the skeleton chains that lead from the animator root to the chest and
 * both toes, and drives that copy with the prone clip through a manually evaluated playable graph.
 * Apply copies the sampled local poses onto the live bones at or below the hip, saving their
 * previous pose first. Restore puts that pose back, and Dispose restores before destroying the
 * graph and the copy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace SourceGolf;
/// <summary>
/// Samples the game's full-body prone animation without writing the live animator.
/// The sampler mirrors the model hierarchy for local-space clip poses but has no renderer and is
/// evaluated manually.
/// </summary>
internal sealed class SlideBodyPose {
	private readonly GameObject sampler;
	private readonly List<Bone> bones = [];
	private PlayableGraph graph;
	private AnimationClipPlayable animation;
	private bool applied;
	private sealed class Bone {
		internal Transform Live, Sample;
		internal Vector3 Position;
		internal Quaternion Rotation;
	}

	internal SlideBodyPose(Animator animator, PlayerInfo info, AnimationClip prone) {
		sampler = new("SourceGolf.SlidePose");
		sampler.hideFlags = HideFlags.HideAndDontSave;
		// Seeding the root mapping ends the recursion at the animator, so every mirrored chain
		// hangs under the sampler.
		var hierarchy = new Dictionary<Transform, Transform> {
			[animator.transform] = sampler.transform
		};
		Mirror(info.ChestBone);
		Mirror(info.LeftToeBone);
		Mirror(info.RightToeBone);
		var sampled = sampler.AddComponent<Animator>();
		sampled.fireEvents = false;
		// AlwaysAnimate keeps the sampler, which has no renderer, from being culled.
		sampled.cullingMode = AnimatorCullingMode.AlwaysAnimate;
		graph = PlayableGraph.Create("SourceGolf slide body");
		graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
		animation = AnimationClipPlayable.Create(graph, prone);
		AnimationPlayableOutput.Create(graph, "Prone", sampled)
			.SetSourcePlayable(animation);
		graph.Play();

		// Creates parents before children, mirrors a bone only once when chains share it, and
		// returns null for bones outside the animator.
		Transform Mirror(Transform live) {
			if (!live || !live.IsChildOf(animator.transform)) return null;
			if (hierarchy.TryGetValue(live, out var mirrored)) return mirrored;
			var mirrorParent = Mirror(live.parent);
			var node = new GameObject(live.name).transform;
			node.SetParent(mirrorParent, false);
			node.SetLocalPositionAndRotation(live.localPosition, live.localRotation);
			node.localScale = live.localScale;
			hierarchy.Add(live, node);
			// Only bones at or below the hip are written back; the chain above exists so the
			// clip's local-space poses resolve correctly.
			if (live.IsChildOf(info.HipBone))
				bones.Add(new() { Live = live, Sample = node });
			return node;
		}
	}

	/// <summary>Samples the clip at the given normalized time and writes the pose onto the live bones, remembering their previous pose.</summary>
	internal void Apply(AnimationClip prone, float normalizedTime) {
		// Time wraps into one loop, so 1.25 samples a quarter of the clip length.
		animation.SetTime(Mathf.Repeat(normalizedTime, 1f) * prone.length);
		graph.Evaluate();
		foreach (var bone in bones) {
			// Calling Apply again before Restore saves the previously applied pose as the one to
			// restore.
			bone.Position = bone.Live.localPosition;
			bone.Rotation = bone.Live.localRotation;
			bone.Live.SetLocalPositionAndRotation(
				bone.Sample.localPosition, bone.Sample.localRotation);
		}
		applied = true;
	}

	/// <summary>Undo overwrites that are still on the live bones.</summary>
	internal void Restore() {
		if (!applied) return;
		foreach (var bone in bones) {
			if (!bone.Live) continue;
			// Only bones still holding the sampled pose (exact position, rotation within 0.05
			// degrees) are reverted, so a newer pose written since Apply is kept.
			if (bone.Live.localPosition == bone.Sample.localPosition)
				bone.Live.localPosition = bone.Position;
			if (Quaternion.Angle(bone.Live.localRotation, bone.Sample.localRotation) < .05f)
				bone.Live.localRotation = bone.Rotation;
		}
		applied = false;
	}

	internal void Dispose() {
		// Restore runs first because it reads the mirrored transforms, which destroying the
		// sampler removes.
		Restore();
		if (graph.IsValid()) graph.Destroy();
		Object.Destroy(sampler);
	}
}
