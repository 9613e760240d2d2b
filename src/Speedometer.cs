/*
 * The on-screen speedometer. It shows the local player's horizontal speed whether or not modded
 * movement is on and, while it is on, the regular stamina out of its capacity plus any reward
 * stamina. The text sits at the bottom of its own overlay canvas, which is made the first time a
 * local player exists, kept across scene loads and destroyed with the plug-in.
 */
using System;
using TMPro;
using UnityEngine;

namespace SourceGolf
{
    internal sealed class Speedometer
    {
        GameObject root;
        TextMeshProUGUI label;

        internal void Render()
        {
            PlayerMovement player = GameManager.LocalPlayerMovement;
            string text = player ? Describe(player) : string.Empty;
            if (!label)
            {
                if (text.Length == 0) return;
                Destroy();
                Create();
            }
            if (label.text != text) label.text = text;
        }

        /// <summary>
        /// Stamina is cut down to one decimal, so 1.0 shows only once a whole segment is there:
        /// "12.3 m/s" then "Stamina 0.9/2 + 1.0".
        /// </summary>
        static string Describe(PlayerMovement player)
        {
            Vector3 velocity = player.PlayerInfo.Rigidbody.linearVelocity;
            string text = FormattableString.Invariant($"{new Vector2(velocity.x, velocity.z).magnitude:0.0} m/s");
            if (!Plugin.MovementEnabled) return text;
            text += FormattableString.Invariant($"\nStamina {Tenths(DashJump.RegularStamina):0.0}/{StaminaPool.Capacity}");
            double reward = DashJump.RewardStamina;
            return reward > 0d ? text + FormattableString.Invariant($" + {Tenths(reward):0.0}") : text;
        }

        static double Tenths(double value) => Math.Floor(value * 10d) / 10d;

        void Create()
        {
            root = new GameObject("SourceGolf Speedometer");
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var text = new GameObject("Text");
            text.transform.SetParent(root.transform, false);
            label = text.AddComponent<TextMeshProUGUI>();
            label.fontSize = 24f;
            label.alignment = TextAlignmentOptions.Bottom;
            // Fills the screen above the bottom tenth, so the bottom-aligned text sits just above it.
            RectTransform rect = label.rectTransform;
            rect.anchorMin = new Vector2(0f, 0.1f);
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }

        internal void Destroy()
        {
            if (root) UnityEngine.Object.Destroy(root);
            root = null;
            label = null;
        }
    }
}
