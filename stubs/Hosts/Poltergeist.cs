// Stand-in for the Poltergeist mod (coderCleric.Poltergeist): its ghost camera with power, ghost lights and
// controls panel, its config, vanilla mode and interact key, under the names Poltergeist Plus looks up.
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using LethalCompanyInputUtils.Api;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Poltergeist
{
    /// <summary>The free ghost camera of a dead player. Its lights are the Light components under it.</summary>
    public class SpectatorCamController : MonoBehaviour
    {
        public static SpectatorCamController instance;
        private float power = 100f;
        private Light[] lights;
        private TextMeshProUGUI controlsText;
#pragma warning disable CS0649
        private bool controlsHidden; // toggled by Poltergeist's own key
#pragma warning restore CS0649

        public float Power => power;

        private void Awake()
        {
            instance = this;
            lights = GetComponentsInChildren<Light>(true);
            controlsText = gameObject.AddComponent<TextMeshProUGUI>();
        }

        /// <summary>The host part calls this when the player clicks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchLight()
        {
            bool on = lights.Length > 0 && !lights[0].enabled;
            foreach (Light l in lights) l.enabled = on;
        }

        /// <summary>The host part calls this when the controls panel opens.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateControlText()
        {
            if (controlsHidden) return;
            controlsText.text = "Controls;\nSwitch Light; [LMB]\nInteract; [" + PoltergeistCustomInputs.GetInteractString() + "]";
        }
    }

    public class PoltergeistConfig
    {
        public ConfigEntry<float> LightIntensity =
            new ConfigFile(Path.Combine(Paths.ConfigPath, "coderCleric.Poltergeist.cfg"), false).Bind("Light", "LightIntensity", 5f);
    }

    public static class Poltergeist
    {
        public static PoltergeistConfig Config { get; } = new();
        public static GameObject colorVolObject;
    }

    public static class Patches
    {
        public static bool vanillaMode;
    }

    public class PoltergeistCustomInputs : LcInputActions
    {
        public static PoltergeistCustomInputs instance = new();

        [InputAction("<Keyboard>/e", Name = "Interact")]
        public InputAction InteractButton { get; set; }

        public static string GetInteractString() => instance.InteractButton.GetBindingDisplayString();
    }
}
