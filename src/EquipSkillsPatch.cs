/*
 * Runs after CheckStat and adds extra skill IDs to the member's EquipSkills list in place,
 * clearing the Passives cache first. It adds k_bsk when the accessory is equipped and
 * Passives.Critical when the event skill is listed. When slot 0's ID starts with 2 and slot 1's
 * starts with 3, it also adds every a_-prefixed effect ID from slot 1's weapon data.
 */
using HarmonyLib;
using ZeR;

namespace ZephyrPassives;

/// <summary>
/// CheckStat 직후 장비 스킬 목록(EquipSkills)에 추가 스킬을 넣는다
/// 바바리안 장신구 -> k_bsk, 이벤트 스킬 a_crt -> a_cri, 무기 데이터의 a_ 효과
/// </summary>
[HarmonyPatch(typeof(ZRGame.MemberData), nameof(ZRGame.MemberData.CheckStat))]
internal static class EquipSkillsPatch
{
    private const string Barbarian = "ababa";
    private const string CriticalTypo = "a_crt";

    [HarmonyPostfix]
    private static void Postfix(ZRGame.MemberData __instance)
    {
        Safe.Run("EquipSkills", () =>
        {
            Passives.InvalidateCache();
            var skills = __instance.EquipSkills;
            if (skills == null) return;
            if (Passives.IsEquippedAccessory(__instance, Barbarian))
                AddOnce(skills, "k_bsk");
            var eventSkills = __instance.EventSkills;
            if (eventSkills != null && eventSkills.Contains(CriticalTypo))
                AddOnce(skills, Passives.Critical);
            string mainID = __instance.GetEquipID(0);
            if (mainID == null || !mainID.StartsWith("2")) return;
            string bulletID = __instance.GetEquipID(1);
            if (bulletID == null || !bulletID.StartsWith("3")) return;
            var map = DataManager.Instance?.WeaponDatas;
            if (map == null || !map.ContainsKey(bulletID)) return;
            var effects = map[bulletID]?.Effects;
            if (effects == null) return;
            for (int i = 0; i < effects.Count; i++)
            {
                string eff = effects[i]?.ID;
                if (eff != null && eff.StartsWith("a_")) AddOnce(skills, eff);
            }
        });
    }

    /// <summary>
    /// The Contains check means repeated CheckStat calls never put the same ID in the list twice.
    /// </summary>
    private static void AddOnce(Il2CppSystem.Collections.Generic.List<string> skills, string id)
    {
        if (!skills.Contains(id)) skills.Add(id);
    }
}
