/*
 * Carries out each ghost ability on its target: stunning enemies, pausing or enraging turrets,
 * disabling or detonating landmines, and healing or re-energizing the local player. Game state is
 * read and written by member name through Reflect. Timed restores run as coroutines on
 * AbilityController.Instance, so they start only while that instance exists. The turret berserk
 * and mine explosion RPCs are invoked only on the host, and player effects change only the local
 * living player.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace PoltergeistPlus
{
    // Applies the ghost abilities to their targets, reaching game members through reflection.
    internal static class AbilityEffects
    {
        /// <summary>
        /// The turret mode enum's Berserk value, parsed once from the runtime type of turretMode
        /// and reused for every turret.
        /// </summary>
        private static object _berserkValue;

        /// <summary>
        /// When no controller instance exists, the coroutine is never started, so the matching
        /// restore doesn't happen.
        /// </summary>
        private static void Run(System.Collections.IEnumerator routine)
        {
            if (AbilityController.Instance != null) AbilityController.Instance.StartCoroutine(routine);
        }

        private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        public static void Stun(EnemyAI enemy, float seconds)
        {
            enemy.SetEnemyStunned(true, seconds, null);
        }

        public static bool IsTurretActive(Turret turret) => Reflect.GetField<bool>(turret, "turretActive", true);

        public static bool IsTurretBerserk(Turret turret)
        {
            object mode = Reflect.GetFieldObject(turret, "turretMode");
            if (mode == null) return false;
            if (_berserkValue == null)
            {
                // If parsing fails, the turret counts as not berserk, and since _berserkValue
                // stays null the parse is tried again on the next call.
                try { _berserkValue = System.Enum.Parse(mode.GetType(), "Berserk"); }
                catch { return false; }
            }
            return mode.Equals(_berserkValue);
        }

        public static void TurretOff(Turret turret, float seconds)
        {
            // Only a running, non-berserk turret is switched off, so the restore coroutine never
            // turns on a turret that was already off.
            if (!IsTurretActive(turret) || IsTurretBerserk(turret)) return;
            Reflect.Invoke(turret, "ToggleTurretEnabled", new object[] { false });
            Run(TurretReEnable(turret, seconds));
        }

        private static System.Collections.IEnumerator TurretReEnable(Turret turret, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // A destroyed turret compares equal to null and is left alone.
            if (turret != null) Reflect.Invoke(turret, "ToggleTurretEnabled", new object[] { true });
        }

        // The host triggers vanilla berserk mode; when the requested duration isn't about 9s,
        // the berserk timer is overwritten half a second later so the total matches.
        public static void TurretBerserk(Turret turret, float seconds)
        {
            if (!IsTurretActive(turret) || IsTurretBerserk(turret)) return;
            if (IsHost) Reflect.Invoke(turret, "EnterBerserkModeServerRpc", new object[] { -1 });
            // A duration of 15 sets the timer to 14.5 after 0.5s, about 15s in total. A duration
            // of 0.3 gives max(0.1, -0.2), so the timer is set to 0.1.
            if (Mathf.Abs(seconds - 9f) > 0.05f) Run(AdjustBerserk(turret, seconds));
        }

        private static System.Collections.IEnumerator AdjustBerserk(Turret turret, float seconds)
        {
            yield return new WaitForSeconds(0.5f);
            if (turret != null) Reflect.SetField(turret, "berserkTimer", Mathf.Max(0.1f, seconds - 0.5f));
        }

        public static bool IsMineExploded(Landmine mine) => Reflect.GetField<bool>(mine, "hasExploded", false);
        public static bool IsMineActive(Landmine mine) => Reflect.GetField<bool>(mine, "mineActivated", true);

        private static readonly string[] ToggleNames = { "ToggleMine", "ToggleMineEnabled" };

        public static void MineOff(Landmine mine, float seconds)
        {
            if (IsMineExploded(mine)) return;
            if (!IsMineActive(mine)) return;
            // The toggle method is looked up under each known name; the first one found is used.
            Reflect.InvokeFirst(mine, ToggleNames, new object[] { false });
            // A duration of zero or less leaves the mine off with no restore.
            if (seconds > 0f) Run(MineReEnable(mine, seconds));
        }

        private static System.Collections.IEnumerator MineReEnable(Landmine mine, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // A mine that exploded while off isn't toggled back on.
            if (mine != null && !IsMineExploded(mine)) Reflect.InvokeFirst(mine, ToggleNames, new object[] { true });
        }

        public static void MineDetonate(Landmine mine, float damage)
        {
            if (IsMineExploded(mine)) return;
            // The blast is registered with its damage before the explosion is triggered.
            GhostMines.Register(mine.transform.position, Mathf.RoundToInt(damage));
            if (IsHost) Reflect.Invoke(mine, "ExplodeMineServerRpc", System.Array.Empty<object>());
        }

        // Player effects apply only on the living local player they target.
        private static bool IsLocal(PlayerControllerB player)
        {
            PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
            return me != null && player == me && !player.isPlayerDead;
        }

        private static void Notify(string message)
        {
            Plugin.Debug($"Showing pop-up: {message}");
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip(message, "");
        }

        public static void PlayerHeal(PlayerControllerB player, int amount)
        {
            if (!IsLocal(player)) return;
            int before = player.health;
            // Health is capped at 100: 90 plus 25 gives 100. At full health after equals before,
            // so the method returns without a UI update or pop-up.
            int after = Mathf.Min(100, before + amount);
            if (after <= before) return;
            player.health = after;
            Reflect.Invoke(HUDManager.Instance, "UpdateHealthUI", new object[] { after, false });
            // Critical injury is cleared only once health reaches 20 or more.
            if (after >= 20 && Reflect.GetField<bool>(player, "criticallyInjured", false))
                Reflect.Invoke(player, "MakeCriticallyInjured", new object[] { false });
            Notify("A presence heals you");
        }

        // Adds to the sprint meter and clears exhaustion once it is above 0.2.
        public static void PlayerStamina(PlayerControllerB player, float amount)
        {
            if (!IsLocal(player)) return;
            // The meter is clamped to 0..1: 0.1 plus 0.5 gives 0.6, and 0.8 plus 0.5 gives 1.
            float after = Mathf.Clamp01(Reflect.GetField<float>(player, "sprintMeter", 0f) + amount);
            Reflect.SetField(player, "sprintMeter", after);
            if (after > 0.2f && Reflect.GetField<bool>(player, "isExhausted", false))
                Reflect.SetField(player, "isExhausted", false);
            Notify("A presence energizes you");
        }
    }
}
