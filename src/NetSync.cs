using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;

namespace PoltergeistPlus
{
    /// <summary>
    /// Abilities and costs sync over named messages. Clients fetch the host's costs for display,
    /// and every ability use goes through the host, which applies it and relays it. Host and
    /// clients must use the same message names.
    /// </summary>
    internal static class NetSync
    {
        private const string CostRequestMsg = "PoltergeistPlus_CostRequest";
        private const string CostMsg = "PoltergeistPlus_Costs";
        private const string AbilityRequestMsg = "PoltergeistPlus_AbilityRequest";
        private const string AbilityMsg = "PoltergeistPlus_Ability";
        /// <summary>
        /// The messaging manager the handlers were last registered on. It is compared by reference,
        /// so a rebuilt manager gets registered again.
        /// </summary>
        private static CustomMessagingManager _registeredOn;
        /// <summary>
        /// Costs received from the host, keyed by ability. While this is empty, CostOf falls back
        /// to the local settings.
        /// </summary>
        private static readonly Dictionary<AbilityType, int> HostCosts =
            new Dictionary<AbilityType, int>();

        /// <summary>
        /// What this player's ability menu should show as the power cost: the host's
        /// setting, if the host has shared it this session, otherwise the local one.
        /// So nobody is surprised by a higher cost being used than the one on their
        /// screen. Charging is unchanged: it always uses the host's own setting.
        /// </summary>
        public static int CostOf(AbilityType type)
        {
            return HostCosts.TryGetValue(type, out int cost) ? cost : Plugin.ModConfig.CostEntry(type).Value;
        }

        /// <summary>
        /// Registers the message handlers on the network session. The session starts a
        /// moment before handlers can be registered, and it also gets rebuilt between
        /// rounds, so we retry whenever the manager is one we aren't registered on yet.
        /// </summary>
        public static void Tick()
        {
            NetworkManager nm = NetworkManager.Singleton;
            CustomMessagingManager mgr = nm?.CustomMessagingManager;
            // Outside a session, forget both the registration and the host's costs, so the next
            // session starts over.
            if (nm == null || mgr == null || !nm.IsListening)
            {
                _registeredOn = null;
                HostCosts.Clear();
                return;
            }
            // Handlers are registered once per manager, not once per frame.
            if (ReferenceEquals(mgr, _registeredOn)) return;
            _registeredOn = mgr;
            // Costs from an earlier session's host must not carry over.
            HostCosts.Clear();
            if (nm.IsServer)
            {
                mgr.RegisterNamedMessageHandler(CostRequestMsg, OnCostRequest);
                mgr.RegisterNamedMessageHandler(AbilityRequestMsg, OnAbilityRequest);
            }
            else
            {
                // The handlers are registered before the request goes out, so the host's reply
                // can't arrive with nothing to take it.
                mgr.RegisterNamedMessageHandler(CostMsg, OnCosts);
                mgr.RegisterNamedMessageHandler(AbilityMsg, OnAbility);
                // Ask the host for its settings. Harmless if they're the same anyway.
                using (var w = new FastBufferWriter(sizeof(bool), Allocator.Temp))
                {
                    // The host never reads this value; the message only needs a body.
                    bool any = true;
                    w.WriteValueSafe(in any);
                    mgr.SendNamedMessage(CostRequestMsg, NetworkManager.ServerClientId, w);
                }
            }
        }

        /// <summary>
        /// Uses an ability on an enemy or piece of equipment over the network.
        /// On the host it takes effect immediately and is sent to everyone else.
        /// On anyone else it is asked of the host, who then does it for all of us.
        /// </summary>
        public static void RequestAbility(AbilityType type, ulong targetNetId)
        {
            NetworkManager nm = NetworkManager.Singleton;
            CustomMessagingManager mgr = nm?.CustomMessagingManager;
            if (nm == null || mgr == null) return;

            // The host needs no round trip.
            if (nm.IsServer)
            {
                BroadcastAbility(type, targetNetId);
                return;
            }

            // The payload is 9 bytes: the ability as a byte, then the target's network id.
            // OnAbilityRequest reads them in this order.
            using (var w = new FastBufferWriter(sizeof(byte) + sizeof(ulong), Allocator.Temp))
            {
                byte t = (byte)type;
                w.WriteValueSafe(in t);
                w.WriteValueSafe(in targetNetId);
                mgr.SendNamedMessage(AbilityRequestMsg, NetworkManager.ServerClientId, w);
            }
        }

        /// <summary>
        /// Host only: applies the effect here and tells every other player to
        /// apply it too. Nobody else would see it otherwise, because each of us
        /// runs our own copy of the game for the enemies and the equipment.
        /// </summary>
        private static void BroadcastAbility(AbilityType type, ulong targetNetId)
        {
            // The value comes from the host's config, so every player applies the same strength
            // and duration.
            float value = Plugin.ModConfig.ValueOf(type);
            Plugin.Debug($"Host: {type} on object {targetNetId} (value {value}); applying it and telling the other players.");
            // Only clients register a handler for AbilityMsg, so this local call is the only place
            // the host applies the effect.
            ApplyAbility(type, targetNetId, value);

            CustomMessagingManager mgr = NetworkManager.Singleton.CustomMessagingManager;
            // The payload is 13 bytes: the byte type, the ulong target id, then the float value.
            // The order must match OnAbility.
            using (var w = new FastBufferWriter(sizeof(byte) + sizeof(ulong) + sizeof(float), Allocator.Temp))
            {
                byte t = (byte)type;
                w.WriteValueSafe(in t);
                w.WriteValueSafe(in targetNetId);
                w.WriteValueSafe(in value);
                mgr.SendNamedMessageToAll(AbilityMsg, w);
            }
        }

        private static void OnAbilityRequest(ulong senderId, FastBufferReader reader)
        {
            // These reads follow the order RequestAbility wrote them in.
            reader.ReadValueSafe(out byte type);
            reader.ReadValueSafe(out ulong targetNetId);
            BroadcastAbility((AbilityType)type, targetNetId);
        }

        private static void OnAbility(ulong senderId, FastBufferReader reader)
        {
            // These reads follow the order BroadcastAbility wrote them in.
            reader.ReadValueSafe(out byte type);
            reader.ReadValueSafe(out ulong targetNetId);
            reader.ReadValueSafe(out float value);
            Plugin.Debug($"Received {(AbilityType)type} on object {targetNetId} (value {value}) from the host.");
            ApplyAbility((AbilityType)type, targetNetId, value);
        }

        /// <summary>
        /// Does the effect to an object in this machine's copy of the game.
        /// </summary>
        private static void ApplyAbility(AbilityType type, ulong targetNetId, float value)
        {
            var spawned = NetworkManager.Singleton.SpawnManager.SpawnedObjects;
            // If the object isn't spawned here, the effect is skipped, not queued for later.
            if (!spawned.TryGetValue(targetNetId, out NetworkObject netObj))
            {
                // The object doesn't exist on this machine.
                Plugin.Debug($"{type}: object {targetNetId} does not exist on this machine, so nothing was done.");
                return;
            }

            switch (type)
            {
                case AbilityType.Stun:
                    EnemyAI enemy = netObj.GetComponent<EnemyAI>();
                    // Dead enemies are never stunned.
                    if (enemy != null && !enemy.isEnemyDead) AbilityEffects.Stun(enemy, value);
                    break;
                case AbilityType.TurretOff:
                    // Finds the turret on the object or on any child, inactive ones included, not
                    // only on the networked object itself.
                    Turret turretOff = netObj.GetComponentInChildren<Turret>(true);
                    if (turretOff != null) AbilityEffects.TurretOff(turretOff, value);
                    break;
                case AbilityType.TurretBerserk:
                    Turret turretAnger = netObj.GetComponentInChildren<Turret>(true);
                    if (turretAnger != null) AbilityEffects.TurretBerserk(turretAnger, value);
                    break;
                case AbilityType.MineOff:
                    Landmine minePester = netObj.GetComponentInChildren<Landmine>(true);
                    if (minePester != null) AbilityEffects.MineOff(minePester, value);
                    break;
                case AbilityType.MineDetonate:
                    Landmine mineDetonate = netObj.GetComponentInChildren<Landmine>(true);
                    if (mineDetonate != null) AbilityEffects.MineDetonate(mineDetonate, value);
                    break;
                case AbilityType.PlayerHeal:
                    PlayerControllerB healTarget = netObj.GetComponentInChildren<PlayerControllerB>(true);
                    // The heal amount travels as a float. The setting is a whole number from 1 to
                    // 100, so the cast gives it back exactly.
                    if (healTarget != null) AbilityEffects.PlayerHeal(healTarget, (int)value);
                    break;
                case AbilityType.PlayerStamina:
                    PlayerControllerB tireTarget = netObj.GetComponentInChildren<PlayerControllerB>(true);
                    if (tireTarget != null) AbilityEffects.PlayerStamina(tireTarget, value);
                    break;
            }
        }

        /// <summary>
        /// The caller owns the returned writer and must dispose it; both callers do this with
        /// using.
        /// </summary>
        private static FastBufferWriter BuildCostWriter()
        {
            AbilityType[] all = (AbilityType[])Enum.GetValues(typeof(AbilityType));
            // The size is exact: a 4-byte count plus 5 bytes per ability. With 7 abilities: 4 + 7
            // × 5 = 39 bytes.
            var writer = new FastBufferWriter(sizeof(int) + all.Length * (sizeof(byte) + sizeof(int)), Allocator.Temp);
            int count = all.Length;
            writer.WriteValueSafe(in count);
            foreach (AbilityType t in all)
            {
                byte b = (byte)t;
                writer.WriteValueSafe(in b);
                // These are the host's own settings, since only the host builds this message.
                int cost = Plugin.ModConfig.CostEntry(t).Value;
                writer.WriteValueSafe(in cost);
            }
            return writer;
        }

        private static void OnCostRequest(ulong senderId, FastBufferReader reader)
        {
            CustomMessagingManager mgr = NetworkManager.Singleton.CustomMessagingManager;
            using (FastBufferWriter writer = BuildCostWriter())
            {
                // Replies only to the player who asked.
                mgr.SendNamedMessage(CostMsg, senderId, writer);
                Plugin.Debug($"Host sent its ability costs to player {senderId}.");
            }
        }

        /// <summary>
        /// Host only: sends the host's costs to everyone right away, instead of
        /// waiting for each player's menu to open. Does nothing unless this is a
        /// listening host.
        /// </summary>
        public static void BroadcastCosts()
        {
            NetworkManager nm = NetworkManager.Singleton;
            CustomMessagingManager mgr = nm?.CustomMessagingManager;
            // Clients and offline play return here, so changing a cost on a client never affects
            // anyone else.
            if (nm == null || mgr == null || !nm.IsListening || !nm.IsServer) return;
            using (FastBufferWriter writer = BuildCostWriter())
            {
                mgr.SendNamedMessageToAll(CostMsg, writer);
                Plugin.Debug("Host sent its ability costs to everyone (a host setting changed).");
            }
        }

        private static void OnCosts(ulong senderId, FastBufferReader reader)
        {
            // The old entries are cleared first, so the received set replaces them instead of
            // merging with them.
            HostCosts.Clear();
            reader.ReadValueSafe(out int count);
            // The count comes from the host's message. Each entry is one byte for the type and one
            // int for the cost.
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out byte type);
                reader.ReadValueSafe(out int cost);
                HostCosts[(AbilityType)type] = cost;
            }
            Plugin.Log.LogInfo($"Received {count} host ability costs.");
        }
    }

}
