/*
 * Defines and manages a status effect that carries the player's active rune bonuses. Register
 * subscribes a one-shot handler; once vanilla prefabs exist, it builds a single template (named,
 * with tooltip and icon) and registers it with Jotunn. Apply replaces whatever rune effect the
 * given SEMan holds with a fresh instance of that template. It turns each effective rune in the
 * ProfileView into a stat modifier or elemental resistance, and stores one description line per
 * rune for the tooltip.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using LanneRix.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanneRix
{
    /// <summary>
    /// Статус-эффект рун: ставится на игроке и накладывает модификаторы действующих рун.
    /// </summary>
    internal sealed class RunesEffect : SE_Stats
    {
        internal const string EffectName = "LanneRixRunes";
        /// <summary>
        /// Stable hash of the name, so Apply can find and remove the effect by the same key every
        /// time.
        /// </summary>
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);
        internal static RunesEffect Template;

        /// <summary>Описание рун. Берётся в момент наведения.</summary>
        public string RuneLines = "";

        /// <summary>
        /// A blank line separates the base tooltip from the rune lines, and is added only when rune
        /// lines exist.
        /// </summary>
        public override string GetTooltipString()
            => m_tooltip + (RuneLines == "" ? "" : "\n\n" + RuneLines);

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
        }

        private static void OnVanillaPrefabs()
        {
            // Unsubscribing first makes the handler run once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
            var se = ScriptableObject.CreateInstance<RunesEffect>();
            se.name = EffectName;
            se.m_name = "Руны судьбы";
            se.m_tooltip = "Руны, открытые сагами и ремеслом. Выбор — окно «Путь», вкладка «Руны».";
            // TTL равен нулю — «бесконечен».
            se.m_ttl = 0f;
            // The icon may be null, in which case the effect still registers but shows no icon.
            se.m_icon = Icon(out var from);
            Template = se;
            var ce = new CustomStatusEffect(se, fixReference: false);
            if (ItemManager.Instance.AddStatusEffect(ce))
                Plugin.Log.LogInfo($"Путь: статус-эффект {EffectName} «{se.m_name}» зарегистрирован (иконка {from}).");
            else
                Plugin.Log.LogError($"Путь: Jotunn не принял статус-эффект {EffectName}.");
        }

        /// <summary>Иконку берём у первого найденного предмета из списка.</summary>
        private static readonly string[] IconPrefabs = { "Thunderstone", "BlackCore", "Wishbone" };

        private static Sprite Icon(out string from)
        {
            // Checks each prefab in order and takes the first whose ItemDrop has a non-null first
            // icon.
            foreach (var name in IconPrefabs)
            {
                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                var it = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                var icons = it != null ? it.m_itemData.m_shared.m_icons : null;
                if (icons != null && icons.Length > 0 && icons[0] != null) { from = name; return icons[0]; }
            }
            from = "нет"; Plugin.Log.LogWarning("Путь: иконка рун не найдена — эффект действует, но не виден на панели."); return null;
        }

        /// <summary>Состав накладки.</summary>
        internal static string KeyOf(ProfileView v)
        {
            // Returns an empty string for a null view or for no effective runes with a definition,
            // which Apply treats as "nothing to apply". Otherwise it builds entries like
            // "Code:2:12.5;", where 2 marks a keeper and 1 a non-keeper, and "R" keeps the value
            // exact and culture-independent.
            if (v == null) return "";
            var sb = new StringBuilder();
            foreach (var r in v.RuneList)
                if (r.Effective && r.Def != null)
                    sb.Append(r.Code).Append(r.Keeper ? ":2:" : ":1:").Append(r.Value.ToString("R", CultureInfo.InvariantCulture)).Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// Ставит или снимает накладку. Прежняя всегда снимается, новая ставится, если есть действующие руны.
        /// </summary>
        internal static void Apply(SEMan seman, ProfileView v)
        {
            // The old effect is removed quietly before anything is checked, so an empty profile
            // still clears it.
            seman.RemoveStatusEffect(Hash, quiet: true);
            if (Template == null || KeyOf(v) == "") return;
            // Fields are set on the instance SEMan returns, not on Template.
            var se = seman.AddStatusEffect(Template, false, 0, 0f) as RunesEffect;
            if (se == null) return;
            // A new list per call, so resistances come only from the current runes.
            se.m_mods = new List<HitData.DamageModPair>();
            var lines = new StringBuilder();
            foreach (var r in v.RuneList)
            {
                var d = r.Def;
                if (!r.Effective || d == null) continue;
                // Rune values are percentages stored as negative fractions: a value of 25 gives
                // -0.25.
                var k = r.Value / 100f;
                switch (d.Stat)
                {
                    case RuneStat.JumpStamina:     se.m_jumpStaminaUseModifier = -k; break;
                    case RuneStat.Stealth:         se.m_stealthModifier = -k; break;
                    case RuneStat.DodgeStamina:    se.m_dodgeStaminaUseModifier = -k; break;
                    case RuneStat.SwimStamina:     se.m_swimStaminaUseModifier = -k; break;
                    case RuneStat.AttackStamina:   se.m_attackStaminaUseModifier = -k; break;
                    case RuneStat.BlockStamina:    se.m_blockStaminaUseModifier = -k; break;
                    case RuneStat.Noise:           se.m_noiseModifier = -k; break;
                    case RuneStat.Stagger:         se.m_staggerModifier = -k; break;
                    // Resistances ignore the rune value; only the keeper flag picks the strength.
                    case RuneStat.Poison:          se.m_mods.Add(Resist(HitData.DamageType.Poison, r.Keeper)); break;
                    case RuneStat.Frost:           se.m_mods.Add(Resist(HitData.DamageType.Frost,  r.Keeper)); break;
                    case RuneStat.Fire:            se.m_mods.Add(Resist(HitData.DamageType.Fire,   r.Keeper)); break;
                }
                // Every effective rune gets a line, including stats the switch does not handle.
                if (lines.Length > 0) lines.Append('\n');
                lines.Append('«').Append(d.Name).Append("»: ").Append(Runes.Effect(d, r.Value, r.Keeper));
            }
            se.RuneLines = lines.ToString();
        }

        /// <summary>Сопротивление стихии: у хранителя сильнее.</summary>
        private static HitData.DamageModPair Resist(HitData.DamageType type, bool keeper)
            => new HitData.DamageModPair { m_type = type, m_modifier = keeper ? HitData.DamageModifier.Resistant : HitData.DamageModifier.SlightlyResistant };
    }
}
