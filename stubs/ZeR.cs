// Plain stand-in for the game's own types (namespace ZeR), the plug-in's host, which is not
// rebuilt: only the members the plug-in uses, named and shaped as it calls and patches them, with
// bodies just enough for the patches to show their effect.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ZeR
{
    public class BattleRunner
    {
        public BattleUnitPlayer Player;
        public BattleUnitPlayer Enemy;

        public void InitializeBattle(BattleUnitPlayer player, BattleUnitPlayer enemy)
        {
            Player = player;
            Enemy = enemy;
        }

        public void InitializeEventBattle(BattleUnitPlayer player, BattleUnitPlayer enemy)
        {
            Player = player;
            Enemy = enemy;
        }

        /// <summary>One frame of the battle; the host advances Time.frameCount.</summary>
        public void ProcessFrame()
        {
        }

        public static class TurnControl
        {
            /// <summary>A poisoned unit takes its tick through Damage and ApplyDamage.</summary>
            public static void CheckPoison(BattleUnitPlayer unit)
            {
                var stat = unit.Stat;
                if (stat.Poison <= 0) return;
                stat.Damage.Missed = false;
                stat.Damage.Critical = false;
                stat.Damage.Amount = Math.Max(1, stat.MaxHp / 10);
                unit.ApplyDamage();
            }
        }
    }

    public class BattleUnitPlayer : Il2CppObjectBase
    {
        public const int TurnXp = 10;

        public static bool IsSimulatedDamageCalc;

        public readonly BattleStat Stat;
        public int AttackFrame;
        public bool IsPlayer;
        public ZRGame.MemberData _memberData;
        public EnemyPartyData.EnemyData _enemyData;

        public BattleUnitPlayer() => Stat = new BattleStat { Owner = this };

        public bool IsAlive => Stat.Hp > 0;

        public void SubMp(int sub) => Stat.Mp -= sub;

        public static void UpdateXp(BattleStat stat) => stat.SetXP(stat.Xp + TurnXp);

        public void EndTurn() => Stat.SetXP(Stat.Xp + TurnXp);

        public int AddXp(int xp)
        {
            int before = Stat.Xp;
            Stat.SetXP(before + xp);
            return Stat.Xp - before;
        }

        // The hit roll (Damage.Missed, Damage.Critical) is the caller's, set on the target beforehand.
        private static int Formula(int power, int defense, BattleStat target)
            => target.Damage.Missed ? 0 : Math.Max(0, power - defense);

        public static void CalcDamage(BattleStat attacker, BattleStat target)
            => target.Damage.Amount = Formula(attacker.Str, target.Ac, target);

        public static void CalcDamageSpecial(BattleStat attacker, BattleStat target)
            => target.Damage.Amount = Formula(attacker.Dex, target.Ac, target);

        public static void CalcDamageMagic(BattleStat attacker, BattleStat target)
            => target.Damage.Amount = Formula(attacker.Int, target.Mr, target);

        public static void CalcSimulatedDamage(BattleStat attacker, BattleStat target)
            => target.Damage.Amount = Formula(attacker.Str, target.Ac, target);

        public static void CalcSimulatedDamageMagic(BattleStat attacker, BattleStat target)
            => target.Damage.Amount = Formula(attacker.Int, target.Mr, target);

        /// <summary>The AI's damage prediction for a plain attack.</summary>
        public void AddChoices_Attack(BattleUnitPlayer target) => CalcDamage(Stat, target.Stat);

        /// <summary>The AI's damage prediction for a special attack.</summary>
        public void AddChoices_Special(BattleUnitPlayer target) => CalcDamageSpecial(Stat, target.Stat);

        public void ApplyDamage() => Stat.Hp = Math.Max(0, Stat.Hp - Stat.Damage.Amount);

        public int AddHp(int hp)
        {
            int before = Stat.Hp;
            Stat.Hp = Math.Min(Stat.MaxHp, Stat.Hp + hp);
            return Stat.Hp - before;
        }

        public void SubHp(int hp) => Stat.Hp = Math.Max(0, Stat.Hp - hp);

        public void SpawnDamageText(int damage, int kind)
        {
        }

        public void SpawnHealText(int heal)
        {
        }

        public class BattleStat : Il2CppObjectBase
        {
            public BattleUnitPlayer Owner;
            public readonly DamageInfo Damage = new DamageInfo();
            public int Hp, MaxHp, Mp, Xp, MaxXp;
            public int Str, Dex, Int, Ac, Mr;
            public int Poison, Stone, Silence, Slow, Curse, Bless;
            public int WeaponElement;

            public void SetXP(int xp) => Xp = Math.Clamp(xp, 0, MaxXp);

            public class DamageInfo
            {
                public int Amount;
                public bool Missed;
                public bool Critical;
            }
        }
    }

    public static class BattleAttackDelegates
    {
        /// <summary>One frame of the Berserk skill; the game gives no XP for it.</summary>
        public static void Skill_Berserk(BattleUnitPlayer unit) => unit.AttackFrame++;

        public static class __c
        {
            /// <summary>The Papaver item: clears Poison, and also drops Bless.</summary>
            public static void _ItemUse_Papaver_b__213_1(BattleUnitPlayer x)
            {
                x.Stat.Poison = 0;
                x.Stat.Bless = 0;
            }
        }
    }

    public class ZRGame
    {
        public static ZRGame Instance;

        public int Eld;

        public void AddEld(int eld) => Eld += eld;

        public class MemberData
        {
            public string DialogueName;
            public readonly string[] EquipIDs = new string[4];
            public readonly Il2CppSystem.Collections.Generic.List<string> EquipSkills = new Il2CppSystem.Collections.Generic.List<string>();
            public readonly Il2CppSystem.Collections.Generic.List<string> EventSkills = new Il2CppSystem.Collections.Generic.List<string>();

            public string GetEquipID(int slot) => EquipIDs[slot];

            /// <summary>Recomputes the member's stats from its equipment.</summary>
            public void CheckStat()
            {
            }
        }
    }

    public class DataManager
    {
        public static DataManager Instance;

        public readonly Il2CppSystem.Collections.Generic.Dictionary<string, CommonData> WeaponDatas
            = new Il2CppSystem.Collections.Generic.Dictionary<string, CommonData>();
    }

    public class CommonData
    {
        public readonly Il2CppSystem.Collections.Generic.List<Effect> Effects = new Il2CppSystem.Collections.Generic.List<Effect>();

        public class Effect
        {
            public string ID;
            public int Value;
        }
    }

    public class EnemyPartyData
    {
        public class EnemyData
        {
            public string ID;
            public Il2CppStringArray Skills;
            public string Weapon1, Weapon2;
        }
    }

    public class UIItemScrollItem
    {
        public class ScrollDataContainer
        {
            public string SkillID;
        }
    }

    public static class UIUnitInven1
    {
        /// <summary>The member's skills of one category: 6 passives (a_...), 7 active skills (k_...).</summary>
        public static Il2CppSystem.Collections.Generic.List<UIItemScrollItem.ScrollDataContainer> BuildScrollDataList(ZRGame.MemberData member, int index)
        {
            string prefix = index == 6 ? "a_" : index == 7 ? "k_" : null;
            var list = new Il2CppSystem.Collections.Generic.List<UIItemScrollItem.ScrollDataContainer>();
            foreach (string id in member.EventSkills.Concat(member.EquipSkills))
                if (prefix != null && id.StartsWith(prefix)) list.Add(new UIItemScrollItem.ScrollDataContainer { SkillID = id });
            return list;
        }
    }

    public static class ZREventBehaviour
    {
        /// <summary>Every event sent, where the host's UI (or a test) reads them.</summary>
        public static readonly System.Collections.Generic.List<object> Sent = new System.Collections.Generic.List<object>();

        public static void SendZREvent<T>(T zrEvent) => Sent.Add(zrEvent);
    }

    public static class ChangeStatEvent
    {
        public sealed record OnChangeStatusEffect(BattleUnitPlayer Unit);

        public sealed record OnChangeXp(BattleUnitPlayer Unit);
    }
}
