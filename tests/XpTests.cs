using Xunit;
using ZeR;
using ZephyrPassives;

[Collection("Game")]
public class XpTests
{
    [Fact]
    public void HotBlood_MultipliesOneCallsGainButNotAngersFill()
    {
        var game = new Game(Passives.HotBlood, Passives.Anger);
        Assert.Equal(20, game.Player.AddXp(10));
        game.Player.EndTurn();
        Assert.Equal(20 + 2 * BattleUnitPlayer.TurnXp, game.Player.Stat.Xp);
        game.Enemy.EndTurn();
        Assert.Equal(BattleUnitPlayer.TurnXp, game.Enemy.Stat.Xp);

        game.Player.Stat.Hp = 50;
        string log = Host.LogOf(game.Runner.ProcessFrame);
        Assert.Equal(1000, game.Player.Stat.Xp);
        Assert.Contains("분노", log);
        Assert.DoesNotContain("열혈", log);
    }
}
