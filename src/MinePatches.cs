using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PoltergeistPlus;

/// <summary>
/// Landmines set off by the ghost use the ghost's own damage setting.
///
/// Each ghost-triggered mine registers its position and damage before detonating; the explosion's
/// prefix then sets its kill range to 0 and its non-lethal damage to that value. Registrations
/// expire after 15 seconds.
/// </summary>
internal static class GhostMines
{
    private struct Entry
    {
        public Vector3 Position;
        public int Damage;
        public float Expires;
    }
    private static readonly List<Entry> Entries = new List<Entry>();

    public static void Register(Vector3 minePosition, int damage)
    {
        // An entry registered at 100 s lasts until 115 s.
        Entries.Add(new Entry { Position = minePosition, Damage = damage, Expires = Time.time + 15f });
    }

    /// <summary>The damage for an explosion near this point, if the ghost set off the mine that
    /// made it (and consume the registration). If two overlap, the most recent one wins.</summary>
    public static bool TryConsume(Vector3 explosionPosition, out int damage)
    {
        damage = 0;
        // Walking backwards keeps RemoveAt from skipping entries and makes the newest registration
        // win.
        for (int i = Entries.Count - 1; i >= 0; i--)
        {
            // Expired entries are pruned only when this walk reaches them, so older ones can stay
            // until a later call.
            if (Entries[i].Expires < Time.time) { Entries.RemoveAt(i); continue; }
            // 9 is 3 squared; comparing squared distances avoids a square root.
            if ((explosionPosition - Entries[i].Position).sqrMagnitude < 9f) // ~3 m
            {
                damage = Entries[i].Damage;
                Entries.RemoveAt(i);
                return true;
            }
        }
        return false;
    }
}

internal static class MinePatches
{
    /// <summary>Parameter positions, looked up on the first explosion.</summary>
    private static int _posIndex = -1, _killIndex = -1, _damageIndex = -1;
    private static bool _resolved;

    public static void Install(Harmony harmony)
    {
        // Landmine.SpawnExplosion is looked up by name, public or not
        System.Reflection.MethodInfo original = null;
        foreach (var m in typeof(Landmine).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // The first method with this name is taken, whatever its signature.
            if (m.Name == "SpawnExplosion") { original = m; break; }
        }
        if (original == null)
        {
            Plugin.Log.LogWarning("Could not find Landmine.SpawnExplosion; ghost landmine damage will be vanilla.");
            return;
        }
        var prefix = typeof(MinePatches).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static);
        harmony.Patch(original, prefix: new HarmonyMethod(prefix));
        Plugin.Log.LogInfo("Landmine explosion patch installed.");
    }

    private static void Prefix(System.Reflection.MethodBase __originalMethod, object[] __args)
    {
        // Resolved only once, so a failed lookup stays failed and the warning is logged once.
        if (!_resolved)
        {
            _resolved = true;
            var ps = __originalMethod.GetParameters();
            for (int i = 0; i < ps.Length; i++)
            {
                // The first Vector3 parameter is taken as the explosion position.
                if (_posIndex < 0 && ps[i].ParameterType == typeof(Vector3)) _posIndex = i;
                if (ps[i].Name == "killRange") _killIndex = i;
                if (ps[i].Name == "nonLethalDamage") _damageIndex = i;
            }
            if (_posIndex < 0 || _killIndex < 0 || _damageIndex < 0)
            {
                var sig = new System.Collections.Generic.List<string>();
                foreach (var p in ps) sig.Add(p.ParameterType.Name + " " + p.Name);
                Plugin.Log.LogWarning("SpawnExplosion parameters not as expected: " + string.Join(", ", sig));
            }
        }
        // Explosions are left untouched when the parameters couldn't be matched.
        if (_posIndex < 0 || _killIndex < 0 || _damageIndex < 0) return;
        if (!GhostMines.TryConsume((Vector3)__args[_posIndex], out int damage)) return;
        // Writes to __args reach the original call; a kill range of 0 leaves only the ghost's
        // non-lethal damage.
        __args[_killIndex] = 0f;
        __args[_damageIndex] = damage;
    }
}
