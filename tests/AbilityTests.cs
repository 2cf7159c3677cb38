/*
 * Each test aims the ghost at a spawned target, presses keys and runs frames, then checks the tip
 * text, the power left from a start of 100 and the target's state. Timed effects are checked a
 * little before and a little after their end. Only the heal test moves NetworkManager.Singleton to
 * a second machine and carries the host's messages to it.
 */
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace PoltergeistPlus.Tests;

public class AbilityTests : Scene
{
    private static readonly Vector3 Ahead = new(0f, 0f, 3f);
    private const int Enemies = 19;

    /// <summary>
    /// Resetting the tip before the frame leaves the game's line plus only what the addon added in
    /// that one frame.
    /// </summary>
    private string TipAt(Vector3 at)
    {
        Aim(at);
        Me.cursorTip.text = "Grab : [E]"; // what the game shows this frame
        Frames(1);
        return Me.cursorTip.text;
    }

    [Fact]
    public void AimingShowsEachKindsLinesUnderTheGamesTip()
    {
        // Each target sits 3 m out on its own axis, so only one is aimed at. The bracketed numbers
        // are power costs: 80 for a stun, 45 and 50 for the turret, 35 and 40 for the mine, 65 and
        // 35 for a player.
        Spawn<EnemyAI>("Enemy", new Vector3(3f, 0f, 0f), Enemies, trigger: true);
        Spawn<Turret>("Turret", new Vector3(-3f, 0f, 0f));
        Spawn<Landmine>("Landmine", new Vector3(0f, 3f, 0f), trigger: true);
        NewPlayer("Mate", new Vector3(0f, -3f, 0f));

        Assert.Equal("Grab : [E]\nStun enemy : [R] (80)", TipAt(new Vector3(3f, 0f, 0f)));
        Assert.Equal("Grab : [E]\nPester Turret : [E] (45)\nAnger Turret : [R] (50)", TipAt(new Vector3(-3f, 0f, 0f)));
        Assert.Equal("Grab : [E]\nPester Landmine : [E] (35)\nDetonate landmine : [R] (40)", TipAt(new Vector3(0f, 3f, 0f)));
        Assert.Equal("Grab : [E]\nHeal Player : [E] (65)\nEnergize Player : [R] (35)", TipAt(new Vector3(0f, -3f, 0f)));
        Assert.Equal("Grab : [E]", TipAt(new Vector3(0f, 0f, 6f))); // nothing there
    }

    [Fact]
    public void StunSpendsPowerAndHoldsTheEnemyForStunTime()
    {
        var enemy = Spawn<EnemyAI>("Enemy", Ahead, Enemies, trigger: true);
        Aim(Ahead);
        Press("r");
        // 100 - 80 leaves 20. At 60 frames a second, 170 frames are 2.83 s and 190 are 3.17 s, so
        // the stun ends between them.
        Assert.Equal(20f, Power);
        Frames(170); // 2.8 s
        Assert.True(enemy.stunNormalizedTimer > 0f);
        Frames(20);
        Assert.False(enemy.stunNormalizedTimer > 0f);
    }

    [Fact]
    public void PesteredTurretComesBackAndAngeredOneLastsAngerTime()
    {
        var turret = Spawn<Turret>("Turret", Ahead);
        Aim(Ahead);
        Press("e");
        Assert.False(turret.turretActive);
        // 100 - 45 leaves 55. The turret is still off at 3.33 s and back on at 3.67 s.
        Assert.Equal(55f, Power);
        Frames(200); // PesterTime 3.5 s
        Assert.False(turret.turretActive);
        Frames(20);
        Assert.True(turret.turretActive);

        Cfg.TurretBerserkTime.Value = 4f;
        Press("r");
        Assert.Equal(TurretMode.Berserk, turret.turretMode);
        // 55 - 50 leaves 5. With a 4 s berserk time it is still berserk at 3.83 s and back to
        // detection at 4.17 s, well before the stub's own 9 s timer would end it.
        Assert.Equal(5f, Power);
        Frames(230);
        Assert.Equal(TurretMode.Berserk, turret.turretMode);
        Frames(20);
        Assert.Equal(TurretMode.Detection, turret.turretMode);
    }

    [Fact]
    public void PesteredLandmineComesBackUnlessTurnOffTimeIsZero()
    {
        var mine = Spawn<Landmine>("Landmine", Ahead, trigger: true);
        Aim(Ahead);
        Press("e");
        Assert.False(mine.mineActivated);
        Assert.Equal(65f, Power);
        Frames(590);
        Assert.False(mine.mineActivated);
        Frames(20); // TurnOffTime 10 s
        Assert.True(mine.mineActivated);

        Cfg.MineOffTime.Value = 0f;
        Press("e");
        // With a turn-off time of zero, the mine is still off after 20 s.
        Frames(1200);
        Assert.False(mine.mineActivated);
    }

    [Fact]
    public void GhostDetonationHurtsWithGhostDamageWhileTheGamesOwnExplosionKills()
    {
        var mine = Spawn<Landmine>("Landmine", Ahead, trigger: true);
        var mate = NewPlayer("Mate", new Vector3(1f, 0f, 4f));
        Aim(Ahead);
        Press("r");
        Assert.True(mine.hasExploded);
        Assert.Equal(60f, Power);
        // The mine blows 1 m above its spot, 1.73 m from the mate, inside the stub's 5.7 m kill
        // range. The mate is left with 80 health, so the ghost's detonation deals 20 instead of
        // killing. The second mine's own explosion, 1.41 m away, does kill.
        Assert.Equal(80, mate.health);
        Assert.False(mate.isPlayerDead);

        Spawn<Landmine>("Other mine", new Vector3(2f, 0f, 4f), trigger: true).ExplodeMineServerRpc();
        Assert.True(mate.isPlayerDead);
    }

    [Fact]
    public void HealAndEnergizeApplyOnTheTargetedPlayersOwnMachine()
    {
        var mate = NewPlayer("Mate", Ahead);
        mate.health = 50;
        mate.sprintMeter = 0.1f;
        mate.isExhausted = true;
        Aim(Ahead);
        Press("e");
        Press("r");
        Assert.Equal(0f, Power);
        Assert.Equal(50, mate.health); // the ghost's machine has another local player

        var matesMachine = new NetworkManager { IsListening = true };
        NetworkManager.Singleton = matesMachine;
        mate.GetComponent<NetworkObject>().Spawn();
        GameNetworkManager.Instance.localPlayerController = mate;
        Frames(1);
        // Effects land only on the mate's own machine: health goes from 50 to 53, sprint from 0.1
        // to 0.6, and exhaustion ends.
        Carry(Host, matesMachine, NetworkManager.ServerClientId);

        Assert.Equal(53, mate.health);
        Assert.Equal(0.6f, mate.sprintMeter, 3);
        Assert.False(mate.isExhausted);
        Assert.Equal(53, Hud.healthShown);
        Assert.Contains(("A presence heals you", ""), Hud.Tips);
        Assert.Contains(("A presence energizes you", ""), Hud.Tips);
    }

    private class UpdatedPlayer { public int sprintMeter = 3; }

    [Fact]
    public void AFieldWhoseTypeChangedReadsAsTheFallbackAndIsNotWritten()
    {
        var player = new UpdatedPlayer();
        // The game's sprintMeter is a float but this one is an int. The read gives the fallback,
        // the write is refused, 3 is kept, and a warning naming the field is logged.
        Assert.Equal(0.5f, Reflect.GetField(player, "sprintMeter", 0.5f));
        Assert.False(Reflect.SetField(player, "sprintMeter", 1f));
        Assert.Equal(3, Reflect.GetFieldObject(player, "sprintMeter"));
        Assert.Contains(Log, line => line.StartsWith("[Warning]") && line.Contains("sprintMeter"));
    }

    [Fact]
    public void BlockedTargetsSayWhyAndPressingSpendsNothing()
    {
        var turret = Spawn<Turret>("Turret", Ahead);
        turret.turretActive = false;
        Assert.EndsWith("\nTurret is off", TipAt(Ahead)); // one line for both abilities
        Press("r");
        Assert.Equal(("Can't Do That", "Turret is off"), Hud.Tips[^1]);
        turret.turretActive = true;
        turret.EnterBerserkModeServerRpc(-1);
        Assert.EndsWith("\nTurret is berserk", TipAt(Ahead));

        Object.Destroy(turret.gameObject);
        var mine = Spawn<Landmine>("Landmine", Ahead, trigger: true);
        mine.mineActivated = false;
        Assert.EndsWith("\nLandmine is already off\nDetonate landmine : [R] (40)", TipAt(Ahead));
        mine.hasExploded = true;
        Assert.EndsWith("\nLandmine already exploded", TipAt(Ahead));
        Press("e");
        Assert.Equal(("Can't Do That", "Landmine already exploded"), Hud.Tips[^1]);
        // Every press met a blocked target, so no power was spent.
        Assert.Equal(100f, Power);
    }

    [Fact]
    public void TooLittlePowerShowsTheCostAndSpendsNothing()
    {
        var enemy = Spawn<EnemyAI>("Enemy", Ahead, Enemies, trigger: true);
        Power = 79f;
        Assert.EndsWith("\nNot Enough Power (80)", TipAt(Ahead));
        Press("r");
        Assert.Equal(("Not Enough Power", "Stun enemy costs 80"), Hud.Tips[^1]);
        Assert.Equal(79f, Power);
        Assert.Equal(0f, enemy.stunNormalizedTimer);
    }

    [Fact]
    public void SolidGeometryHidesWhatIsBehindIt()
    {
        NewPlayer("Mate", Ahead);
        GameObject wall = Make("Wall", new Vector3(0f, 0f, 1.5f));
        var collider = wall.AddComponent<SphereCollider>();
        // The solid wall at 1.5 m, radius 0.5, lies on the line to the mate at 3 m and hides it.
        Assert.Equal("Grab : [E]", TipAt(Ahead));
        collider.isTrigger = true; // a trigger volume doesn't hide it
        Assert.EndsWith("\nHeal Player : [E] (65)\nEnergize Player : [R] (35)", TipAt(Ahead));
    }
}
