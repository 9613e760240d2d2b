// Stand-in for Unity Localization: localized string references over an in-memory string table, and LocalizeStringEvent.
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Events;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public string TableCollectionName { get; set; }
        public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
        public override string ToString() => TableCollectionName ?? "";
    }

    public struct TableEntryReference
    {
        public string Key { get; set; }
        public long KeyId { get; set; }
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
        public static implicit operator TableEntryReference(long id) => new TableEntryReference { KeyId = id };
        public override string ToString() => Key ?? KeyId.ToString();
    }
}

namespace UnityEngine.Localization
{
    /// <summary>A table and entry; GetLocalizedString looks it up in Strings (the host fills it) and falls back to the entry key.</summary>
    public class LocalizedString
    {
        /// <summary>The localized texts by "Table/Entry".</summary>
        public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }
        public bool IsEmpty => string.IsNullOrEmpty(TableEntryReference.Key) && TableEntryReference.KeyId == 0;

        public LocalizedString() { }
        public LocalizedString(TableReference tableReference, TableEntryReference entryReference) { TableReference = tableReference; TableEntryReference = entryReference; }

        public string GetLocalizedString()
            => Strings.TryGetValue(TableReference + "/" + TableEntryReference, out var text) ? text : TableEntryReference.ToString();
        public override string ToString() => TableReference + "/" + TableEntryReference;
    }
}

namespace UnityEngine.Localization.Events
{
    /// <summary>The string event a LocalizeStringEvent raises; Invocations keeps every string it carried.</summary>
    public class UnityEventString
    {
        readonly List<Action<string>> listeners = new List<Action<string>>();
        public readonly List<string> Invocations = new List<string>();
        public void AddListener(Action<string> call) => listeners.Add(call);
        public void Invoke(string value)
        {
            Invocations.Add(value);
            foreach (var l in listeners.ToArray()) l(value);
        }
    }
}

namespace UnityEngine.Localization.Components
{
    /// <summary>Pushes its string through OnUpdateString when enabled and on RefreshString.</summary>
    public class LocalizeStringEvent : MonoBehaviour
    {
        public LocalizedString StringReference { get; set; } = new LocalizedString();
        public UnityEventString OnUpdateString { get; set; } = new UnityEventString();


        public void RefreshString()
        {
            if (StringReference == null || StringReference.IsEmpty) return;
            OnUpdateString.Invoke(StringReference.GetLocalizedString());
        }

        protected virtual void OnEnable() => RefreshString();

        // A clone gets its own reference and event; listeners added at run time stay with the original, as in Unity.
        internal override void ResetClone()
        {
            base.ResetClone();
            StringReference = StringReference == null ? null : new LocalizedString(StringReference.TableReference, StringReference.TableEntryReference);
            OnUpdateString = new UnityEventString();
        }
    }
}
