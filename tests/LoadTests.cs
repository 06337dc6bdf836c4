/*
 * Checks what the Host fixture's single plug-in load leaves behind. The config, which held only
 * the edited Magic.CostRatio 0.25, must gain every default entry, and the log must show the load
 * message. The tests also check that the edited ratio is in force, that trace logging follows
 * LogTriggers, and that errors in the battle frame are logged only up to a cap per place.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using ZeR;
using ZephyrPassives;

[Collection("Game")]
public class LoadTests
{
    [Fact]
    public void Load_WritesEveryDefaultKeepsTheEditedValueAndPatches()
    {
        string config = File.ReadAllText(Host.ConfigPath);
        foreach (string entry in new[]
        {
            "[General]", "ApplyToEnemies = True", "LogTriggers = True", "[UI]", "ShowPassivesInCharacterWindow = True",
            "[HotBlood]", "Multiplier = 2", "[Guts]", "HpRatio = 0.5", "StatMultiplier = 1.3", "[Anger]", "HpRatio = 0.3",
            "[Vampire]", "Ratio = 0.3", "IncludeMagic = False", "[Steal]", "Ratio = 0.05", "[Status]", "PoisonDuration = 9999",
            "ParalysisDuration = 300", "[Undead]", "Enabled = True", "[Berserk]", "Xp = 15", "[DevilRing]", "Multiplier = 2",
            "## 흡혈(a_vamp): 실제 준 피해 중 HP로 회복하는 비율.",
        })
            Assert.Contains(entry, config);
        // The pre-seeded value survives the load instead of being reset to its default.
        Assert.Contains("CostRatio = 0.25", config);
        Assert.Contains("패시브 구현 패치 적용", File.ReadAllText(Host.LogPath));

        // The edited 0.25 is the ratio in force: a cost of 8 becomes 2.
        var game = new Game(Passives.HalfMagicCost);
        game.Player.SubMp(8);
        // A cost of 8 × 0.25 = 2, so MP falls from 50 to 48.
        Assert.Equal(48, game.Player.Stat.Mp);
    }

    [Fact]
    public void Trace_IsLoggedOnlyWhileLogTriggersIsOn()
    {
        var game = new Game(Passives.HalfMagicCost);
        Assert.Contains("신의 축복: Hero MP 소모 8 -> 2", Host.LogOf(() => game.Player.SubMp(8)));
        Host.With(Plugin.Cfg.LogTriggers, false, () => Assert.Equal("", Host.LogOf(() => game.Player.SubMp(8))));
        // Both calls cost 2, so MP is 50 - 4 = 46: turning LogTriggers off stops the trace, not
        // the cost cut.
        Assert.Equal(46, game.Player.Stat.Mp);
    }

    [Fact]
    public void SafeRun_LogsTheFirstFiveErrorsOfAPlace_AndTheGameGoesOn()
    {
        // A runner before InitializeBattle has no units: the anger rule fails on the missing player.
        var runner = new BattleRunner();
        // Seven failing frames give only five logged errors for BattleFrame. ProcessFrame must
        // return each time, or LogOf would not return the log.
        string log = Host.LogOf(() => { for (int i = 0; i < 7; i++) runner.ProcessFrame(); });
        Assert.Equal(5, Regex.Matches(log, @"\[BattleFrame\] System\.NullReferenceException").Count);
    }
}
