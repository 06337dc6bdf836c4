using System;
using System.IO;
using Xunit;
using ZeR;
using ZephyrPassives;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in once per process, as BepInEx does, in a temporary folder whose config file
/// already holds one edited value (Magic.CostRatio = 0.25).
/// </summary>
public sealed class Host : IDisposable
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "zephyr-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string ConfigPath = Path.Combine(Folder, "BepInEx", "config", Plugin.PluginGuid + ".cfg");
    public static readonly string LogPath = Path.Combine(Folder, "BepInEx", "LogOutput.log");

    public Host()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[Magic]\n\n## edited by the user\nCostRatio = 0.25\n");
        Directory.SetCurrentDirectory(Folder);
        new Plugin().Load();
    }

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>Runs action with one setting changed, as if the user had edited it.</summary>
    public static void With<T>(BepInEx.Configuration.ConfigEntry<T> setting, T value, Action action)
    {
        T saved = setting.Value;
        setting.Value = value;
        try { action(); }
        finally { setting.Value = saved; }
    }

    /// <summary>What the log gains while action runs.</summary>
    public static string LogOf(Action action)
    {
        long start = new FileInfo(LogPath).Length;
        action();
        using var file = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        file.Seek(start, SeekOrigin.Begin);
        return new StreamReader(file).ReadToEnd();
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<Host>
{
}

/// <summary>
/// A fresh battle of one party member against one enemy, set up as the game does it. Each unit:
/// HP 200/200, MP 50, XP 0/1000, Str 50, Dex 40, Int 30, Ac 10, Mr 5; the party has 100 ELD.
/// </summary>
public sealed class Game
{
    public readonly BattleRunner Runner = new BattleRunner();
    public readonly BattleUnitPlayer Player = NewUnit(true);
    public readonly BattleUnitPlayer Enemy = NewUnit(false);
    public readonly System.Collections.Generic.List<string> EnemySkills = new System.Collections.Generic.List<string>();

    public Game(params string[] playerSkills)
    {
        ZRGame.Instance = new ZRGame { Eld = 100 };
        DataManager.Instance = new DataManager();
        Player._memberData = new ZRGame.MemberData { DialogueName = "Hero" };
        Player._memberData.EquipSkills.AddRange(playerSkills);
        Enemy._enemyData = new EnemyPartyData.EnemyData { ID = "slime" };
        Start();
    }

    /// <summary>(Re)starts the battle, which also drops the plug-in's cached passives.</summary>
    public void Start()
    {
        Enemy._enemyData.Skills = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray(EnemySkills.ToArray());
        Runner.InitializeBattle(Player, Enemy);
        ZREventBehaviour.Sent.Clear();
    }

    public static void Weapon(string id, params (string Id, int Value)[] effects)
    {
        var data = new CommonData();
        foreach (var (effect, value) in effects) data.Effects.Add(new CommonData.Effect { ID = effect, Value = value });
        DataManager.Instance.WeaponDatas[id] = data;
    }

    /// <summary>One hit as the game deals it: the roll, the calc, then ApplyDamage. Returns the amount.</summary>
    public static int Hit(Action<BattleUnitPlayer.BattleStat, BattleUnitPlayer.BattleStat> calc,
                          BattleUnitPlayer attacker, BattleUnitPlayer target, bool critical = false)
    {
        target.Stat.Damage.Missed = false;
        target.Stat.Damage.Critical = critical;
        calc(attacker.Stat, target.Stat);
        int amount = target.Stat.Damage.Amount;
        target.ApplyDamage();
        return amount;
    }

    private static BattleUnitPlayer NewUnit(bool isPlayer)
    {
        var unit = new BattleUnitPlayer { IsPlayer = isPlayer };
        var s = unit.Stat;
        s.Hp = s.MaxHp = 200;
        s.Mp = 50;
        s.MaxXp = 1000;
        s.Str = 50; s.Dex = 40; s.Int = 30; s.Ac = 10; s.Mr = 5;
        return unit;
    }
}
