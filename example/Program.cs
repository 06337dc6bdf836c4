// The host's part, as BepInEx and the game do it: load the plug-in, then play one short battle
// through the stand-in game's methods. The config and the log land under BepInEx/ in the current folder.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using ZeR;
using ZephyrPassives;

// As BepInEx: construct the plug-in and load it.
new Plugin().Load();

// As the game: a gun that heals its user, a bullet that paralyses, one party member and one enemy.
DataManager.Instance = new DataManager();
AddWeapon("2gun", "userhp+", 10);
AddWeapon("3bullet", "a_para", 1);
ZRGame.Instance = new ZRGame { Eld = 500 };

var member = new ZRGame.MemberData { DialogueName = "Hero" };
member.EquipIDs[0] = "2gun";
member.EquipIDs[1] = "3bullet";
member.EventSkills.AddRange(new[] { "a_vamp", "a_steal", "a_temp", "a_magic" });
member.CheckStat();
var hero = NewUnit(true, 90, str: 60);
hero._memberData = member;

var skeleton = NewUnit(false, 150, str: 45);
skeleton._enemyData = new EnemyPartyData.EnemyData { ID = "skeleton", Skills = new Il2CppStringArray(new[] { "poiatt", "a_steal" }) };

var runner = new BattleRunner();
runner.InitializeBattle(hero, skeleton);
for (int turn = 1; turn <= 2; turn++)
{
    Time.frameCount++;
    Console.WriteLine($"-- turn {turn}");
    Hit(hero, skeleton, critical: turn == 1);
    Hit(skeleton, hero, critical: turn == 1);
    BattleRunner.TurnControl.CheckPoison(hero);
    runner.ProcessFrame();
    hero.EndTurn();
    skeleton.EndTurn();
}
hero.SubMp(7);

Console.WriteLine("-- end of battle");
foreach (var unit in new[] { hero, skeleton })
    Console.WriteLine($"{Name(unit)}: HP {unit.Stat.Hp}/{unit.Stat.MaxHp}, MP {unit.Stat.Mp}, XP {unit.Stat.Xp}/{unit.Stat.MaxXp}");
Console.WriteLine($"party ELD: {ZRGame.Instance.Eld}");

static string Name(BattleUnitPlayer unit) => unit._memberData?.DialogueName ?? unit._enemyData.ID;

static void AddWeapon(string id, string effect, int value)
{
    var data = new CommonData();
    data.Effects.Add(new CommonData.Effect { ID = effect, Value = value });
    DataManager.Instance.WeaponDatas[id] = data;
}

static BattleUnitPlayer NewUnit(bool isPlayer, int hp, int str)
{
    var unit = new BattleUnitPlayer { IsPlayer = isPlayer };
    var s = unit.Stat;
    s.Hp = hp;
    s.MaxHp = 200;
    s.Mp = 40;
    s.MaxXp = 100;
    s.Str = str; s.Dex = 30; s.Int = 20; s.Ac = 10; s.Mr = 5;
    return unit;
}

static void Hit(BattleUnitPlayer attacker, BattleUnitPlayer target, bool critical)
{
    target.Stat.Damage.Missed = false;
    target.Stat.Damage.Critical = critical;
    BattleUnitPlayer.CalcDamage(attacker.Stat, target.Stat);
    Console.WriteLine($"{Name(attacker)} hits {Name(target)} for {target.Stat.Damage.Amount}");
    target.ApplyDamage();
}
