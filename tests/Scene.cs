using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Poltergeist;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, DisableTestParallelization = true)]

namespace PoltergeistPlus.Tests;

/// <summary>
/// The host's part for the tests. The addon is loaded once, as BepInEx loads it, on a listening host.
/// Each test gets a dead local player whose ghost camera (full power, light off) looks along +z from
/// the origin; its objects, settings and sent messages are undone after it.
/// </summary>
public abstract class Scene : IDisposable
{
    /// <summary>
    /// The BepInEx root for the whole run; the config file is written here.
    /// </summary>
    protected static readonly string Root = Directory.CreateTempSubdirectory("PoltergeistPlusTests").FullName;
    protected static readonly NetworkManager Host = new() { IsServer = true, IsListening = true };
    protected static readonly HUDManager Hud;

    static Scene()
    {
        // Set before the plugin exists, so its config lands under Root, where LoadTests reads it.
        Paths.SetRoot(Root);
        // The plugin must see a listening host when it loads.
        NetworkManager.Singleton = Host;
        Hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        // HUDManager and GameNetworkManager exist before the plugin is added.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // One frame lets the plugin finish loading.
        Frames(1);
    }

    private readonly List<GameObject> _made = new();
    protected readonly PlayerControllerB Me;
    protected readonly SpectatorCamController Cam;
    protected readonly Light GhostLight;
    protected PluginConfig Cfg => Plugin.ModConfig;
    protected static List<string> Log => Plugin.Log.Lines;

    protected Scene()
    {
        // This puts the player behind the ghost camera, which looks along +z from the origin, so
        // it is never in the camera's aim.
        Me = NewPlayer("Me", new Vector3(0f, 0f, -1f));
        Me.isPlayerDead = true;
        GameNetworkManager.Instance.localPlayerController = Me;
        GameObject ghost = Make("SpectatorCam", Vector3.zero);
        GhostLight = Make("GhostLight", Vector3.zero).AddComponent<Light>();
        GhostLight.enabled = false;
        GhostLight.transform.SetParent(ghost.transform);
        ghost.AddComponent<Camera>();
        Cam = ghost.AddComponent<SpectatorCamController>();
        // The HUD is shared by all tests, so its tips are cleared for each one.
        Hud.Tips.Clear();
    }

    public void Dispose()
    {
        foreach (GameObject go in _made) Object.Destroy(go);
        // Resets every setting field to its default so that no test leaks its settings into the
        // next.
        foreach (var field in typeof(PluginConfig).GetFields())
            if (field.GetValue(Cfg) is ConfigEntryBase e) e.BoxedValue = e.DefaultValue;
        // NetSyncTests swaps the Singleton to its client.
        NetworkManager.Singleton = Host;
        Patches.vanillaMode = false;
        Frames(30); // the addon sees the ghost gone
        // Cleared after the frames, so messages sent during teardown do not reach the next test.
        Host.CustomMessagingManager.Sent.Clear();
    }

    protected static void Frames(int count) => EngineLoop.Step(count);

    protected static void Press(string key)
    {
        Keyboard.current.Press(key);
        Frames(1);
    }

    protected GameObject Make(string name, Vector3 at, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.position = at;
        _made.Add(go);
        return go;
    }

    /// <summary>A spawned networked object with a sphere collider of radius 0.5.</summary>
    protected T Spawn<T>(string name, Vector3 at, int layer = 0, bool trigger = false) where T : Component
    {
        GameObject go = Make(name, at, layer);
        go.AddComponent<SphereCollider>().isTrigger = trigger;
        go.AddComponent<NetworkObject>().Spawn();
        return go.AddComponent<T>();
    }

    protected PlayerControllerB NewPlayer(string name, Vector3 at)
    {
        var player = Spawn<PlayerControllerB>(name, at);
        player.quickMenuManager = player.gameObject.AddComponent<QuickMenuManager>();
        player.cursorTip = player.gameObject.AddComponent<TextMeshProUGUI>();
        return player;
    }

    /// <summary>Turns the ghost to the point and lets its target be scanned again.</summary>
    protected void Aim(Vector3 at)
    {
        Cam.transform.forward = (at - Cam.transform.position).normalized;
        Frames(25);
    }

    protected float Power
    {
        get => Cam.Power;
        // The camera offers no setter, so the private field is written.
        set => Reflect.SetField(Cam, "power", value);
    }

    /// <summary>Hands what one machine sent to another, as the network would, then clears it.</summary>
    protected static void Carry(NetworkManager from, NetworkManager to, ulong sender)
    {
        NetworkManager current = NetworkManager.Singleton;
        // Handlers on the receiving side run with that machine as Singleton.
        NetworkManager.Singleton = to;
        // This iterates over a snapshot, because delivering can make a machine send. Replies stay
        // queued on the receiver for the next Carry.
        foreach (var (name, _, bytes) in from.CustomMessagingManager.Sent.ToArray())
            to.CustomMessagingManager.Receive(name, sender, bytes);
        from.CustomMessagingManager.Sent.Clear();
        NetworkManager.Singleton = current;
    }
}
