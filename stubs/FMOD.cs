// Stand-in for FMOD's Unity integration: event references and one-shot sounds, kept in a list of what was played.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FMODUnity
{
    public struct EventReference : IEquatable<EventReference>
    {
        public Guid Guid;
        public string Path;

        /// <summary>An event reference by its path; the same path always gives the same Guid.</summary>
        public static EventReference Find(string path)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new EventReference { Path = path, Guid = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(path ?? ""))) };
        }
        public bool Equals(EventReference other) => Guid == other.Guid;
        public override bool Equals(object obj) => obj is EventReference e && Equals(e);
        public override int GetHashCode() => Guid.GetHashCode();
        public override string ToString() => Path ?? Guid.ToString();
    }

    public readonly struct PlayedSound
    {
        public readonly EventReference Event;
        public readonly Vector3 Position;
        public readonly double Time;
        public PlayedSound(EventReference e, Vector3 p, double t) { Event = e; Position = p; Time = t; }
        public override string ToString() => Event + " at " + Position;
    }

    public static class RuntimeManager
    {
        /// <summary>Every one-shot played, in order.</summary>
        public static readonly List<PlayedSound> Played = new List<PlayedSound>();

        public static void PlayOneShot(EventReference eventReference, Vector3 position = default)
            => Played.Add(new PlayedSound(eventReference, position, UnityEngine.Time.timeAsDouble));
        public static void PlayOneShot(string path, Vector3 position = default) => PlayOneShot(EventReference.Find(path), position);
    }
}
