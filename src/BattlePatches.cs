/*
 * Harmony patches that feed battle events into the passive rules. After every battle frame, both
 * sides get status-immunity enforcement and the anger check. The poison check enforces immunity
 * first and keeps BattleState's depth counter balanced through a finalizer, and both battle
 * initialisers reset BattleState. MP spending is scaled in SubMp's prefix. UpdateXp, EndTurn and
 * AddXp push scopes onto a shared stack, so the SetXP prefix multiplies only the first gain of the
 * innermost scope.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ZeR;

namespace ZephyrPassives
{
    [HarmonyPatch(typeof(BattleRunner), nameof(BattleRunner.ProcessFrame))]
    internal static class BattleFramePatch
    {
        /// <summary>
        /// As a postfix this sees the frame after the game has applied it; a missing player or
        /// enemy reaches each rule as null.
        /// </summary>
        private static void Postfix(BattleRunner __instance)
        {
            Safe.Run("BattleFrame", () =>
            {
                StatusRules.Enforce(__instance?.Player);
                StatusRules.Enforce(__instance?.Enemy);
                AngerRule.Check(__instance?.Player);
                AngerRule.Check(__instance?.Enemy);
            });
        }
    }

    [HarmonyPatch(typeof(BattleRunner.TurnControl), nameof(BattleRunner.TurnControl.CheckPoison))]
    internal static class PoisonTickPatch
    {
        /// <summary>
        /// The depth counter is raised before enforcement, and immune units lose poison or stone
        /// before the game's own poison check reads them.
        /// </summary>
        private static void Prefix(BattleUnitPlayer unit)
        {
            BattleState.PoisonTickDepth++;
            Safe.Run("PoisonTick", () => StatusRules.Enforce(unit));
        }

        /// <summary>
        /// Harmony runs finalizers whether CheckPoison returns or throws, so the decrement always
        /// pairs with the prefix; the exception is returned unchanged and still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            BattleState.PoisonTickDepth--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(BattleRunner), nameof(BattleRunner.InitializeBattle))]
    internal static class BattleInitPatch
    {
        /// <summary>
        /// Resets per-battle state, such as anger triggers, before a battle is set up; event
        /// battles get the same reset below.
        /// </summary>
        private static void Prefix()
        {
            BattleState.Reset();
        }
    }

    [HarmonyPatch(typeof(BattleRunner), nameof(BattleRunner.InitializeEventBattle))]
    internal static class EventBattleInitPatch
    {
        private static void Prefix()
        {
            BattleState.Reset();
        }
    }

    // 신의 축복: BattleUnit.SubMp의 sub(순소모 MP)를 줄인다.
    [HarmonyPatch(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.SubMp))]
    internal static class MagicCostPatch
    {
        /// <summary>
        /// result starts as the original cost, so sub stays unchanged without the passive, for a
        /// cost of zero or less, or if the lambda stops early. With ratio 0.5, cost 5 becomes
        /// ceil(2.5) = 3 and cost 1 stays 1, since Max keeps any positive cost at least 1.
        /// </summary>
        private static void Prefix(BattleUnitPlayer __instance, ref int sub)
        {
            int original = sub;
            int result = original;
            Safe.Run("MagicCost", () =>
            {
                if (original <= 0 || !Passives.Has(__instance, Passives.HalfMagicCost)) return;
                result = Math.Max(1, (int)Math.Ceiling(original * Plugin.Cfg.MagicCostRatio.Value));
                Plugin.Trace($"신의 축복: {Passives.Name(__instance)} MP 소모 {original} -> {result}");
            });
            sub = result;
        }
    }

    // XP가 바뀌는 호출의 범위를 스택으로 추적한다.
    internal static class XpPatches
    {
        /// <summary>
        /// The innermost XP-changing call sits on top; a null entry, pushed for a call without a
        /// stat, makes SetXP act as if no scope existed.
        /// </summary>
        private static readonly Stack<GainScope> Scopes = new Stack<GainScope>();

        private sealed class GainScope
        {
            public nint Stat;
            /// <summary>
            /// Set once the multiplier is applied, so later SetXP calls in the same scope pass
            /// through.
            /// </summary>
            public bool Consumed;
        }

        private static void Enter(BattleUnitPlayer.BattleStat stat)
        {
            Scopes.Push(stat != null ? new GainScope { Stat = stat.Pointer } : null);
        }

        /// <summary>
        /// Called from finalizers so each pop matches a prefix push even when the patched method
        /// throws; the count check guards an empty stack.
        /// </summary>
        private static Exception Exit(Exception exception)
        {
            if (Scopes.Count > 0) Scopes.Pop();
            return exception;
        }

        [HarmonyPatch(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.UpdateXp))]
        private static class UpdateXpPatch
        {
            private static void Prefix(BattleUnitPlayer.BattleStat stat)
            {
                Enter(stat);
            }

            private static Exception Finalizer(Exception __exception)
            {
                return Exit(__exception);
            }
        }

        [HarmonyPatch(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.EndTurn))]
        private static class EndTurnPatch
        {
            private static void Prefix(BattleUnitPlayer __instance)
            {
                Enter(__instance?.Stat);
            }

            private static Exception Finalizer(Exception __exception)
            {
                return Exit(__exception);
            }
        }

        [HarmonyPatch(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.AddXp))]
        private static class AddXpPatch
        {
            private static void Prefix(BattleUnitPlayer __instance)
            {
                Enter(__instance?.Stat);
            }

            private static Exception Finalizer(Exception __exception)
            {
                return Exit(__exception);
            }
        }

        [HarmonyPatch(typeof(BattleUnitPlayer.BattleStat), nameof(BattleUnitPlayer.BattleStat.SetXP))]
        private static class SetXpPatch
        {
            // 열혈: 가장 안쪽 범위의 첫 XP 증가분에만 배수를 곱한다.
            private static void Prefix(BattleUnitPlayer.BattleStat __instance, ref int xp)
            {
                int original = xp;
                int result = original;
                Safe.Run("HotBlood", () =>
                {
                    // SetXP outside any scope (anger's fill) or for another stat is left alone.
                    GainScope scope = Scopes.Count > 0 ? Scopes.Peek() : null;
                    if (scope == null || scope.Consumed || scope.Stat != __instance.Pointer) return;
                    int gain = original - __instance.Xp;
                    if (gain <= 0 || !Passives.Has(__instance, Passives.HotBlood)) return;
                    // gain is measured against the current XP. With Xp 10, SetXP(14) and
                    // multiplier 2, gain 4 turns into 10 + 8 = 18 and the scope is consumed.
                    result = __instance.Xp + gain * Plugin.Cfg.HotBloodMultiplier.Value;
                    scope.Consumed = true;
                    Plugin.Trace($"열혈: {Passives.Name(__instance.Owner)} XP +{gain} -> +{result - __instance.Xp}");
                });
                xp = result;
            }
        }
    }
}
