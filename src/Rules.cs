/*
 * Applies the status and anger passives to a battle unit's stats. StatusRules answers immunity
 * queries and clears statuses an immune unit already has, raising a status-changed event only when
 * something was removed. AngerRule fills XP once each time a player unit's HP falls into the anger
 * threshold.
 */
using System;
using ZeR;

namespace ZephyrPassives
{
    internal static class StatusRules
    {
        /// <summary>
        /// Luck covers every status kind; otherwise poison needs anti-poison and stone needs
        /// anti-paralysis.
        /// </summary>
        public static bool IsImmune(BattleUnitPlayer unit, StatusKind kind)
        {
            if (Passives.Has(unit, Passives.Luck)) return true;
            switch (kind)
            {
                case StatusKind.Poison: return Passives.Has(unit, Passives.AntiPoison);
                case StatusKind.Stone:  return Passives.Has(unit, Passives.AntiParalysis);
                default: return false;
            }
        }

        public static void Enforce(BattleUnitPlayer unit)
        {
            BattleUnitPlayer.BattleStat stat = unit?.Stat;
            if (stat == null) return;

            bool luck = Passives.Has(unit, Passives.Luck);
            // Collects the names of cleared statuses; it stays empty when nothing changed, which
            // skips the event and trace.
            string removed = "";

            if (stat.Poison > 0)
            {
                if (luck || Passives.Has(unit, Passives.AntiPoison))
                {
                    stat.Poison = 0;
                    removed += " 중독";
                }
            }
            if (stat.Stone > 0)
            {
                if (luck || Passives.Has(unit, Passives.AntiParalysis))
                {
                    stat.Stone = 0;
                    removed += " 석화";
                }
            }
            // Silence, slow and curse are cleared only by luck.
            if (luck)
            {
                if (stat.Silence > 0)
                {
                    stat.Silence = 0;
                    removed += " 침묵";
                }
                if (stat.Slow > 0)
                {
                    stat.Slow = 0;
                    removed += " 슬로우";
                }
                if (stat.Curse > 0)
                {
                    stat.Curse = 0;
                    removed += " 커스";
                }
            }

            if (removed.Length == 0) return;
            GameEvents.StatusChanged(unit);
            Plugin.Trace($"상태이상 면역: {Passives.Name(unit)} 해제{removed}");
        }
    }

    internal static class AngerRule
    {
        public static void Check(BattleUnitPlayer unit)
        {
            // Enemies are skipped even when they carry the anger passive.
            if (!unit.IsPlayer || !Passives.Has(unit, Passives.Anger)) return;

            BattleUnitPlayer.BattleStat stat = unit.Stat;
            if (stat == null) return;
            IntPtr id = unit.Pointer;

            // With MaxHp 200 and ratio 0.3, the window is HP 1 to 60. Add fails for a unit already
            // in the set, so XP fills once per dip; HP above 60 or at 0 removes the unit and
            // rearms the rule.
            if (stat.Hp > 0 && stat.Hp <= stat.MaxHp * Plugin.Cfg.AngerHpRatio.Value)
            {
                if (!BattleState.AngerTriggered.Add(id)) return;

                int max = stat.MaxXp;
                // The unit stays marked even if XP is already full, so it won't fire later in this
                // dip.
                if (stat.Xp >= max) return;
                stat.SetXP(max);
                GameEvents.XpChanged(unit);
                Plugin.Trace($"분노: {Passives.Name(unit)} HP {stat.Hp}/{stat.MaxHp} -> XP 최대");
            }
            else
            {
                BattleState.AngerTriggered.Remove(id);
            }
        }
    }
}
