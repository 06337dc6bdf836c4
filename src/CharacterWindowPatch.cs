/*
 * Adds passives to the active-skill list of the character window by calling the same builder for
 * the passive category and appending its entries to the result. The static flag makes the nested
 * build return unextended. It is cleared after Safe.Run, which swallows errors.
 */
using HarmonyLib;
using ZeR;

namespace ZephyrPassives;

/// <summary>
/// 캐릭터 창: 액티브 스킬 목록(7)을 만들 때 패시브 목록(6)을 이어 붙인다
/// </summary>
[HarmonyPatch(typeof(UIUnitInven1), nameof(UIUnitInven1.BuildScrollDataList))]
internal static class CharacterWindowPatch
{
    private const int PassiveCategory = 6;
    private const int ActiveSkillCategory = 7;
    private static bool building;

    [HarmonyPostfix]
    private static void Postfix(ZRGame.MemberData member, int index, Il2CppSystem.Collections.Generic.List<UIItemScrollItem.ScrollDataContainer> __result)
    {
        if (index != ActiveSkillCategory || building || __result == null || member == null || !Plugin.Cfg.ShowPassivesInCharacterWindow.Value) return;
        building = true; // 패시브 목록을 만드는 재귀 호출에서는 건너뛴다
        Safe.Run("CharacterWindow", () =>
        {
            var passives = UIUnitInven1.BuildScrollDataList(member, PassiveCategory);
            if (passives == null) return;
            for (int i = 0; i < passives.Count; i++) __result.Add(passives[i]);
        });
        building = false;
    }
}
