/*
 * Two patch groups bracket damage calculation and AI choice. The guts patch covers the three real
 * and two simulated damage calculations. For each side whose HP is positive and at or below the
 * configured share of max HP, it multiplies strength, dexterity, intelligence, armour and magic
 * resist, saving the originals in a per-call frame on a stack. The finalizer pops that frame and
 * writes the values back even when the calculation throws. A pointer set stops a stat already
 * boosted by an outer call from being boosted again. The AI patch raises BattleState.AiDepth
 * around choice building, so damage work inside counts as simulation.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ZeR;

namespace ZephyrPassives;

/// <summary>
/// 근성: 체력이 기준 이하일 때 피해 계산 동안 능력치(힘/민첩/지능/방어/마법방어) 상승
/// 공격자와 방어자 모두에 적용하고 계산이 끝나면 되돌린다
/// </summary>
[HarmonyPatch]
internal static class GutsPatch
{
    private static readonly Stack<List<Boosted>> Frames = new Stack<List<Boosted>>();
    private static readonly HashSet<IntPtr> Active = new HashSet<IntPtr>();

    private sealed class Boosted
    {
        public BattleUnitPlayer.BattleStat Stat;
        public int Str, Dex, Int, Ac, Mr;
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.CalcDamage));
        yield return AccessTools.Method(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.CalcDamageSpecial));
        yield return AccessTools.Method(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.CalcDamageMagic));
        yield return AccessTools.Method(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.CalcSimulatedDamage));
        yield return AccessTools.Method(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.CalcSimulatedDamageMagic));
    }

    private static void Prefix(BattleUnitPlayer.BattleStat attacker, BattleUnitPlayer.BattleStat target)
    {
        var frame = new List<Boosted>(2);
        Safe.Run("Guts", () =>
        {
            TryBoost(attacker, frame);
            TryBoost(target, frame);
        });
        // The frame is pushed even when boosting fails or nothing qualifies, so each Finalizer pop
        // matches one Prefix push.
        Frames.Push(frame);
    }

    private static Exception Finalizer(Exception __exception)
    {
        if (Frames.Count > 0)
        {
            var frame = Frames.Pop();
            Safe.Run("GutsRestore", () =>
            {
                foreach (var b in frame)
                {
                    b.Stat.Str = b.Str; b.Stat.Dex = b.Dex; b.Stat.Int = b.Int; b.Stat.Ac = b.Ac; b.Stat.Mr = b.Mr;
                    Active.Remove(b.Stat.Pointer);
                }
            });
        }
        return __exception;
    }

    private static void TryBoost(BattleUnitPlayer.BattleStat stat, List<Boosted> frame)
    {
        if (stat == null || Active.Contains(stat.Pointer) || !Passives.Has(stat, Passives.Guts)) return;
        int hp = stat.Hp;
        // With MaxHp 400 and ratio 0.3, the boost applies at Hp 120 or below; Hp 0 is excluded.
        if (hp <= 0 || hp > stat.MaxHp * Plugin.Cfg.GutsHpRatio.Value) return;
        float mul = Plugin.Cfg.GutsStatMultiplier.Value;
        var b = new Boosted { Stat = stat, Str = stat.Str, Dex = stat.Dex, Int = stat.Int, Ac = stat.Ac, Mr = stat.Mr };
        // Results truncate toward zero: Str 25 with multiplier 1.5 becomes 37.
        stat.Str = (int)(b.Str * mul); stat.Dex = (int)(b.Dex * mul); stat.Int = (int)(b.Int * mul);
        stat.Ac = (int)(b.Ac * mul); stat.Mr = (int)(b.Mr * mul);
        Active.Add(stat.Pointer);
        frame.Add(b);
        if (!BattleState.IsSimulation) Plugin.Trace($"근성: {Passives.Name(stat.Owner)} HP {hp}/{stat.MaxHp} 능력치 x{mul}");
    }
}

/// <summary>
/// 인공지능이 행동을 고를 때 부르는 피해 예측 구간
/// 이 안에서는 예측일 뿐이므로 타격 효과와 로그를 건너뛴다
/// </summary>
[HarmonyPatch]
internal static class AiScopePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.AddChoices_Attack));
        yield return AccessTools.Method(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.AddChoices_Special));
    }

    private static void Prefix() => BattleState.AiDepth++;
    /// <summary>
    /// The decrement also runs when the method throws, so the depth returns to its outer value.
    /// </summary>
    private static Exception Finalizer(Exception __exception) { BattleState.AiDepth--; return __exception; }
}
