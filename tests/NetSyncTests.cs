/*
 * Checks the addon's network path between two NetworkManager objects: the shared Host from Scene
 * and the listening client made here. Messages are not delivered on their own, so Carry hands each
 * recorded message from one manager to the other and makes the receiver the Singleton while it is
 * handled. Both sides read the same Cfg object, so changing a setting just before a Carry stands
 * for the receiving machine's setting. The tests cover an ability request going through the host,
 * the host's costs shown on the client until its session ends, and the host pushing its costs
 * after a cost setting changes.
 */
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace PoltergeistPlus.Tests;

/// <summary>This machine as a client of the Host manager; the test carries messages between the two.</summary>
public class NetSyncTests : Scene
{
    /// <summary>
    /// The sender id the Host sees when Carry hands it the client's messages.
    /// </summary>
    private const ulong ClientId = 1;
    private static readonly Vector3 Ahead = new(0f, 0f, 3f);
    /// <summary>
    /// While IsListening is true the client counts as being in a session; the cost test turns it
    /// off to end that session.
    /// </summary>
    private readonly NetworkManager _client = new() { IsListening = true };
    private readonly EnemyAI _enemy;

    public NetSyncTests()
    {
        _enemy = Spawn<EnemyAI>("Enemy", Ahead, 19, trigger: true);
        NetworkManager.Singleton = _client;
        // Spawning again after the client becomes Singleton puts the enemy on the client's side
        // too, which the skip check later removes on purpose.
        _enemy.GetComponent<NetworkObject>().Spawn();
        // The client's startup messages, such as the cost request, are sent during this frame.
        Frames(1); // the client joins
    }

    [Fact]
    public void ClientAbilityGoesThroughTheHostWithTheHostsValue()
    {
        Aim(Ahead);
        Press("r");
        // Power drops on the client at once, while the stun waits for the host's answer.
        Assert.Equal(20f, Power);
        Assert.Equal(0f, _enemy.stunNormalizedTimer); // not until the host says so
        Assert.Contains(_client.CustomMessagingManager.Sent, m => m.Name == "PoltergeistPlus_AbilityRequest" && m.To == NetworkManager.ServerClientId);

        Cfg.StunTime.Value = 5f; // the host's setting
        Carry(_client, Host, ClientId);
        Assert.Equal(5f, _enemy.stunNormalizedTimer);
        var sent = Host.CustomMessagingManager.Sent.Find(m => m.Name == "PoltergeistPlus_Ability");
        // A null To marks a message sent to every client.
        Assert.Null(sent.To);

        _enemy.SetEnemyStunned(false);
        Cfg.StunTime.Value = 1f; // the client's own setting
        Carry(Host, _client, NetworkManager.ServerClientId);
        // The client's own setting is now 1, yet the timer reads 5, so the stun time comes from
        // the host's message and not from the receiving machine's config.
        Assert.Equal(5f, _enemy.stunNormalizedTimer);

        // A machine without the target skips it.
        _enemy.SetEnemyStunned(false);
        Cfg.ShowDebugLogs.Value = true;
        // With its spawned objects cleared, the client no longer knows the message's object id.
        _client.SpawnManager.SpawnedObjects.Clear();
        // The earlier Carry cleared the Host's Sent list, so the captured bytes are delivered
        // directly.
        _client.CustomMessagingManager.Receive(sent.Name, NetworkManager.ServerClientId, sent.Bytes);
        Assert.Equal(0f, _enemy.stunNormalizedTimer);
        Assert.Contains(Log, l => l.StartsWith("[Info] [debug] Stun: object") && l.EndsWith("does not exist on this machine, so nothing was done."));
    }

    [Fact]
    public void ClientShowsTheHostsCostsUntilTheSessionEnds()
    {
        // This request was queued by the constructor's frame, with no Carry needed.
        Assert.Contains(_client.CustomMessagingManager.Sent, m => m.Name == "PoltergeistPlus_CostRequest" && m.To == NetworkManager.ServerClientId);
        Cfg.StunCost.Value = 30; // the host's setting
        Carry(_client, Host, ClientId);
        Assert.Contains(Host.CustomMessagingManager.Sent, m => m.Name == "PoltergeistPlus_Costs" && m.To == ClientId);
        Cfg.StunCost.Value = 80; // the client's own setting
        Carry(Host, _client, NetworkManager.ServerClientId);
        Assert.Contains("[Info] Received 7 host ability costs.", Log);

        Aim(Ahead);
        Assert.EndsWith("Stun enemy : [R] (30)", Me.cursorTip.text);
        // Once the client stops listening, it drops the host's costs within the frames that follow
        // and shows its own setting of 80.
        _client.IsListening = false;
        Frames(10);
        Assert.EndsWith("Stun enemy : [R] (80)", Me.cursorTip.text);
    }

    [Fact]
    public void HostSendsItsCostsToEveryoneWhenAHostSettingChanges()
    {
        NetworkManager.Singleton = Host;
        Frames(1);
        Cfg.RainbowHeader.Value = false; // a Controls setting
        // A Controls setting sends nothing, while a cost setting sends exactly one Costs message
        // to all clients.
        Assert.Empty(Host.CustomMessagingManager.Sent);
        Cfg.HealCost.Value = 10;
        var (name, to, _) = Assert.Single(Host.CustomMessagingManager.Sent);
        Assert.Equal(("PoltergeistPlus_Costs", null), (name, to));
    }
}
