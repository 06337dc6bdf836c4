/*
 * Two Harmony patches hook battle routines that are looked up by reflection when patching starts.
 * The first checks, before the skill runs, whether the unit's attack frame is the turn-end frame,
 * and grants the configured XP afterwards only if it was. The second saves the target's Bless
 * before the item handler runs. Afterwards it clears poison, stone, silence, slow and curse,
 * writes the saved Bless back and sends a status-changed UI event. Both postfix bodies run inside
 * Safe.Run, so an error is logged instead of breaking the action.
 */
using System.Collections.Generic;
using HarmonyLib;
using ZeR;

namespace ZephyrPassives;

/// <summary>
/// 기력: 턴 종료 프레임에서 Skill_Berserk가 실행되면 XP를 얻는다
/// </summary>
[HarmonyPatch]
internal static class BerserkSkillPatch
{
    private const int TurnEndFrame = 100;

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        var method = AccessTools.Method(typeof(BattleAttackDelegates), "Skill_Berserk");
        if (method == null) { Plugin.Logger.LogError("Skill_Berserk를 찾지 못해 기력 스킬 패치를 건너뜀"); yield break; }
        yield return method;
    }

    /// <summary>
    /// The frame is read before the original body runs, so changes the body makes cannot affect the
    /// decision; __state carries the answer to the postfix.
    /// </summary>
    private static void Prefix(BattleUnitPlayer unit, out bool __state)
        => __state = unit != null && unit.AttackFrame == TurnEndFrame;

    private static void Postfix(BattleUnitPlayer unit, bool __state)
    {
        if (!__state) return;
        Safe.Run("Berserk", () =>
        {
            int xp = unit.AddXp(Plugin.Cfg.BerserkXp.Value);
            Plugin.Trace($"기력: {Passives.Name(unit)} XP +{xp}");
        });
    }
}

/// <summary>
/// 치료제: 상태이상(독/석화/침묵/둔화/저주)을 모두 해제한다
/// 축복(Bless)은 원래 처리 전의 값으로 되돌린다
/// </summary>
[HarmonyPatch]
internal static class CureAllItemPatch
{
    // Prefix에서 본체 실행 직전의 Bless를 기억하고 Postfix에서 복원한다
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        var method = AccessTools.Method(typeof(BattleAttackDelegates.__c), "_ItemUse_Papaver_b__213_1");
        if (method == null) { Plugin.Logger.LogError("치료제 처리 함수를 찾지 못해 패치를 건너뜀"); yield break; }
        yield return method;
    }

    /// <summary>
    /// A null unit or stat saves 0 as the Bless value to restore.
    /// </summary>
    private static void Prefix(BattleUnitPlayer x, out int __state) => __state = x?.Stat?.Bless ?? 0;

    private static void Postfix(BattleUnitPlayer x, int __state)
    {
        Safe.Run("CureAll", () =>
        {
            var stat = x?.Stat;
            if (stat == null) return;
            stat.Poison = 0; stat.Stone = 0; stat.Silence = 0; stat.Slow = 0; stat.Curse = 0;
            // Writing back the saved value undoes whatever the handler did to Bless, so the net
            // change is only the five cleared statuses.
            stat.Bless = __state;
            GameEvents.StatusChanged(x);
            Plugin.Trace("치료제: " + Passives.Name(x) + " 상태이상 해제");
        });
    }
}
