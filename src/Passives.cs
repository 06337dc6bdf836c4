/*
 * Answers whether a battle unit has a given passive and reads numeric effects from weapon data.
 * Has looks up a set that Get builds and caches by native pointer for a limited number of frames.
 * Party members contribute their event and equip skills. Enemies, only when enemy passives are
 * enabled, contribute their skill list with aliases resolved plus any a_ effects of their two
 * weapons. TryWeaponEffect picks which weapon slot to read, and TryItemEffect scans that weapon's
 * effects for the first matching ID.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ZeR;

namespace ZephyrPassives
{
    // 능력(패시브) 판정 도우미.
    internal static class Passives
    {
        // 데이터 파일의 능력 ID
        public const string HotBlood      = "a_blood";  // 열혈
        public const string Guts          = "a_temp";   // 근성
        public const string Critical      = "a_cri";    // 일격필살
        public const string Luck          = "a_luck";   // 행운
        public const string Anger         = "a_anger";  // 분노
        public const string PoisonAttack  = "a_pois";   // 독공격
        public const string Undead        = "a_undead"; // 언데드
        public const string Vampire       = "a_vamp";   // 흡혈
        public const string Steal         = "a_steal";  // 훔치기
        public const string Paralyze      = "a_para";   // 마비
        public const string AntiParalysis = "a_xpara";  // 마비기대
        public const string AntiPoison    = "a_xpois";  // 독기대
        public const string HalfMagicCost = "a_magic";  // 신의 축복
        public const string UserHpPlus    = "userhp+";
        public const string UserHpMinus   = "userhp-";
        public const string CriticalHpMinus = "crihp-";
        public const string HealBullet    = "c_lheal";

        /// <summary>
        /// Cache lifetime in frames: a set built on frame 100 is reused through frame 129 and
        /// rebuilt on frame 130, so passive changes show up within that window.
        /// </summary>
        private const int CacheFrames = 30;
        // 데이터 ID → 능력 ID 별명
        private static readonly Dictionary<string, string> EnemyAliases
            = new Dictionary<string, string>
        {
            { "undead",  Undead },
            { "poiatt",  PoisonAttack },
            { "angry",   Anger },
        };

        // 유닛 포인터별로 마지막으로 계산한 프레임과 능력 목록
        private static readonly Dictionary<nint, (int Frame, HashSet<string> Skills)> Cache
            = new Dictionary<nint, (int Frame, HashSet<string> Skills)>();

        /// <summary>
        /// Drops every cached set so the next lookup for any unit rebuilds from current data.
        /// </summary>
        public static void InvalidateCache()
        {
            Cache.Clear();
        }

        public static bool Has(BattleUnitPlayer unit, string skillId)
        {
            HashSet<string> skills = Get(unit);
            return skills != null && skills.Contains(skillId);
        }

        /// <summary>
        /// Resolves the stat's owning unit; a null stat, or an owner with no set, yields false.
        /// </summary>
        public static bool Has(BattleUnitPlayer.BattleStat stat, string skillId)
        {
            return stat != null && Has(stat.Owner, skillId);
        }

        private static HashSet<string> Get(BattleUnitPlayer unit)
        {
            if (unit == null) return null;

            int frame = UnityEngine.Time.frameCount;
            if (Cache.TryGetValue(unit.Pointer, out var cached)
                && frame - cached.Frame < CacheFrames)
                return cached.Skills;

            // Party members are checked first; a unit that matches neither branch caches an empty
            // set, so every Has answers false for it.
            HashSet<string> skills = new HashSet<string>();
            ZRGame.MemberData member = unit._memberData;
            if (member != null)
            {
                AddAll(skills, member.EventSkills);
                AddAll(skills, member.EquipSkills);
            }
            else if (Plugin.Cfg.ApplyToEnemies.Value)
            {
                EnemyPartyData.EnemyData data = unit._enemyData;
                Il2CppStringArray skillList = data?.Skills;
                if (skillList != null)
                {
                    for (int i = 0; i < skillList.Length; i++)
                    {
                        string id = skillList[i];
                        if (string.IsNullOrEmpty(id)) continue;
                        // Enemy data IDs such as "angry" are translated to passive IDs; unknown
                        // IDs are added unchanged.
                        skills.Add(EnemyAliases.TryGetValue(id, out string alias) ? alias : id);
                    }
                }
                AddWeaponPassives(skills, data?.Weapon1);
                AddWeaponPassives(skills, data?.Weapon2);
            }

            // Stored with the current frame, overwriting any expired entry for the same pointer.
            Cache[unit.Pointer] = (frame, skills);
            return skills;
        }

        // 무기 데이터의 a_* Effect도 능력으로 취급합니다.
        private static void AddWeaponPassives(HashSet<string> skills, string weaponId)
        {
            if (string.IsNullOrEmpty(weaponId)) return;

            var weapons = DataManager.Instance?.WeaponDatas;
            if (weapons == null || !weapons.ContainsKey(weaponId)) return;

            var effects = weapons[weaponId]?.Effects;
            if (effects == null) return;

            for (int i = 0; i < effects.Count; i++)
            {
                string id = effects[i]?.ID;
                // Only effects whose ID starts with a_ count as passives; other weapon effects are
                // skipped.
                if (id != null && id.StartsWith("a_")) skills.Add(id);
            }
        }

        private static void AddAll(HashSet<string> skills, Il2CppSystem.Collections.Generic.List<string> list)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                string id = list[i];
                if (!string.IsNullOrEmpty(id)) skills.Add(id);
            }
        }

        public static bool TryWeaponEffect(BattleUnitPlayer unit, string effectId,
                                           bool bullet, out int value)
        {
            value = 0;
            if (unit == null) return false;

            ZRGame.MemberData member = unit._memberData;
            EnemyPartyData.EnemyData enemyData = unit._enemyData;
            // Party members always qualify; an enemy needs enemy data and the ApplyToEnemies
            // setting, otherwise the lookup fails with value 0.
            if (member == null && (enemyData == null || !Plugin.Cfg.ApplyToEnemies.Value))
                return false;

            string weapon = member != null
                ? member.GetEquipID(0)
                : enemyData.Weapon1;
            string source = weapon;
            // In bullet mode the effect is read from the second weapon slot instead, and only when
            // slot 0's ID starts with "2" and slot 1's ID starts with "3"; any other combination
            // returns false.
            if (bullet)
            {
                if (weapon == null || !weapon.StartsWith("2")) return false;
                source = member != null
                    ? member.GetEquipID(1)
                    : enemyData.Weapon2;
                if (source == null || !source.StartsWith("3")) return false;
            }

            return TryItemEffect(source, effectId, out value);
        }

        public static bool TryItemEffect(string weaponId, string effectId, out int value)
        {
            value = 0;
            if (string.IsNullOrEmpty(weaponId)) return false;

            var weapons = DataManager.Instance?.WeaponDatas;
            if (weapons == null || !weapons.ContainsKey(weaponId)) return false;

            var effects = weapons[weaponId]?.Effects;
            if (effects == null) return false;

            // Returns the first effect with a matching ID; value stays 0 when the weapon, its
            // effects or the ID is missing.
            for (int i = 0; i < effects.Count; i++)
            {
                CommonData.Effect effect = effects[i];
                if (effect != null && effect.ID == effectId)
                {
                    value = effect.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the item sits in equip slot 2 or 3; a null member gives false.
        /// </summary>
        public static bool IsEquippedAccessory(ZRGame.MemberData member, string itemId)
        {
            return member != null
                && (member.GetEquipID(2) == itemId || member.GetEquipID(3) == itemId);
        }

        /// <summary>
        /// Label for trace logs: a member's dialogue name, an enemy's data ID, or ? when neither
        /// exists.
        /// </summary>
        public static string Name(BattleUnitPlayer unit)
        {
            if (unit == null) return "?";
            ZRGame.MemberData member = unit._memberData;
            if (member != null) return member.DialogueName;
            return unit._enemyData?.ID ?? "?";
        }
    }
}
