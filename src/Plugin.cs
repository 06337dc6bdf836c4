/*
 * BepInEx entry point and configuration for the passive mod. Load stores the logger, binds every
 * setting, then applies all Harmony patches in the assembly. Settings come first because the
 * patches read Plugin.Cfg as soon as they run. Trace writes a log line only while the
 * trigger-logging setting is on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace ZephyrPassives
{
    [BepInPlugin(PluginGuid, "Zephyr Passives", "2.3.0")]
    public class Plugin : BasePlugin
    {
        public const string PluginGuid = "calridor.zephyr.passives";

        internal static ManualLogSource Logger;
        internal static Settings Cfg;

        public override void Load()
        {
            Logger = Log;
            Cfg = new Settings(Config);

            var harmony = new Harmony(PluginGuid);
            // Applies every class in this assembly marked with HarmonyPatch.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("패시브 구현 패치 적용");
        }

        /// <summary>
        /// Depends on Cfg and Logger set in Load, so it must not be called before Load has run.
        /// </summary>
        internal static void Trace(string message)
        {
            if (Cfg.LogTriggers.Value) Logger.LogInfo(message);
        }
    }

    /// <summary>
    /// Holds the ConfigEntry handles bound in the constructor; the rules read .Value at each use.
    /// Each Bind takes a section, key, default and a description that BepInEx writes into the
    /// config file.
    /// </summary>
    internal sealed class Settings
    {
        public readonly ConfigEntry<bool> ApplyToEnemies;
        public readonly ConfigEntry<bool> LogTriggers;
        public readonly ConfigEntry<bool> ShowPassivesInCharacterWindow;

        public readonly ConfigEntry<int> HotBloodMultiplier;
        public readonly ConfigEntry<float> GutsHpRatio;
        public readonly ConfigEntry<float> GutsStatMultiplier;
        public readonly ConfigEntry<float> AngerHpRatio;
        public readonly ConfigEntry<float> VampireRatio;
        public readonly ConfigEntry<float> StealRatio;
        public readonly ConfigEntry<bool> DrainIncludesMagic;
        public readonly ConfigEntry<int> PoisonDuration;
        public readonly ConfigEntry<int> ParalysisDuration;
        public readonly ConfigEntry<float> MagicCostRatio;
        public readonly ConfigEntry<bool> UndeadImmunity;

        public readonly ConfigEntry<int> BerserkXp;
        public readonly ConfigEntry<int> DevilRingMultiplier;

        /// <summary>
        /// Defaults: hot blood doubles XP gains, anger triggers at or below 30% of max HP, and the
        /// blessing halves MP cost. Poison and paralysis write 9999 and 300 into the status values,
        /// as the descriptions state.
        /// </summary>
        public Settings(ConfigFile config)
        {
            ApplyToEnemies = config.Bind("General", "ApplyToEnemies", true,
                "적 데이터에 붙은 패시브(언데드·흡혈·훔치기·독공격·마비·일격필살·행운)도 적용한다.");
            LogTriggers = config.Bind("General", "LogTriggers", true,
                "패시브가 발동할 때마다 LogOutput.log에 기록한다.");
            ShowPassivesInCharacterWindow = config.Bind("UI", "ShowPassivesInCharacterWindow", true,
                "리마스터 캐릭터 창의 기술 목록 뒤에 패시브(능력)를 덧붙여 표시한다.");

            HotBloodMultiplier = config.Bind("HotBlood", "Multiplier", 2,
                "열혈(a_blood): XP 증가량 배수.");
            GutsHpRatio = config.Bind("Guts", "HpRatio", 0.50f,
                "근성(a_temp): 발동 HP 비율(이하).");
            GutsStatMultiplier = config.Bind("Guts", "StatMultiplier", 1.30f,
                "근성(a_temp): 피해 계산 중 완력·민첩·지력·방어·마법저항 배수.");
            AngerHpRatio = config.Bind("Anger", "HpRatio", 0.30f,
                "분노(a_anger): HP가 이 비율 이하로 떨어지는 순간 XP를 최대로 채운다.");
            VampireRatio = config.Bind("Vampire", "Ratio", 0.30f,
                "흡혈(a_vamp): 실제 준 피해 중 HP로 회복하는 비율.");
            StealRatio = config.Bind("Steal", "Ratio", 0.05f,
                "훔치기(a_steal): 실제 준 피해 중 ELD로 환산하는 비율.");
            DrainIncludesMagic = config.Bind("Vampire", "IncludeMagic", false,
                "흡혈·훔치기를 마법 피해에도 적용한다.");
            PoisonDuration = config.Bind("Status", "PoisonDuration", 9999,
                "독공격(a_pois)으로 거는 중독 값. 게임의 포이즌 마법과 같은 9999(치료 전까지).");
            ParalysisDuration = config.Bind("Status", "ParalysisDuration", 300,
                "마비(a_para)로 거는 석화 값. 게임의 스톤 마법과 같은 300.");
            MagicCostRatio = config.Bind("Magic", "CostRatio", 0.50f,
                "신의 축복(a_magic): 실제 MP 소모 배율.");
            UndeadImmunity = config.Bind("Undead", "Enabled", true,
                "언데드(a_undead): 속성 없는 무기의 일반 공격·필살기 피해를 0으로 만든다.");
            BerserkXp = config.Bind("Berserk", "Xp", 15,
                "기력(k_bsk) 스킬 사용 시 추가로 올리는 XP. 게임 원본은 0(미구현).");
            DevilRingMultiplier = config.Bind("DevilRing", "Multiplier", 2,
                "악마의 반지: 공격 마법 피해 배수.");
        }
    }
}
