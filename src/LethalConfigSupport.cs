using System;
using System.Reflection;
using BepInEx.Configuration;

namespace PoltergeistPlus;

/// <summary>
/// Optional, fully reflective: LethalConfig isn't a build reference and isn't required.
///
/// The colour settings get LethalConfig's hex colour fields; everything else is picked up by
/// LethalConfig's own automatic menu.
/// </summary>
internal static class LethalConfigSupport
{
    public static void Register(PluginConfig cfg)
    {
        // Any reflection failure here, such as a missing member or a constructor or call that
        // throws, ends in a warning and leaves LethalConfig's automatic menu in place.
        try
        {
            Assembly assembly = null;
            // The first loaded assembly whose simple name is exactly "LethalConfig" is used.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name != "LethalConfig") continue;
                assembly = a;
                break;
            }
            if (assembly == null)
            {
                Plugin.Log.LogInfo("LethalConfig is not installed; the normal config menus are used.");
                return;
            }

            var manager = assembly.GetType("LethalConfig.LethalConfigManager");
            if (manager == null)
            {
                Plugin.Log.LogInfo("LethalConfig was found, but its settings API wasn't; using its automatic menu.");
                return;
            }

            SetDescription(manager);

            var colorItem = assembly.GetType("LethalConfig.ConfigItems.HexColorInputFieldConfigItem");
            // Counts only the items that were actually registered; the log message below depends
            // on it.
            int added = 0;
            if (colorItem != null)
            {
                if (AddItem(manager, colorItem, cfg.GlowColorText)) added++;
                if (AddItem(manager, colorItem, cfg.HeaderColorText)) added++;
            }
            Plugin.Log.LogInfo(added > 0
                ? "LethalConfig: added color fields for the night vision and title colors."
                : "LethalConfig: its automatic menu is used (color settings are plain text fields).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"LethalConfig support could not be set up ({ex.Message}); its automatic menu is used.");
        }
    }

    private static void SetDescription(Type manager)
    {
        try
        {
            // Only a public static overload taking a single string is used; if none exists nothing
            // happens, and the catch keeps a failure here from stopping the colour fields.
            var method = manager.GetMethod("SetModDescription", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            method?.Invoke(null, new object[] { "Poltergeist Plus: extra things for ghosts to do (stun, turrets, landmines, players), a night vision, and music. Settings marked [Host-sided] use the host's value for everyone; [Client-sided] ones are only yours." });
        }
        catch { }
    }

    /// <summary>Find the AddConfigItem overload that takes the given item type, build an item
    /// by its constructor and pass it in.</summary>
    private static bool AddItem(Type manager, Type itemType, ConfigEntryBase entry)
    {
        object item = Create(itemType, entry);
        if (item == null) return false;

        foreach (var m in manager.GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (m.Name != "AddConfigItem") continue;
            var p = m.GetParameters();
            // Any overload whose single parameter accepts the item matches, including one declared
            // with a base type; the first match in GetMethods order is used.
            if (p.Length != 1 || !p[0].ParameterType.IsInstanceOfType(item)) continue;
            m.Invoke(null, new object[] { item });
            return true;
        }
        return false;
    }

    /// <summary>Construct an item by its constructor: the entry first, and each later parameter with
    /// its default value, false for a bool, or a new instance of a class with an empty constructor.</summary>
    private static object Create(Type itemType, ConfigEntryBase entry)
    {
        foreach (var ctor in itemType.GetConstructors())
        {
            var p = ctor.GetParameters();
            // Parameterless constructors and ones whose first parameter can't take the entry are
            // skipped.
            if (p.Length == 0 || !p[0].ParameterType.IsInstanceOfType(entry)) continue;
            var args = new object[p.Length];
            args[0] = entry;
            bool ok = true;
            for (int i = 1; i < p.Length && ok; i++)
            {
                var t = p[i].ParameterType;
                // Tried in order: the declared default, false for a bool, then a new instance of a
                // class with an empty constructor; any other parameter rejects this constructor
                // and the next one is tried.
                if (p[i].HasDefaultValue) args[i] = p[i].DefaultValue;
                else if (t == typeof(bool)) args[i] = false;
                else if (t.IsClass && t.GetConstructor(Type.EmptyTypes) != null) args[i] = Activator.CreateInstance(t);
                else ok = false;
            }
            if (ok) return ctor.Invoke(args);
        }
        // Null means no constructor could be filled, so AddItem returns false.
        return null;
    }
}
