/*
 * Exercises passive and equipment skills: Mp cost halving, Xp gain multiplication against the
 * Anger fill, Berserk's Xp payout, the character window's skill list, and the equipment skills
 * that CheckStat collects. The Game collection keeps these tests from running in parallel with
 * others that share its state.
 */
using System.Linq;
using Xunit;
using ZeR;
using ZephyrPassives;

[Collection("Game")]
public class SkillTests
{
    [Fact]
    public void GodsBlessing_RoundsTheCostUp_AndLeavesZeroOrNegativeCosts()
    {
        var game = new Game(Passives.HalfMagicCost);
        game.Player.SubMp(7);
        Assert.Equal(48, game.Player.Stat.Mp);
        game.Player.SubMp(0);
        // A cost of -3 raises Mp by the full 3, from 48 to 51, so zero and negative costs skip the
        // halving.
        game.Player.SubMp(-3);
        Assert.Equal(51, game.Player.Stat.Mp);
        // The enemy lacks the passive and pays the full cost.
        game.Enemy.SubMp(7);
        Assert.Equal(43, game.Enemy.Stat.Mp);
    }

    [Fact]
    public void HotBlood_MultipliesOneCallsGainButNotAngersFill()
    {
        var game = new Game(Passives.HotBlood, Passives.Anger);
        // HotBlood doubles a single call's gain from 10 to 20, and AddXp returns the gain as
        // applied.
        Assert.Equal(20, game.Player.AddXp(10));
        game.Player.EndTurn();
        BattleUnitPlayer.UpdateXp(game.Player.Stat);
        Assert.Equal(20 + 4 * BattleUnitPlayer.TurnXp, game.Player.Stat.Xp);
        game.Enemy.EndTurn();
        Assert.Equal(BattleUnitPlayer.TurnXp, game.Enemy.Stat.Xp);

        game.Player.Stat.Hp = 50;
        // At 50 Hp, Anger sets Xp to exactly 1000, unmultiplied, and only the first of the two log
        // strings may appear.
        string log = Host.LogOf(game.Runner.ProcessFrame);
        Assert.Equal(1000, game.Player.Stat.Xp);
        Assert.Contains("분노", log);
        Assert.DoesNotContain("열혈", log);
    }

    [Fact]
    public void Berserk_AddsXpOnlyWhenRunAtTheTurnEndFrame()
    {
        var game = new Game();
        game.Player.AttackFrame = 99;
        // The identical call gives 0 Xp the first time and 15 the second, so the payout depends on
        // state that the first call leaves on the unit.
        BattleAttackDelegates.Skill_Berserk(game.Player);
        Assert.Equal(0, game.Player.Stat.Xp);
        BattleAttackDelegates.Skill_Berserk(game.Player);
        Assert.Equal(15, game.Player.Stat.Xp);
    }

    [Fact]
    public void CharacterWindow_AppendsThePassivesOnceToTheActiveSkills()
    {
        var member = new Game("k_fire", "a_vamp", "a_luck").Player._memberData;
        // Index 7 lists the active skill followed by the passives, and 6 lists the passives alone.
        // Turning the config off drops the passives from 7.
        string[] Ids(int index) => UIUnitInven1.BuildScrollDataList(member, index).Select(c => c.SkillID).ToArray();
        Assert.Equal(new[] { "k_fire", "a_vamp", "a_luck" }, Ids(7));
        Assert.Equal(new[] { "a_vamp", "a_luck" }, Ids(6));
        Host.With(Plugin.Cfg.ShowPassivesInCharacterWindow, false, () => Assert.Equal(new[] { "k_fire" }, Ids(7)));
    }

    [Fact]
    public void CheckStat_AddsTheEquipmentSkillsOnce()
    {
        var member = new Game().Player._memberData;
        Game.Weapon("2gun");
        Game.Weapon("3bullet", (Passives.Paralyze, 1), (Passives.HealBullet, 1), (Passives.Vampire, 1));
        member.EquipIDs[0] = "2gun";
        member.EquipIDs[1] = "3bullet";
        member.EquipIDs[3] = "ababa";
        member.EventSkills.Add("a_crt");
        // The second call checks that the list is rebuilt rather than appended to, since each
        // expected id appears once.
        member.CheckStat();
        member.CheckStat();
        Assert.Equal(new[] { "k_bsk", "a_cri", "a_para", "a_vamp" }, member.EquipSkills);
    }
}
