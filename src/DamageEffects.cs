/*
 * The three real damage calculations pass through AfterCalc, which changes damage.Amount and,
 * outside simulation, stores a HitRecord in BattleState.Pending keyed by the target stat's
 * pointer. The ApplyDamage patch records HP before the original runs, and its postfix hands that
 * value to AfterApply. AfterApply looks up the record and applies heals, drain, steal, critical
 * statuses and weapon recovery or recoil. The simulated magic calculation gets only the ring
 * multiplier and stores no record. The HP stack is pushed in Prefix and popped in Finalizer, so
 * nested ApplyDamage calls each read their own value.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ZeR;

namespace ZephyrPassives;

/// <summary>
/// 피해 보정: 악마의 반지 / 회복탄 / 언데드 무효 / 크리티컬 추가 피해 / 일격필살
/// CalcDamage / CalcDamageSpecial / CalcDamageMagic의 Postfix에서 damage.Amount를 고친다
/// </summary>
[HarmonyPatch(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.CalcDamage))]
internal static class CalcDamagePatch
{
    private static void Postfix(BattleUnitPlayer.BattleStat attacker, BattleUnitPlayer.BattleStat target)
        => Safe.Run("CalcDamage", () => DamageEffects.AfterCalc(attacker, target, HitKind.Physical));
}

[HarmonyPatch(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.CalcDamageSpecial))]
internal static class CalcDamageSpecialPatch
{
    private static void Postfix(BattleUnitPlayer.BattleStat attacker, BattleUnitPlayer.BattleStat target)
        => Safe.Run("CalcDamageSpecial", () => DamageEffects.AfterCalc(attacker, target, HitKind.Special));
}

[HarmonyPatch(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.CalcDamageMagic))]
internal static class CalcDamageMagicPatch
{
    private static void Postfix(BattleUnitPlayer.BattleStat attacker, BattleUnitPlayer.BattleStat target)
        => Safe.Run("CalcDamageMagic", () => DamageEffects.AfterCalc(attacker, target, HitKind.Magic));
}

[HarmonyPatch(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.CalcSimulatedDamageMagic))]
internal static class CalcSimulatedDamageMagicPatch
{
    [HarmonyPostfix]
    private static void Postfix(BattleUnitPlayer.BattleStat attacker, BattleUnitPlayer.BattleStat target)
    {
        Safe.Run("CalcSimulatedDamageMagic", () =>
        {
            // Only the multiplier is applied here, and no record is stored, so predicted hits
            // never reach AfterApply.
            var damage = target?.Damage;
            if (attacker != null && damage != null && !damage.Missed)
                DamageEffects.ApplyDevilRing(attacker.Owner, target.Owner, damage, simulation: true);
        });
    }
}

/// <summary>
/// 흡혈/훔치기/회복탄/치명적 효과/무기 회복/무기 반동은 ApplyDamage에서 붙인다
/// </summary>
[HarmonyPatch(typeof(BattleUnitPlayer), nameof(BattleUnitPlayer.ApplyDamage))]
internal static class ApplyDamagePatch
{
    // Prefix에서 잰 HP를 스택으로 보관해 Finalizer에서 꺼낸다 (중첩 호출 대비)
    private static readonly Stack<int> HpBefore = new Stack<int>();

    [HarmonyPrefix]
    private static void Prefix(BattleUnitPlayer __instance)
    {
        int hp = 0;
        Safe.Run("ApplyDamagePre", () => hp = __instance?.Stat?.Hp ?? 0);
        // The push happens even when reading fails (as 0), so every Prefix push is matched by
        // exactly one Finalizer pop.
        HpBefore.Push(hp);
    }

    [HarmonyPostfix]
    private static void Postfix(BattleUnitPlayer __instance)
    {
        // Peek, not Pop: the entry is removed in Finalizer, which also runs when the original
        // throws and Postfix is skipped.
        int hp = HpBefore.Count > 0 ? HpBefore.Peek() : 0;
        Safe.Run("ApplyDamage", () => DamageEffects.AfterApply(__instance, hp));
    }

    [HarmonyFinalizer]
    private static Exception Finalizer(Exception __exception)
    {
        if (HpBefore.Count > 0) HpBefore.Pop();
        // Returning the exception unchanged lets the original's exception propagate as it would
        // without the patch.
        return __exception;
    }
}

internal static class DamageEffects
{
    // 악마의 반지: 마법 피해에 설정 배율을 곱한다
    private const string DevilRing = "aevrin";

    // CalcDamage / CalcDamageSpecial / CalcDamageMagic 처리가 끝난 BattleStat 하나
    public static void AfterCalc(BattleUnitPlayer.BattleStat attacker, BattleUnitPlayer.BattleStat target, HitKind kind)
    {
        if (attacker == null || target == null) return;
        var d = target.Damage;
        if (d == null) return;
        var att = attacker.Owner;
        var tgt = target.Owner;

        // In simulation, amounts are still changed so predictions match real hits, but logs and
        // the hit record are skipped.
        bool sim = BattleState.IsSimulation;
        bool hit = !d.Missed;

        int heal = 0;
        if (kind == HitKind.Magic && hit)
        {
            ApplyDevilRing(att, tgt, d, sim);
        }
        if (kind != HitKind.Magic && hit)
        {
            // 회복탄: 피해 대신 지능에 비례해 대상을 회복한다
            if (Passives.TryWeaponEffect(att, Passives.HealBullet, true, out _))
            {
                // Integer math, for example Int 50 gives 50*14/10 = 70, limited by missing HP:
                // MaxHp 200 and Hp 180 give a heal of 20. The outer Max keeps it at 0 if Hp
                // exceeds MaxHp.
                heal = Math.Max(0, Math.Min(attacker.Int * 14 / 10, target.MaxHp - target.Hp));
                // Damage is zeroed here, and the heal itself is applied later in AfterApply from
                // the record's Heal value.
                d.Amount = 0;
                if (!sim) Plugin.Trace($"회복탄: {Passives.Name(att)} -> {Passives.Name(tgt)} 회복 {heal}");
            }
            // 언데드는 속성 없는 무기 피해를 받지 않는다
            else if (Plugin.Cfg.UndeadImmunity.Value && Passives.Has(tgt, Passives.Undead) && attacker.WeaponElement == 0)
            {
                if (!sim && d.Amount > 0) Plugin.Trace($"언데드: {Passives.Name(tgt)} 일반 무기 피해 {d.Amount} 무효");
                d.Amount = 0;
            }
            else if (d.Critical)
            {
                // 크리티컬 추가 피해: 대상의 현재 HP에 비율을 곱해 붙인다
                if (Passives.TryWeaponEffect(att, Passives.CriticalHpMinus, false, out int hpRatio) && hpRatio > 0)
                {
                    // The long cast keeps the product from overflowing; Hp 800 with ratio 25 adds
                    // 200.
                    int extra = (int)((long)target.Hp * hpRatio / 100);
                    d.Amount += extra;
                    if (!sim) Plugin.Trace($"크리티컬 추가 피해: {Passives.Name(att)} -> {Passives.Name(tgt)} +{extra} (현재 HP의 {hpRatio}%)");
                }
                // 일격필살: 남은 HP를 전부 날리지 않고 1만 남긴다
                if (Passives.Has(att, Passives.Critical) && d.Amount < target.Hp - 1)
                {
                    if (!sim) Plugin.Trace($"일격필살: {Passives.Name(att)} -> {Passives.Name(tgt)} 피해 {d.Amount} -> {target.Hp - 1} (HP 1)");
                    d.Amount = target.Hp - 1;
                }
            }
        }

        if (sim) return;
        // A later calculation on the same target overwrites the record, and Critical is set only
        // for hits.
        BattleState.Pending[target.Pointer] = new HitRecord
        {
            Attacker = attacker, Kind = kind, Critical = hit && d.Critical, Heal = heal,
        };
    }

    // 악마의 반지: 히트 기록에 의존하지 않는다
    public static void ApplyDevilRing(BattleUnitPlayer attacker, BattleUnitPlayer target, BattleUnitPlayer.BattleStat.DamageInfo damage, bool simulation)
    {
        if (damage.Amount <= 0) return;
        if (!Passives.IsEquippedAccessory(attacker?._memberData, DevilRing)) return;
        int before = damage.Amount;
        // The product is capped at 99999 before returning to int; for example 40000 with
        // multiplier 3 gives 99999.
        int after = (int)Math.Min((long)before * Plugin.Cfg.DevilRingMultiplier.Value, 99999);
        if (!simulation) Plugin.Trace($"악마의 반지: {Passives.Name(attacker)} -> {Passives.Name(target)} 마법 피해 {before} -> {after}");
        damage.Amount = after;
    }

    // ApplyDamage Postfix: 기록된 타격이면 부가 효과를 적용한다
    // hpBefore는 Prefix에서 잰 값
    public static void AfterApply(BattleUnitPlayer target, int hpBefore)
    {
        // Damage applied during a poison tick gets no hit effects at all.
        if (target == null || BattleState.PoisonTickDepth > 0) return;
        var stat = target.Stat;
        if (stat == null) return;

        if (!BattleState.Pending.TryGetValue(stat.Pointer, out var r)) return;
        var attacker = r.Attacker?.Owner;
        if (attacker == null) return;

        // Damage is taken from the real HP change, not the computed amount: HP 120 falling to 0
        // counts 120 even for a 300-point hit, and an HP rise counts 0.
        int dealt = Math.Max(0, hpBefore - stat.Hp);

        // 회복탄
        if (r.Heal > 0 && !r.HealDone)
        {
            // The flag is set before healing, so a later ApplyDamage that finds the same record
            // will not heal again.
            r.HealDone = true;
            Heal(target, r.Heal);
        }

        // 흡혈/훔치기: 마법 공격은 설정에 따라 발동한다
        if (dealt > 0 && (r.Kind != HitKind.Magic || Plugin.Cfg.DrainIncludesMagic.Value))
        {
            if (Passives.Has(attacker, Passives.Vampire))
            {
                // At least 1 whenever HP was lost; dealt 45 with ratio 0.1 gives 4.
                int amount = Math.Max(1, (int)(dealt * Plugin.Cfg.VampireRatio.Value));
                int healed = Heal(attacker, amount);
                if (healed > 0) Plugin.Trace($"흡혈: {Passives.Name(attacker)} 피해 {dealt} -> HP +{healed}");
            }
            if (Passives.Has(attacker, Passives.Steal))
            {
                Steal(attacker, target, dealt);
            }
        }

        // 치명적 효과/무기 회복/무기 반동: 마법이 아닌 타격에 한 번만
        if (!r.OnceDone && r.Kind != HitKind.Magic)
        {
            // The flag is set first, so this block runs once per record even across repeated
            // applications.
            r.OnceDone = true;
            if (r.Critical && target.IsAlive)
            {
                InflictOnCritical(attacker, target);
            }

            var attackerStat = attacker.Stat;

            // 무기 회복: 최대 HP 비율만큼 회복
            if (attackerStat != null && Passives.TryWeaponEffect(attacker, Passives.UserHpPlus, false, out int recoverRatio) && recoverRatio > 0)
            {
                // MaxHp 300 at 5% asks for 15, and Heal returns only what was actually restored.
                int amount = Heal(attacker, attackerStat.MaxHp * recoverRatio / 100);
                if (amount > 0) Plugin.Trace($"무기 회복: {Passives.Name(attacker)} HP +{amount} (최대 HP의 {recoverRatio}%)");
            }
            // 무기 반동: 최대 HP 비율만큼 잃지만 HP 1은 남긴다
            if (attackerStat != null && Passives.TryWeaponEffect(attacker, Passives.UserHpMinus, false, out int recoil) && recoil > 0)
            {
                // MaxHp 300 at 10% gives 30, but with Hp 20 the loss is 19; with Hp 1 it is 0 and
                // nothing happens.
                int amount = Math.Min(attackerStat.MaxHp * recoil / 100, attackerStat.Hp - 1);
                if (amount > 0)
                {
                    attacker.SubHp(amount);
                    attacker.SpawnDamageText(amount, 0);
                    Plugin.Trace($"무기 반동: {Passives.Name(attacker)} HP -{amount} (최대 HP의 {recoil}%, 최소 1 남김)");
                }
            }
        }
    }

    // 치명적 발동: 독/석화
    private static void InflictOnCritical(BattleUnitPlayer attacker, BattleUnitPlayer target)
    {
        var tstat = target.Stat;
        bool changed = false;
        // 독
        if (Passives.Has(attacker, Passives.PoisonAttack) && !StatusRules.IsImmune(target, StatusKind.Poison))
        {
            int duration = Plugin.Cfg.PoisonDuration.Value;
            // The duration is only raised, never shortened: Poison 5 against a configured 3 stays
            // 5.
            if (tstat.Poison < duration) { tstat.Poison = duration; changed = true; Plugin.Trace($"독공격: {Passives.Name(attacker)} -> {Passives.Name(target)} 중독"); }
        }
        // 석화
        if ((Passives.Has(attacker, Passives.Paralyze) || Passives.TryWeaponEffect(attacker, Passives.Paralyze, true, out _)) && !StatusRules.IsImmune(target, StatusKind.Stone))
        {
            int duration = Plugin.Cfg.ParalysisDuration.Value;
            if (tstat.Stone < duration) { tstat.Stone = duration; changed = true; Plugin.Trace($"마비: {Passives.Name(attacker)} -> {Passives.Name(target)} 석화"); }
        }
        // One UI event covers both statuses.
        if (changed) GameEvents.StatusChanged(target);
    }

    // 훔치기: 공격자와 대상이 다른 편일 때만
    private static void Steal(BattleUnitPlayer attacker, BattleUnitPlayer target, int dealt)
    {
        var game = ZRGame.Instance;
        if (game == null) return;
        // Players stealing from enemies add money, enemies stealing from players remove it, and
        // attacks within the same side do nothing.
        int amount = Math.Max(1, (int)(dealt * Plugin.Cfg.StealRatio.Value));
        if (attacker.IsPlayer && !target.IsPlayer)
        {
            game.AddEld(amount);
            Plugin.Trace($"훔치기: {Passives.Name(attacker)} 피해 {dealt} -> ELD +{amount}");
        }
        else if (!attacker.IsPlayer && target.IsPlayer)
        {
            // 소지금에서 뺀다. 음수가 되지 않도록 보유금에 맞춘다
            int stolen = Math.Min(amount, game.Eld);
            if (stolen > 0) { game.AddEld(-stolen); Plugin.Trace($"훔치기(적): {Passives.Name(attacker)} 피해 {dealt} -> 파티 ELD -{stolen}"); }
        }
    }

    // HP 회복과 치유 텍스트
    private static int Heal(BattleUnitPlayer unit, int amount)
    {
        // Returns 0 without healing for a dead unit or a non-positive amount.
        if (unit == null || amount <= 0 || !unit.IsAlive) return 0;
        int healed = unit.AddHp(amount);
        if (healed > 0) unit.SpawnHealText(healed);
        return healed;
    }
}
