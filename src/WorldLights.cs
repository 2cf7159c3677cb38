using System;
using System.Collections.Generic;
using UnityEngine;

namespace PoltergeistPlus;

/*
  The game's own lights (lamps, the sun, flashlights) in the night vision colour.

  While on, every light in the scene but the ghost's own takes the tint, and its own colour is kept so
  it gets it back when the night vision goes off. Lights that appear later are picked up by a scan
  once a second, not every frame.
*/
internal static class WorldLights
{
    private const float ScanInterval = 1f;
    /// <summary>
    /// Holds each tinted light's own colour. Being a key also marks a light as already tinted.
    /// </summary>
    private static readonly Dictionary<Light, Color> Original = new Dictionary<Light, Color>();
    private static Light[] _ghostLights;
    private static Color _tint;
    private static float _nextScan;

    public static void SetActive(bool on, Color tint, Light[] ghostLights)
    {
        _tint = tint;
        _ghostLights = ghostLights;
        if (on)
        {
            Scan();
            return;
        }
        foreach (var pair in Original)
        {
            // Lights destroyed in the meantime compare equal to null in Unity and are skipped.
            if (pair.Key != null) pair.Key.color = pair.Value;
        }
        Original.Clear();
    }

    /// <summary>A new tint for the lights already tinted.</summary>
    public static void SetTint(Color tint)
    {
        _tint = tint;
        foreach (Light l in Original.Keys)
        {
            if (l != null) l.color = tint;
        }
    }

    /// <summary>Called each frame while the lights are tinted.</summary>
    public static void Tick()
    {
        if (Time.unscaledTime >= _nextScan) Scan();
    }

    private static void Scan()
    {
        _nextScan = Time.unscaledTime + ScanInterval;
        // FindObjectsOfType returns only active lights, so a disabled light is tinted once it is
        // enabled and a later scan runs.
        foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
        {
            if (Original.ContainsKey(l) || (_ghostLights != null && Array.IndexOf(_ghostLights, l) >= 0)) continue;
            Original[l] = l.color;
            l.color = _tint;
        }
    }
}
