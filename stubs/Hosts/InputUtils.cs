// Stand-in for the LethalCompanyInputUtils mod: LcInputActions creates an InputAction for each
// property marked with [InputAction], bound to its keyboard path.
using System;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath) => KbmPath = kbmPath;
        public string KbmPath { get; }
        public string Name { get; set; }
    }

    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            foreach (PropertyInfo p in GetType().GetProperties())
                if (p.GetCustomAttribute<InputActionAttribute>() is { } a)
                    p.SetValue(this, new InputAction(a.Name ?? p.Name, a.KbmPath));
        }
    }
}
