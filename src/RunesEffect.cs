/*
 * Defines one SE_Stats status effect that gathers all effective runes from a ProfileView into a
 * single entry. Register waits for Jotunn's vanilla prefabs, then builds a template that borrows
 * an icon from an item and registers it. Apply removes any current instance, adds a fresh one and
 * fills its stat modifiers, resistances and tooltip lines, one rune at a time. Shelter values only
 * act while DomeClient.Inside holds, where they reduce incoming damage and add stamina regen.
 * KeyOf builds a string fingerprint of the effective runes, and an empty result means Apply adds
 * nothing.
 */
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix
{
    /// <summary>Руны в панели эффектов: одна запись, собранная из действующих рун.</summary>
    internal sealed class RunesEffect : SE_Stats
    {
        internal const string EffectName = "LanneRixRunes";
        /// <summary>
        /// Used to remove the previous instance before a new one is added.
        /// </summary>
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);

        /// <summary>
        /// Null until vanilla prefabs are available, and Apply does nothing while it is null.
        /// </summary>
        internal static RunesEffect Template;

        /// <summary>Доля «Убежища» от урона за куполом (0..1).</summary>
        public float ShelterFraction;

        /// <summary>
        /// Scales all damage by one minus the fraction. For example, 0.25 means 75% of the hit gets
        /// through, and only while inside the dome.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (ShelterFraction > 0f && hit != null && DomeClient.Inside) { hit.m_damage.Modify(1f - ShelterFraction); }
        }

        public override void ModifyStaminaRegen(ref float staminaRegen)
        {
            // The base SE_Stats adjustment is applied first, and then the fraction is added as a
            // flat amount on top.
            base.ModifyStaminaRegen(ref staminaRegen);
            if (ShelterFraction > 0f && DomeClient.Inside) { staminaRegen += ShelterFraction; }
        }

        /// <summary>Описание эффекта и строки действующих рун.</summary>
        public override string GetTooltipString()
        {
            // Joins the description and the rune lines with a blank line between them.
            return m_tooltip + (RuneLines == "" ? "" : "\n\n" + RuneLines);
        }

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
        }

        private static void OnVanillaPrefabs()
        {
            // Unsubscribing here makes the template get built and registered only once.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;

            RunesEffect template = ScriptableObject.CreateInstance<RunesEffect>();
            template.name = EffectName;
            template.m_name = "Руны судьбы";
            template.m_tooltip = "Руны, открытые сагами и ремеслом. Выбор — окно «Путь», вкладка «Руны».";
            // A ttl of zero gives the effect no timer, so it stays until Apply removes it.
            template.m_ttl = 0f;
            template.m_icon = Icon(out string from);
            Template = template;

            if (ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(template, fixReference: false)))
            {
                Plugin.Log.LogInfo($"Путь: статус-эффект {EffectName} «Руны судьбы» зарегистрирован (иконка {from}).");
            }
            else
            {
                Plugin.Log.LogError($"Путь: Jotunn не принял статус-эффект {EffectName}.");
            }
        }

        private static Sprite Icon(out string from)
        {
            // Takes the first prefab, in IconPrefabs order, that has a non-null first icon, and
            // reports its path through from.
            foreach (string path in IconPrefabs)
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(path);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                Sprite[] icons = item != null ? item.m_itemData.m_shared.m_icons : null;
                if (icons == null || icons.Length == 0 || icons[0] == null) { continue; }
                from = path;
                return icons[0];
            }
            from = "нет";
            Plugin.Log.LogWarning("Путь: иконка рун не найдена — эффект действует, но не виден на панели.");
            return null;
        }

        /// <summary>
        /// Each effective rune adds its code, then ":2:" if Keeper is set or ":1:" if not, then its
        /// value in round-trip invariant format, then ";". For example, a keeper rune worth 12.5
        /// adds its code followed by ":2:12.5;".
        /// </summary>
        internal static string KeyOf(ProfileView view)
        {
            if (view == null) { return ""; }
            var key = new System.Text.StringBuilder();
            foreach (RuneView entry in view.RuneList)
            {
                if (!entry.Effective || entry.Def == null) { continue; }
                key.Append(entry.Code).Append(entry.Keeper ? ":2:" : ":1:").Append(entry.Value.ToString("R", CultureInfo.InvariantCulture)).Append(';');
            }
            return key.ToString();
        }

        internal static void Apply(SEMan seman, ProfileView view)
        {
            // Removing first lets stale bonuses disappear even when no runes remain to add.
            seman.RemoveStatusEffect(Hash, true);
            if (Template == null || KeyOf(view) == "") { return; }
            // If the returned instance is not a RunesEffect, nothing more is set.
            if (!(seman.AddStatusEffect(Template, false, 0, 0f, -1) is RunesEffect effect)) { return; }
            // The modifier list is always assigned a new list before anything is added to it.
            effect.m_mods = new List<HitData.DamageModPair>();
            var lines = new System.Text.StringBuilder();
            foreach (RuneView entry in view.RuneList)
            {
                RuneDef rune = entry.Def;
                if (!entry.Effective || rune == null) { continue; }
                // Value is a percentage, so 15 becomes 0.15. The cost, noise, stealth and stagger
                // modifiers take it negated, which means a 15 rune lowers them by 15%.
                float fraction = entry.Value / 100f;
                switch (rune.Stat)
                {
                    case RuneStat.JumpStamina: effect.m_jumpStaminaUseModifier = -fraction; break;
                    case RuneStat.Stealth: effect.m_stealthModifier = -fraction; break;
                    case RuneStat.DodgeStamina: effect.m_dodgeStaminaUseModifier = -fraction; break;
                    case RuneStat.SwimStamina: effect.m_swimStaminaUseModifier = -fraction; break;
                    case RuneStat.AttackStamina: effect.m_attackStaminaUseModifier = -fraction; break;
                    case RuneStat.BlockStamina: effect.m_blockStaminaUseModifier = -fraction; break;
                    case RuneStat.Noise: effect.m_noiseModifier = -fraction; break;
                    case RuneStat.Stagger: effect.m_staggerModifier = -fraction; break;
                    case RuneStat.Poison: effect.m_mods.Add(ResistMod(HitData.DamageType.Poison, entry.Keeper)); break;
                    case RuneStat.Frost: effect.m_mods.Add(ResistMod(HitData.DamageType.Frost, entry.Keeper)); break;
                    case RuneStat.Fire: effect.m_mods.Add(ResistMod(HitData.DamageType.Fire, entry.Keeper)); break;
                    // Sets the frost damage percentage and the cold-resistance attribute, and
                    // always adds a slight frost resistance, whatever Keeper says.
                    case RuneStat.FrostDamage:
                        effect.m_percentigeDamageModifiers.m_frost = fraction;
                        effect.m_attributes |= StatusEffect.StatusAttribute.ColdResistance;
                        effect.m_mods.Add(ResistMod(HitData.DamageType.Frost, false));
                        break;
                    case RuneStat.DomeShelter: effect.ShelterFraction = fraction; break;
                }
                // Each rune after the first starts on a new line.
                if (lines.Length > 0) { lines.Append('\n'); }
                lines.Append('«').Append(rune.Name).Append("»: ").Append(Runes.Effect(rune, entry.Value, entry.Keeper));
            }
            effect.RuneLines = lines.ToString();
        }

        private static HitData.DamageModPair ResistMod(HitData.DamageType type, bool keeper)
        {
            // Keeper runes give Resistant; all others give SlightlyResistant.
            return new HitData.DamageModPair { m_type = type, m_modifier = keeper ? HitData.DamageModifier.Resistant : HitData.DamageModifier.SlightlyResistant };
        }

        /// <summary>
        /// Filled by Apply and appended in GetTooltipString.
        /// </summary>
        public string RuneLines = "";

        /// <summary>
        /// Checked in this order when looking for the effect icon.
        /// </summary>
        private static readonly string[] IconPrefabs = { "Thunderstone", "BlackCore", "Wishbone" };
    }
}
