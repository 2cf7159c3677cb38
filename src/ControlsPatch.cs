/*
 * Adds a music-keys section to Poltergeist's controls text by attaching a Harmony postfix to the
 * spectator camera's private rebuild method. Install resolves that method and two private fields
 * once and keeps them in static fields. Postfix and Refresh read those fields later, so Install
 * must run first. After each rebuild, unless the panel is hidden, the postfix appends a coloured
 * title and three key lines to whatever text the rebuild just wrote.
 */
using System.Reflection;
using System.Text;
using HarmonyLib;
using Poltergeist;
using TMPro;
using UnityEngine;

namespace PoltergeistPlus
{
    /// <summary>
    /// Appends this mod's own section to Poltergeist's CONTROLS panel, each time
    /// Poltergeist rebuilds that panel's text.
    /// </summary>
    internal static class ControlsPatch
    {
        /// <summary>
        /// The rainbow header colours each character of this 26-character string separately, so its
        /// length sets the hue step.
        /// </summary>
        private const string Title = "Poltergeist Plus Controls;";

        private static MethodInfo _updateMethod;
        private static FieldInfo _textField;
        private static FieldInfo _hiddenField;

        public static void Install(Harmony harmony)
        {
            _updateMethod = AccessTools.Method(typeof(SpectatorCamController), "UpdateControlText");
            _textField = AccessTools.Field(typeof(SpectatorCamController), "controlsText");
            _hiddenField = AccessTools.Field(typeof(SpectatorCamController), "controlsHidden");
            // If any lookup fails, no patch is applied, so Postfix never runs with a null field,
            // and Refresh returns early on the null method.
            if (_updateMethod == null || _textField == null || _hiddenField == null)
            {
                Plugin.Log.LogWarning("Could not hook Poltergeist's controls list; the music keys won't be listed.");
                return;
            }

            MethodInfo postfix = typeof(ControlsPatch).GetMethod(nameof(Postfix), BindingFlags.NonPublic | BindingFlags.Static);
            harmony.Patch(_updateMethod, postfix: new HarmonyMethod(postfix));
        }

        /// <summary>Rebuild now, instead of waiting for Poltergeist to reopen the panel.</summary>
        public static void Refresh()
        {
            SpectatorCamController cam = SpectatorCamController.instance;
            if (cam == null || _updateMethod == null) return;
            try { _updateMethod.Invoke(cam, null); }
            catch { /* panel not built yet; the postfix adds it on its next rebuild */ }
        }

        private static void Postfix(SpectatorCamController __instance)
        {
            // When the panel is hidden, the text stays exactly as the rebuild left it.
            if ((bool)_hiddenField.GetValue(__instance)) return;
            if (_textField.GetValue(__instance) is not TMP_Text text || text == null) return;

            PluginConfig cfg = Plugin.ModConfig;
            // Seeding the builder with the rebuilt text places this section after Poltergeist's
            // own entries; the capacity is only a size hint.
            var sb = new StringBuilder(text.text, text.text.Length + 160);
            sb.Append("\n\n").Append(BuildTitle(cfg)).Append('\n');

            PlusInputs k = PlusInputs.Instance;
            sb.Append("Secondary Interaction; [").Append(PlusInputs.Label(k.SecondaryInteraction)).Append("]\n");
            sb.Append("Turn on/off Music; [").Append(PlusInputs.Label(k.MusicToggle)).Append("]\n");
            sb.Append("Switch Song; [").Append(PlusInputs.Label(k.NextSong)).Append(']');
            text.text = sb.ToString();
        }

        private static string BuildTitle(PluginConfig cfg)
        {
            if (!cfg.RainbowHeader.Value)
                return "<color=#" + ColorUtility.ToHtmlStringRGB(cfg.HeaderColorValue) + ">" + Title + "</color>";

            var sb = new StringBuilder();
            for (int i = 0; i < Title.Length; i++)
            {
                char c = Title[i];
                if (c == ' ') { sb.Append(' '); continue; }
                // Hue runs from 0 toward 1 by character index, so index 13 of the 26 characters
                // gets hue 0.5. Spaces still use up an index, which keeps the gradient even across
                // words.
                Color col = Color.HSVToRGB((float)i / Title.Length, 1f, 1f);
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(col)).Append('>').Append(c).Append("</color>");
            }
            return sb.ToString();
        }
    }
}
