/*
 * Checks the damage amounts and side effects of the loaded plug-in's passives by dealing whole
 * hits on the game stub. Each test builds a fresh Game, where both units have 200/200 HP, Str 50,
 * Dex 40, Int 30, Ac 10 and Mr 5, and the party has 100 ELD. It then hits with Game.Hit, so the
 * unpatched amount is power minus defense: a plain hit is 50 - 10 = 40. Settings are flipped
 * through Host.With, which restores them afterwards, and log output is read through Host.LogOf.
 */
using System;
using Xunit;
using ZeR;
using ZephyrPassives;
using static ZeR.BattleUnitPlayer;

[Collection("Game")]
public class DamageTests
{
    [Fact]
    public void Guts_BoostsBothSidesDuringEveryCalcAtLowHp_AndRestoresExactly()
    {
        var game = new Game(Passives.Guts);
        // The enemy gets Guts too, so the boost can be checked on both sides.
        game.EnemySkills.Add(Passives.Guts);
        game.Start();
        BattleStat p = game.Player.Stat, e = game.Enemy.Stat;
        // At 101 of 200 HP neither side is boosted, so the hit stays 50 - 10 = 40.
        p.Hp = e.Hp = 101;
        Assert.Equal(40, Game.Hit(CalcDamage, game.Player, game.Enemy));

        // At exactly 100 HP, half of 200, both sides are boosted by 1.3: Str, Dex and Int become
        // 65, 52 and 39, against Ac 13 and Mr 6, where 5 × 1.3 = 6.5 is expected as 6.
        p.Hp = e.Hp = 100;
        foreach (var (calc, expected) in new (Action<BattleStat, BattleStat>, int)[]
                 { (CalcDamage, 65 - 13), (CalcDamageSpecial, 52 - 13), (CalcDamageMagic, 39 - 6),
                   (CalcSimulatedDamage, 65 - 13), (CalcSimulatedDamageMagic, 39 - 6) })
        {
            calc(p, e);
            Assert.Equal(expected, e.Damage.Amount);
            // Every calc must leave all ten stats at their base values, so the boost holds only
            // inside the call.
            Assert.Equal((50, 40, 30, 10, 5), (p.Str, p.Dex, p.Int, p.Ac, p.Mr));
            Assert.Equal((50, 40, 30, 10, 5), (e.Str, e.Dex, e.Int, e.Ac, e.Mr));
        }
        // A null target throws out of the calc; Str must still be 50 afterwards, so a thrown call
        // leaves no boost behind.
        Assert.Throws<NullReferenceException>(() => CalcDamage(p, null));
        Assert.Equal(50, p.Str);
    }

    [Fact]
    public void DevilRing_MultipliesMagicDamage_UpToTheCap()
    {
        var game = new Game();
        BattleStat p = game.Player.Stat, e = game.Enemy.Stat;
        // This item in slot 2 doubles magic damage in both the real and the simulated calc: (30 -
        // 5) × 2 = 50. A physical hit stays 40.
        game.Player._memberData.EquipIDs[2] = "aevrin";
        Assert.Equal(50, Game.Hit(CalcDamageMagic, game.Player, game.Enemy));
        CalcSimulatedDamageMagic(p, e);
        Assert.Equal(50, e.Damage.Amount);
        Assert.Equal(40, Game.Hit(CalcDamage, game.Player, game.Enemy));
        // A miss gives 0, and doubling keeps it 0.
        e.Damage.Missed = true;
        CalcDamageMagic(p, e);
        Assert.Equal(0, e.Damage.Amount);
        // (60000 - 5) × 2 = 119990 is expected to be cut to 99999.
        p.Int = 60000;
        Assert.Equal(99999, Game.Hit(CalcDamageMagic, game.Player, game.Enemy));
    }

    [Fact]
    public void HealingShot_TurnsAHitIntoOneHealOfIntTimesOnePointFour()
    {
        var game = new Game();
        Game.Weapon("2gun");
        Game.Weapon("3heal", (Passives.HealBullet, 1));
        game.Player._memberData.EquipIDs[0] = "2gun";
        game.Player._memberData.EquipIDs[1] = "3heal";
        game.Enemy.Stat.Hp = 150;
        // The hit deals nothing and heals instead: 150 + 30 × 1.4 = 192.
        Assert.Equal(0, Game.Hit(CalcDamage, game.Player, game.Enemy));
        Assert.Equal(192, game.Enemy.Stat.Hp);
        // A further ApplyDamage gives no second heal.
        game.Enemy.ApplyDamage();
        Assert.Equal(192, game.Enemy.Stat.Hp);
        // A special hit heals too, and the log gives 8, the HP actually gained up to the 200 cap,
        // not the full 42.
        Assert.Contains("회복 8", Host.LogOf(() => Assert.Equal(0, Game.Hit(CalcDamageSpecial, game.Player, game.Enemy))));
        Assert.Equal(200, game.Enemy.Stat.Hp);
    }

    [Fact]
    public void Undead_TakesNoPhysicalOrSpecialDamageFromAnElementlessWeapon()
    {
        var game = new Game();
        game.EnemySkills.Add("undead");
        // Start must follow the Add, since only Start copies EnemySkills into the enemy's data.
        game.Start();
        Assert.Equal(0, Game.Hit(CalcDamage, game.Player, game.Enemy));
        Assert.Equal(0, Game.Hit(CalcDamageSpecial, game.Player, game.Enemy));
        Assert.Equal(25, Game.Hit(CalcDamageMagic, game.Player, game.Enemy));
        Host.With(Plugin.Cfg.UndeadImmunity, false, () => Assert.Equal(40, Game.Hit(CalcDamage, game.Player, game.Enemy)));
        game.Player.Stat.WeaponElement = 1;
        // An element of 1 on the attacker's weapon lets the full 40 through.
        Assert.Equal(40, Game.Hit(CalcDamage, game.Player, game.Enemy));
    }

    [Fact]
    public void Critical_AddsTheWeaponsShareOfCurrentHp_AndACriLeavesOneHp()
    {
        var game = new Game();
        Game.Weapon("1axe", (Passives.CriticalHpMinus, 25));
        game.Player._memberData.EquipIDs[0] = "1axe";
        Assert.Equal(40, Game.Hit(CalcDamage, game.Player, game.Enemy));
        // The enemy is at 160 after the first hit, and 25% of that is 40, so the critical deals 40
        // + 40.
        Assert.Equal(40 + 40, Game.Hit(CalcDamage, game.Player, game.Enemy, critical: true));

        var cri = new Game(Passives.Critical);
        Assert.Equal(40, Game.Hit(CalcDamage, cri.Player, cri.Enemy));
        // The critical is raised to the enemy's current 160 HP minus one, which leaves exactly 1.
        Assert.Equal(159, Game.Hit(CalcDamage, cri.Player, cri.Enemy, critical: true));
        Assert.Equal(1, cri.Enemy.Stat.Hp);
    }

    [Fact]
    public void VampireAndSteal_DrainTheHpDropOfANonMagicHit()
    {
        var game = new Game(Passives.Vampire, Passives.Steal);
        game.Player.Stat.Hp = 100;
        // The 40 damage drains 40 × 0.3 = 12 HP and 40 × 0.05 = 2 ELD. The poison tick of 200 / 10
        // = 20 that follows drains nothing, as the totals show.
        Game.Hit(CalcDamage, game.Player, game.Enemy);
        game.Enemy.Stat.Poison = 9999;
        BattleRunner.TurnControl.CheckPoison(game.Enemy);
        Assert.Equal((112, 102), (game.Player.Stat.Hp, ZRGame.Instance.Eld));
        // A magic hit of 25 drains nothing while IncludeMagic is off.
        Game.Hit(CalcDamageMagic, game.Player, game.Enemy);
        Assert.Equal((112, 102), (game.Player.Stat.Hp, ZRGame.Instance.Eld));
        // With IncludeMagic on, the same 25 drains 7 HP (7.5 truncated) and 1 ELD (1.25
        // truncated).
        Host.With(Plugin.Cfg.DrainIncludesMagic, true, () => Game.Hit(CalcDamageMagic, game.Player, game.Enemy));
        Assert.Equal((119, 103), (game.Player.Stat.Hp, ZRGame.Instance.Eld));
    }

    [Fact]
    public void Steal_ByAnEnemyTakesPartyEld_NeverBelowZero()
    {
        var game = new Game();
        game.EnemySkills.Add(Passives.Steal);
        game.Start();
        // The enemy's 40-damage hit takes 2 ELD from the party.
        Game.Hit(CalcDamage, game.Enemy, game.Player);
        Assert.Equal(98, ZRGame.Instance.Eld);
        ZRGame.Instance.Eld = 1;
        // With 1 ELD left, the 2 ELD steal stops at 0.
        Game.Hit(CalcDamage, game.Enemy, game.Player);
        Assert.Equal(0, ZRGame.Instance.Eld);
    }

    [Fact]
    public void WeaponRecoverAndRecoil_OncePerNonMagicHit_RecoilLeavesOneHp()
    {
        var game = new Game();
        var p = game.Player.Stat;
        Game.Weapon("1life", (Passives.UserHpPlus, 10));
        Game.Weapon("1blood", (Passives.UserHpMinus, 25));
        game.Player._memberData.EquipIDs[0] = "1life";
        p.Hp = 100;
        // The recovery is a tenth of max HP 200, which is 20, paid once for the physical hit.
        // Neither the extra ApplyDamage nor the magic hit adds more, so HP goes from 100 to 120.
        Game.Hit(CalcDamage, game.Player, game.Enemy);
        game.Enemy.ApplyDamage();
        Game.Hit(CalcDamageMagic, game.Player, game.Enemy);
        Assert.Equal(120, p.Hp);

        game.Player._memberData.EquipIDs[0] = "1blood";
        // The recoil is a quarter of 200: 120 - 50 = 70.
        Game.Hit(CalcDamage, game.Player, game.Enemy);
        Assert.Equal(70, p.Hp);
        p.Hp = 30;
        // From 30 HP the 50 recoil would kill, so the attacker is left at 1.
        Game.Hit(CalcDamage, game.Player, game.Enemy);
        Assert.Equal(1, p.Hp);
    }

    [Fact]
    public void Predictions_ChangeTheAmountButRecordNoHitAndWriteNoTrace()
    {
        var game = new Game(Passives.Critical, Passives.Vampire);
        BattleStat p = game.Player.Stat, e = game.Enemy.Stat;
        p.Hp = 100;
        // There are three prediction paths: the AI's two choice helpers, and a calc run with
        // IsSimulatedDamageCalc set. The flag is cleared in finally, so a throw cannot leave later
        // calcs in prediction mode.
        foreach (Action predict in new Action[]
                 {
                     () => game.Player.AddChoices_Attack(game.Enemy),
                     () => game.Player.AddChoices_Special(game.Enemy),
                     () => { IsSimulatedDamageCalc = true; try { CalcDamage(p, e); } finally { IsSimulatedDamageCalc = false; } },
                 })
        {
            // The roll is the caller's, so it is set again each round. With Critical set, the
            // amount becomes 200 - 1 = 199.
            e.Damage.Critical = true;
            Assert.Equal("", Host.LogOf(predict));
            Assert.Equal(199, e.Damage.Amount);
            // A real 199 hit would drain 59 HP through Vampire; the player staying at 100 shows
            // that the prediction recorded no hit.
            game.Enemy.ApplyDamage();
            Assert.Equal(100, p.Hp);
            e.Hp = 200;
        }
    }

    [Fact]
    public void EnemyPassives_ComeFromDataSkillsAndWeapons_OnlyWithApplyToEnemies()
    {
        var game = new Game();
        BattleStat p = game.Player.Stat, e = game.Enemy.Stat;
        Game.Weapon("2claw", (Passives.UserHpPlus, 10));
        Game.Weapon("3fang", (Passives.Vampire, 1));
        game.Enemy._enemyData.Weapon1 = "2claw";
        game.Enemy._enemyData.Weapon2 = "3fang";
        game.EnemySkills.Add("poiatt");
        game.Start();
        e.Hp = 100;
        // The 40-damage hit heals the enemy by 20 (a tenth of 200) plus 40 × 0.3 = 12, so 100 + 32
        // = 132. It also poisons the player for 9999.
        Game.Hit(CalcDamage, game.Enemy, game.Player, critical: true);
        Assert.Equal((132, 9999), (e.Hp, p.Poison));

        p.Poison = 0;
        Host.With(Plugin.Cfg.ApplyToEnemies, false, () =>
        {
            // Start runs inside With, so the enemy's passives are gathered again while
            // ApplyToEnemies is off.
            game.Start();
            Game.Hit(CalcDamage, game.Enemy, game.Player, critical: true);
        });
        Assert.Equal((132, 0), (e.Hp, p.Poison));
    }
}
