// The host's part, and no more: what the game, BepInEx and Poltergeist do around the addon, in a lobby
// this machine hosts. A dead player's ghost, at full power, looks at an enemy 3 m away and presses the
// secondary key once.
using System;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using LethalConfig;
using Poltergeist;
using PoltergeistPlus;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

Paths.SetRoot(Directory.CreateTempSubdirectory("PoltergeistPlus").FullName);
NetworkManager.Singleton = new NetworkManager { IsServer = true, IsListening = true };
new GameObject("HUDManager").AddComponent<HUDManager>();

var player = new GameObject("Player").AddComponent<PlayerControllerB>();
player.isPlayerDead = true;
player.quickMenuManager = player.gameObject.AddComponent<QuickMenuManager>();
player.cursorTip = player.gameObject.AddComponent<TextMeshProUGUI>();
new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = player;

var ghost = new GameObject("SpectatorCam");
var ghostLight = new GameObject("GhostLight").AddComponent<Light>();
ghostLight.enabled = false;
ghostLight.transform.SetParent(ghost.transform);
ghost.AddComponent<Camera>();
var cam = ghost.AddComponent<SpectatorCamController>();

var enemyObject = new GameObject("Enemy") { layer = 19 };
enemyObject.transform.position = new Vector3(0f, 0f, 3f);
enemyObject.AddComponent<SphereCollider>().isTrigger = true;
enemyObject.AddComponent<NetworkObject>().Spawn();
var enemy = enemyObject.AddComponent<EnemyAI>();

// BepInEx loads the LethalConfig stand-in beside the addon, then the addon: Awake now, Start on the first frame.
Console.WriteLine("LethalConfig loaded: " + typeof(LethalConfigManager).Assembly.GetName().Name);
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
EngineLoop.Step(5);
Console.WriteLine("Cursor tip: " + player.cursorTip.text);

Keyboard.current.Press("r"); // the secondary key
EngineLoop.Step();
Console.WriteLine($"Power left: {cam.Power}");
Console.WriteLine($"Enemy stunned: {enemy.stunNormalizedTimer > 0f} ({enemy.stunNormalizedTimer:F2} s left)");
