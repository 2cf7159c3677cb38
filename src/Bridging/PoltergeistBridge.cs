using System;
using System.Linq.Expressions;
using System.Reflection;
using Poltergeist;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace PoltergeistPlus
{
    // All access to Poltergeist internals goes through this bridge.
    internal static class PoltergeistBridge
    {
        private static readonly Type CamType = typeof(SpectatorCamController);

        // Poltergeist interop uses reflection, so a renamed or removed member degrades a
        // single feature rather than the plugin.
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic
            | BindingFlags.Public | BindingFlags.Static;
        private static readonly FieldInfo PowerField = CamType.GetField("power", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo VanillaModeField =
            CamType.Assembly.GetType("Poltergeist.Patches")?.GetField("vanillaMode", All);
        private static readonly FieldInfo LightsField = CamType.GetField("lights", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Type InputsType = CamType.Assembly.GetType("Poltergeist.PoltergeistCustomInputs");
        private static readonly MethodInfo InteractStringMethod = InputsType?.GetMethod("GetInteractString", All);

        // The camera's lights array is read once per camera and cached.
        private static SpectatorCamController _lightsFor;
        private static Light[] _lights;
        public static Light[] GetLights(SpectatorCamController cam)
        {
            if (cam != _lightsFor || _lights == null)
            {
                _lights = LightsField?.GetValue(cam) as Light[];
                _lightsFor = cam;
            }
            return _lights;
        }

        // Expression-compiled getter for a static bool field, with a plain reflection
        // fallback if compilation fails.
        private static Func<bool> BuildStaticBoolGetter(FieldInfo field)
        {
            if (field == null) return null;
            try { return Expression.Lambda<Func<bool>>(Expression.Field(null, field)).Compile(); }
            catch { return () => (bool)field.GetValue(null); } // slower, but still correct
        }

        private static readonly Func<bool> VanillaModeGetter = BuildStaticBoolGetter(VanillaModeField);
        private static bool _getterBroken;
        public static bool InVanillaMode()
        {
            if (!_getterBroken && VanillaModeGetter != null)
            {
                try { return VanillaModeGetter(); }
                catch { _getterBroken = true; }
            }
            return VanillaModeField != null && (bool)VanillaModeField.GetValue(null);
        }

        // Poltergeist's interact action, looked up once; both a field and a property are tried.
        private static InputAction _interactAction;
        private static bool _interactLookupFailed;

        public static bool InteractPressed()
        {
            InputAction action = GetInteractAction();
            if (action != null) return action.WasPressedThisFrame();

            Keyboard keyboard = Keyboard.current;
            return keyboard != null && keyboard.eKey.wasPressedThisFrame;
        }

        public static string InteractLabel()
        {
            try { if (InteractStringMethod != null) return (string)InteractStringMethod.Invoke(null, null); }
            catch { /* reflection can fail; fall through to the default */ }
            return "E";
        }

        private static InputAction GetInteractAction()
        {
            if (_interactAction != null) return _interactAction;
            if (_interactLookupFailed || InputsType == null) return null;

            try
            {
                object instance = InputsType.GetField("instance", All)?.GetValue(null)
                    ?? InputsType.GetProperty("instance", All)?.GetValue(null);
                if (instance == null) return null;

                object action = InputsType.GetField("InteractButton", All)?.GetValue(instance)
                    ?? InputsType.GetProperty("InteractButton", All)?.GetValue(instance);
                _interactAction = action as InputAction;
                if (_interactAction == null) _interactLookupFailed = true;
            }
            catch
            {
                // Poltergeist may have changed these members; the standalone key still works.
                _interactLookupFailed = true;
            }
            return _interactAction;
        }

        public static bool Spend(SpectatorCamController cam, float cost)
        {
            if (PowerField == null)
            {
                Plugin.Log.LogWarning("Could not find Poltergeist's power field; no power was spent.");
                return false;
            }

            float power = (float)PowerField.GetValue(cam);
            PowerField.SetValue(cam, power - cost);
            return true;
        }

    }
}
