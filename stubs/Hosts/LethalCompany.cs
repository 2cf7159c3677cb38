// Stand-in for Lethal Company's own classes that Poltergeist Plus reaches, under the game's names:
// the members it uses (many through reflection), doing the plain work the game does with them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerDead, isPlayerControlled = true, isTypingChat, criticallyInjured, isExhausted;
        public int health = 100;
        public float sprintMeter = 1f;
        public QuickMenuManager quickMenuManager;
        public TextMeshProUGUI cursorTip;

        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    /// <summary>The tips shown, newest last.</summary>
    public readonly List<(string Header, string Body)> Tips = new();
    public int healthShown = 100;

    private void Awake() => Instance = this;

    /// <summary>
    /// This stub only records the tip in Tips and ignores the warning, save and prefs arguments,
    /// unlike the game, which shows the tip on the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Tips.Add((headerText, bodyText));

    public void UpdateHealthUI(int health, bool hurtPlayer = true) => healthShown = health;
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public float stunNormalizedTimer;

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null) =>
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;

    private void Update()
    {
        if (stunNormalizedTimer > 0f) stunNormalizedTimer -= Time.deltaTime;
    }
}

public enum TurretMode { Detection, Charging, Firing, Berserk }

public class Turret : NetworkBehaviour
{
    public bool turretActive = true;
    public TurretMode turretMode;
    private float berserkTimer;

    public void ToggleTurretEnabled(bool enabled) => turretActive = enabled;

    public void EnterBerserkModeServerRpc(int playerWhoTriggered)
    {
        turretMode = TurretMode.Berserk;
        berserkTimer = 9f;
    }

    private void Update()
    {
        if (turretMode == TurretMode.Berserk && (berserkTimer -= Time.deltaTime) <= 0f) turretMode = TurretMode.Detection;
    }
}

public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    public bool mineActivated = true;

    public void ToggleMine(bool enabled) => mineActivated = enabled;

    public void ExplodeMineServerRpc()
    {
        hasExploded = true;
        SpawnExplosion(transform.position + Vector3.up, true, 5.7f, 6f);
    }

    /// <summary>Kills a living player within killRange and takes nonLethalDamage from one within damageRange.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f,
        float damageRange = 1f, int nonLethalDamage = 50)
    {
        // This stub ignores spawnExplosionEffect and weighs only players, unlike the game, whose
        // landmine explosion also hits enemies.
        foreach (PlayerControllerB player in Object.FindObjectsOfType<PlayerControllerB>())
        {
            if (player.isPlayerDead) continue;
            float distance = Vector3.Distance(explosionPosition, player.transform.position);
            if (distance < killRange) { player.health = 0; player.isPlayerDead = true; }
            else if (distance < damageRange) player.health -= nonLethalDamage;
        }
    }
}
