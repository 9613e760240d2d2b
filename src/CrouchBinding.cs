/*
 * Builds the crouch action into the gameplay action-map JSON by cloning the Walk action and two of
 * its bindings. It also moves saved Walk overrides for those two bindings onto the crouch ids. The
 * header check limits that migration to settings files from plugin versions before 1.2.5.
 */
namespace SourceGolf;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;

// Stride rejects actions unknown to its embedded schema before the plugin runs.
internal static class CrouchBinding
{
    internal const string Name = "CrouchSlide";
    internal const string Label = "Crouch / Slide";
    internal const string MousePath = "<Mouse>/backButton";
    internal const string ActionId = "dac23cbd-afcc-46d8-9750-be739908ff20";
    internal const string MouseId = "91f13cf5-b36f-42dd-ae63-22237dc2728f";
    internal const string GamepadId = "8ec7c45b-3373-4404-835e-e3c46e0f018f";
    private const string WalkMouseId =
        "ccf7f00a-6f6f-48e2-ae17-965d01a33caf";
    private const string WalkGamepadId =
        "b68e4279-e3c8-4633-b944-49a83e1382d1";

    // The stable template copies Shift's grouping and input processors.
    internal static void AddTo(JObject gameplay) {
        JObject template = ((JArray)gameplay["actions"])
            .Children<JObject>()
            .Single(a => (string)a["name"] == "Walk");
        var action = (JObject)template.DeepClone();
        action["name"] = Name;
        action["id"] = ActionId;
        // The clone keeps Walk's fields, such as its type and processors, but gets its own name
        // and id.
        template.AddAfterSelf(action);

        var bindings = (JArray)gameplay["bindings"];
        foreach (JObject walk in bindings.Children<JObject>()
                                         .Where(b => (string)b["action"] ==
                                             "Walk")
                                         .ToArray()) {
            string id = (string)walk["id"];
            if (id != WalkMouseId && id != WalkGamepadId) continue;
            var crouch = (JObject)walk.DeepClone();
            crouch["action"] = Name;
            crouch["id"] = id == WalkMouseId ? MouseId : GamepadId;
            // The mouse copy gets the back button; the gamepad copy gets an empty path, so it
            // starts unbound.
            crouch["path"] = id == WalkMouseId ? MousePath : "";
            bindings.Add(crouch);
        }
    }

    // Reads only Source Golf's own comment header.
    internal static bool WasWalkUsedForCrouch(string header) =>
        header is not null &&
        header.StartsWith("## Settings file was created by plugin Source Golf v",
            StringComparison.Ordinal) &&
        Version.TryParse(header.Substring(
                "## Settings file was created by plugin Source Golf v".Length),
            out Version created) &&
        created < new Version(1, 2, 5);

    // Rewrites the saved overrides without changing Stride's serializer.
    internal static void MigrateSavedOverrides(string path) {
        if (!File.Exists(path)) return;
        // Malformed JSON throws from Parse and reaches the caller.
        var json = JObject.Parse(File.ReadAllText(path));
        var bindings = (JArray)json["bindings"];
        if (bindings is null) return;
        bool changed = false;
        foreach (JObject binding in bindings.Children<JObject>().ToArray()) {
            // Saved overrides name actions with the map prefix, unlike the embedded schema.
            if ((string)binding["action"] != "Gameplay/Walk") continue;
            string destination = (string)binding["id"] switch {
                WalkMouseId => MouseId,
                WalkGamepadId => GamepadId,
                _ => null,
            };
            if (destination is null) continue;
            // Preserve the physical key, devices and modifiers by moving it
            // verbatim; skip it if that exact id already exists.
            if (bindings.Children<JObject>().Any(
                    b => (string)b["id"] == destination)) continue;
            binding["id"] = destination;
            binding["action"] = "Gameplay/" + Name;
            changed = true;
        }
        // Files with nothing to move are never rewritten.
        if (!changed) return;

        // Whole-file replace is the durability point, never a partial file.
        string partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(partial, json.ToString(Newtonsoft.Json.Formatting.
                None));
            // A null backup name means no backup copy is kept; the destination already existed at
            // the start of the method.
            File.Replace(partial, path, null);
        }
        finally {
            // This only finds the temporary file when the write or the replace failed.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }
}
