using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace PoltergeistPlus
{
    /// <summary>
    /// The addon's own keys, rebindable in the game's controls menu through LethalCompanyInputUtils.
    /// </summary>
    public class PlusInputs : LcInputActions
    {
        public static readonly PlusInputs Instance = new PlusInputs();

        [InputAction("<Keyboard>/r", Name = "Secondary Interaction")]
        public InputAction SecondaryInteraction { get; set; }

        [InputAction("<Keyboard>/m", Name = "Turn on/off Music")]
        public InputAction MusicToggle { get; set; }

        [InputAction("<Keyboard>/n", Name = "Switch Song")]
        public InputAction NextSong { get; set; }

        /// <summary>The key's short display text, as the ability tip and the controls list show it.</summary>
        public static string Label(InputAction action) => action.GetBindingDisplayString();
    }
}
