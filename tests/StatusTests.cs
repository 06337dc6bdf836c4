/*
 * Checks how ailments are set, cleared and reported. It covers immunity passives wiping their
 * ailments each frame on both units, immunity coming before the poison tick, Anger's one-shot Xp
 * fill, battle start resetting per-battle state, critical hits inflicting ailments, and an item
 * that clears them. Assertions on ZREventBehaviour.Sent show one status-change event per unit
 * whose statuses change, and none when nothing changes.
 */
using System;
using Xunit;
using ZeR;
using ZephyrPassives;
using static ZeR.BattleUnitPlayer;

[Collection("Game")]
public class StatusTests
{
    /// <summary>
    /// Poison and stone get distinct values, so the tuples show which ailments were cleared.
    /// </summary>
    private static void Afflict(BattleUnitPlayer unit)
    {
        var s = unit.Stat;
        s.Poison = 9999; s.Stone = 300; s.Silence = 5; s.Slow = 5; s.Curse = 5;
    }

    /// <summary>
    /// The order is poison, stone, silence, slow, curse.
    /// </summary>
    private static (int, int, int, int, int) Statuses(BattleUnitPlayer unit)
        => (unit.Stat.Poison, unit.Stat.Stone, unit.Stat.Silence, unit.Stat.Slow, unit.Stat.Curse);

    /// <summary>
    /// AntiPoison clears only poison, AntiParalysis only stone, and Luck all five. Both units carry
    /// the passive.
    /// </summary>
    [Theory]
    [InlineData(Passives.AntiPoison, 0, 300, 5)]
    [InlineData(Passives.AntiParalysis, 9999, 0, 5)]
    [InlineData(Passives.Luck, 0, 0, 0)]
    public void Immunity_ClearsItsStatusesAfterEachFrameOnBothSides(string passive, int poison, int stone, int others)
    {
        var game = new Game(passive);
        game.EnemySkills.Add(passive);
        game.Start();
        Afflict(game.Player);
        Afflict(game.Enemy);
        game.Runner.ProcessFrame();
        Assert.Equal((poison, stone, others, others, others), Statuses(game.Player));
        Assert.Equal((poison, stone, others, others, others), Statuses(game.Enemy));
        // There is one event per unit, player first. The second frame finds nothing to clear and
        // adds none, so the count stays at 2.
        Assert.Equal(new object[] { new ChangeStatEvent.OnChangeStatusEffect(game.Player), new ChangeStatEvent.OnChangeStatusEffect(game.Enemy) },
                     ZREventBehaviour.Sent);
        game.Runner.ProcessFrame();
        Assert.Equal(2, ZREventBehaviour.Sent.Count);
    }

    [Fact]
    public void Immunity_ComesBeforeThePoisonTick()
    {
        var game = new Game(Passives.AntiPoison);
        game.Player.Stat.Poison = game.Enemy.Stat.Poison = 9999;
        // Immunity clears the player's poison before it ticks, leaving 200 Hp, while the
        // unprotected enemy ends at 180.
        BattleRunner.TurnControl.CheckPoison(game.Player);
        BattleRunner.TurnControl.CheckPoison(game.Enemy);
        Assert.Equal(200, game.Player.Stat.Hp);
        Assert.Equal(180, game.Enemy.Stat.Hp);
    }

    [Fact]
    public void Anger_FillsXpOnceBelowTheLine_AndRearmsAboveIt()
    {
        var game = new Game(Passives.Anger);
        game.EnemySkills.Add(Passives.Anger);
        game.Start();
        var p = game.Player.Stat;
        // 61 Hp does not trigger Anger but 60 does, so the line is 60 inclusive.
        p.Hp = 61;
        game.Runner.ProcessFrame();
        Assert.Equal(0, p.Xp);
        p.Hp = 60;
        game.Runner.ProcessFrame();
        Assert.Equal(1000, p.Xp);
        Assert.Contains(new ChangeStatEvent.OnChangeXp(game.Player), ZREventBehaviour.Sent);

        // Anger stays spent while Hp remains low. Rising to 61 rearms it, and dropping to 30 fills
        // Xp again.
        p.Xp = 0;
        game.Runner.ProcessFrame();
        Assert.Equal(0, p.Xp);
        p.Hp = 61;
        game.Runner.ProcessFrame();
        p.Hp = 30;
        game.Runner.ProcessFrame();
        Assert.Equal(1000, p.Xp);

        p.Xp = 0;
        p.Hp = 61;
        game.Runner.ProcessFrame();
        // With the player at 0 Hp, neither side gets the fill, even though the enemy also holds
        // Anger and is at 10 Hp.
        p.Hp = 0;
        game.Enemy.Stat.Hp = 10;
        game.Runner.ProcessFrame();
        Assert.Equal(0, p.Xp);
        Assert.Equal(0, game.Enemy.Stat.Xp);
    }

    [Fact]
    public void BattleStart_ClearsPendingHitsAngerFlagsAndThePassiveCache()
    {
        var game = new Game(Passives.Vampire, Passives.Anger);
        var p = game.Player.Stat;
        var skills = game.Player._memberData.EquipSkills;
        foreach (Action<BattleUnitPlayer, BattleUnitPlayer> start in new Action<BattleUnitPlayer, BattleUnitPlayer>[]
                 { game.Runner.InitializeBattle, game.Runner.InitializeEventBattle })
        {
            Game.Hit(CalcDamage, game.Player, game.Enemy);
            p.Hp = 30;
            game.Runner.ProcessFrame();
            // AntiPoison is added after the first frame, so it only works below if the start call
            // rebuilds the passive cache.
            skills.Add(Passives.AntiPoison);

            start(game.Player, game.Enemy);
            p.Xp = 0;
            p.Poison = 9999;
            game.Runner.ProcessFrame();
            // Xp 1000 shows the start rearmed Anger at 30 Hp, and poison 0 shows the new
            // AntiPoison was picked up.
            Assert.Equal(1000, p.Xp);
            Assert.Equal(0, p.Poison);
            // Hp stays 30, so the hit queued before the start is not applied.
            game.Enemy.ApplyDamage();
            Assert.Equal(30, p.Hp);
            skills.Remove(Passives.AntiPoison);
            game.Enemy.Stat.Hp = 200;
        }
    }

    [Fact]
    public void CriticalHit_PoisonsAndParalyses_OnlyOnANonMagicCritical()
    {
        var game = new Game(Passives.PoisonAttack, Passives.Paralyze);
        Game.Hit(CalcDamage, game.Player, game.Enemy);
        // Neither a non-critical physical hit nor a critical magic hit inflicts anything. Only the
        // critical physical hit gives poison 9999 and stone 300, reported by a single event.
        Game.Hit(CalcDamageMagic, game.Player, game.Enemy, critical: true);
        Assert.Equal((0, 0, 0, 0, 0), Statuses(game.Enemy));
        Game.Hit(CalcDamage, game.Player, game.Enemy, critical: true);
        Assert.Equal((9999, 300, 0, 0, 0), Statuses(game.Enemy));
        Assert.Equal(new object[] { new ChangeStatEvent.OnChangeStatusEffect(game.Enemy) }, ZREventBehaviour.Sent);
    }

    [Fact]
    public void CriticalHit_SparesImmuneAndDeadTargets_AndABulletParalyses()
    {
        var game = new Game(Passives.PoisonAttack);
        Game.Weapon("2gun");
        Game.Weapon("3stun", (Passives.Paralyze, 1));
        game.Player._memberData.EquipIDs[0] = "2gun";
        game.Player._memberData.EquipIDs[1] = "3stun";
        game.EnemySkills.Add(Passives.AntiPoison);
        game.Start();
        Game.Hit(CalcDamage, game.Player, game.Enemy, critical: true);
        // The enemy's AntiPoison blocks the poison, but the bullet's paralysis still lands.
        Assert.Equal((0, 300, 0, 0, 0), Statuses(game.Enemy));

        game.Enemy.Stat.Stone = 0;
        game.Enemy.Stat.Hp = 40;
        // At 40 Hp, the same critical hit leaves no ailment at all.
        Game.Hit(CalcDamage, game.Player, game.Enemy, critical: true);
        Assert.Equal((0, 0, 0, 0, 0), Statuses(game.Enemy));
    }

    [Fact]
    public void Papaver_ClearsTheFiveAilmentsButKeepsBless()
    {
        var game = new Game();
        Afflict(game.Player);
        game.Player.Stat.Bless = 3;
        // The ailments go to zero but Bless stays at 3, with one event for the player.
        BattleAttackDelegates.__c._ItemUse_Papaver_b__213_1(game.Player);
        Assert.Equal((0, 0, 0, 0, 0), Statuses(game.Player));
        Assert.Equal(3, game.Player.Stat.Bless);
        Assert.Equal(new object[] { new ChangeStatEvent.OnChangeStatusEffect(game.Player) }, ZREventBehaviour.Sent);
    }
}
