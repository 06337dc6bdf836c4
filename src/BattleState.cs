using System;
using System.Collections.Generic;
using HarmonyLib;
using ZeR;

namespace ZephyrPassives;

/// <summary>행동 중의 타격 정보</summary>
internal sealed class HitRecord
{
    public BattleUnitPlayer.BattleStat Attacker;
    public HitKind Kind;
    public bool Critical;
    public int Heal;
    public bool HealDone;   // 회복은 한 번만 적용한다
    public bool OnceDone;   // 치명적 효과/무기 회복/무기 반동은 한 번만 적용한다
}

internal static class BattleState
{
    public static readonly Dictionary<IntPtr, HitRecord> Pending = new Dictionary<IntPtr, HitRecord>();
    public static readonly HashSet<IntPtr> AngerTriggered = new HashSet<IntPtr>();
    public static IntPtr LastTurnUnit = IntPtr.Zero;   // 현재 전투 턴 유닛

    // CalcSimulatedDamage*와 인공지능의 행동 선택은 피해 예측이라 실제 피해가 아니다
    public static int AiDepth;

    /// <summary>
    /// True inside AI choice building or the game's own simulated calc flag; effects and traces are
    /// skipped.
    /// </summary>
    public static bool IsSimulation => AiDepth > 0 || BattleUnitPlayer.IsSimulatedDamageCalc;

    // 지속 독 피해 중에 ApplyDamage가 불려도 흡혈 등을 붙이지 않는다
    public static int PoisonTickDepth;

    /// <summary>
    /// Clears all per-battle state, including depth counters, so a leftover count cannot keep later
    /// hits marked as simulation.
    /// </summary>
    public static void Reset()
    {
        Pending.Clear();
        AngerTriggered.Clear();
        LastTurnUnit = IntPtr.Zero;
        AiDepth = 0;
        PoisonTickDepth = 0;
        Passives.InvalidateCache();
    }
}

/// <summary>
/// 게임 UI 갱신 이벤트(상태이상/XP)
/// </summary>
internal static class GameEvents
{
    public static void StatusChanged(BattleUnitPlayer unit)
        => ZREventBehaviour.SendZREvent<ChangeStatEvent.OnChangeStatusEffect>(new ChangeStatEvent.OnChangeStatusEffect(unit));

    public static void XpChanged(BattleUnitPlayer unit)
        => ZREventBehaviour.SendZREvent<ChangeStatEvent.OnChangeXp>(new ChangeStatEvent.OnChangeXp(unit));
}

/// <summary>
/// 게임 흐름에서 부르는 코드를 한 단위로 감싼다
/// 보조 효과 하나가 실패해도 피해 계산·행동이 망가지지 않게 한다
/// 로그는 처음 몇 번만 남긴다
/// </summary>
internal static class Safe
{
    private static readonly Dictionary<string, int> Errors = new Dictionary<string, int>();

    public static void Run(string where, Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            // A missing key reads as 0; after five failures per location the error is counted but
            // no longer logged.
            Errors.TryGetValue(where, out int count);
            if (count < 5) Plugin.Logger.LogError($"[{where}] {e}");
            Errors[where] = count + 1;
        }
    }
}
