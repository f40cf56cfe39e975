// Stand-in for SideLoader: effect templates (SL_EffectTransform and the SL_Effect kinds) that become the game's Effect components; not the real library.
using System;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

namespace SideLoader
{
    /// A child transform of an item, imbue or status holding effects.
    public class SL_EffectTransform
    {
        public string TransformName;
        public SL_Effect[] Effects;

        /// Destroy removes every child holding effects first, Override those named by a template, NONE none.
        internal static void ApplyAll(Transform parent, EditBehaviours behaviour, SL_EffectTransform[] transforms)
        {
            transforms ??= new SL_EffectTransform[0];
            foreach (Transform child in parent)
                if (child.GetComponentsInChildren<Effect>(true).Length > 0 && (behaviour == EditBehaviours.Destroy || behaviour == EditBehaviours.Override && transforms.Any(t => t.TransformName == child.name)))
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            foreach (var t in transforms)
            {
                var holder = parent.Find(t.TransformName);
                if (!holder) { holder = new GameObject(t.TransformName).transform; holder.SetParent(parent, false); }
                foreach (var e in t.Effects ?? new SL_Effect[0]) e.ApplyToComponent((Effect)holder.gameObject.AddComponent(SL_Effect.GameTypeOf(e.GetType())));
            }
        }

        internal static SL_EffectTransform[] ParseAll(Transform parent) =>
            parent.Cast<Transform>().Where(c => c.GetComponents<Effect>().Length > 0).Select(c => new SL_EffectTransform
            { TransformName = c.name, Effects = c.GetComponents<Effect>().Select(SL_Effect.ParseEffect).Where(e => e != null).ToArray() }).ToArray();
    }

    [XmlInclude(typeof(SL_AffectStat)), XmlInclude(typeof(SL_AffectCorruption)), XmlInclude(typeof(SL_AddStatusEffect)), XmlInclude(typeof(SL_ImbueWeapon)), XmlInclude(typeof(SL_WeaponDamage))]
    public abstract class SL_Effect
    {
        static readonly (Type sl, Type game)[] Kinds =
        {
            (typeof(SL_AffectStat), typeof(AffectStat)), (typeof(SL_AffectCorruption), typeof(AffectCorruption)),
            (typeof(SL_AddStatusEffect), typeof(AddStatusEffect)), (typeof(SL_ImbueWeapon), typeof(ImbueWeapon)), (typeof(SL_WeaponDamage), typeof(WeaponDamage)),
        };
        internal static Type GameTypeOf(Type sl) => Kinds.First(k => k.sl == sl).game;

        /// The template of a game effect, or null for a kind with no template.
        public static SL_Effect ParseEffect(Effect effect)
        {
            var kind = Kinds.FirstOrDefault(k => k.game == effect.GetType());
            if (kind.sl == null) return null;
            var t = (SL_Effect)Activator.CreateInstance(kind.sl);
            t.SerializeEffect(effect);
            return t;
        }

        internal abstract void ApplyToComponent(Effect component);
        internal abstract void SerializeEffect(Effect effect);
    }

    /// Stat_Tag names the stat (MaxHealth, MaxStamina, MaxMana ...).
    public class SL_AffectStat : SL_Effect
    {
        public string Stat_Tag;
        public float AffectQuantity;
        public bool IsModifier;
        internal override void ApplyToComponent(Effect component) { var c = (AffectStat)component; c.AffectedStat = TagSourceManager.Instance.GetTag(Stat_Tag); c.Value = AffectQuantity; c.IsModifier = IsModifier; }
        internal override void SerializeEffect(Effect effect) { var c = (AffectStat)effect; Stat_Tag = c.AffectedStat.TagName; AffectQuantity = c.Value; IsModifier = c.IsModifier; }
    }

    /// Raw quantities are on the 0-1000 scale of PlayerStats.Corruption.
    public class SL_AffectCorruption : SL_Effect
    {
        public float AffectQuantity;
        public bool IsRaw;
        internal override void ApplyToComponent(Effect component) { var c = (AffectCorruption)component; c.AffectQuantity = AffectQuantity; c.IsRaw = IsRaw; }
        internal override void SerializeEffect(Effect effect) { var c = (AffectCorruption)effect; AffectQuantity = c.AffectQuantity; IsRaw = c.IsRaw; }
    }

    /// StatusEffect is the status's identifier name.
    public class SL_AddStatusEffect : SL_Effect
    {
        public string StatusEffect;
        public int ChanceToContract = 100;
        internal override void ApplyToComponent(Effect component)
        {
            var c = (AddStatusEffect)component;
            c.Status = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(StatusEffect);
            if (!c.Status) SL.Log.LogWarning($"SL_AddStatusEffect: no status '{StatusEffect}'");
            c.BaseChancesToContract = ChanceToContract;
        }
        internal override void SerializeEffect(Effect effect) { var c = (AddStatusEffect)effect; StatusEffect = c.Status ? c.Status.IdentifierName : null; ChanceToContract = c.BaseChancesToContract; }
    }

    public class SL_ImbueWeapon : SL_Effect
    {
        public int ImbuePreset_ID;
        public float Lifespan;
        public Weapon.WeaponSlot Imbue_Slot;
        internal override void ApplyToComponent(Effect component)
        {
            var c = (ImbueWeapon)component;
            c.ImbuedEffect = ResourcesPrefabManager.Instance.GetEffectPreset(ImbuePreset_ID) as ImbueEffectPreset;
            if (!c.ImbuedEffect) SL.Log.LogWarning($"SL_ImbueWeapon: no imbue preset {ImbuePreset_ID}");
            c.Lifespan = Lifespan;
            c.SlotToImbue = Imbue_Slot;
        }
        internal override void SerializeEffect(Effect effect) { var c = (ImbueWeapon)effect; ImbuePreset_ID = c.ImbuedEffect ? c.ImbuedEffect.PresetID : 0; Lifespan = c.Lifespan; Imbue_Slot = c.SlotToImbue; }
    }

    /// An imbue's weapon damage: the damage type it turns the weapon's into and the weapon damage multiplier.
    public class SL_WeaponDamage : SL_Effect
    {
        public DamageType.Types Override_DType;
        public float Damage_Multiplier = 1f;
        internal override void ApplyToComponent(Effect component) { var c = (WeaponDamage)component; c.OverrideDType = Override_DType; c.WeaponDamageMult = Damage_Multiplier; }
        internal override void SerializeEffect(Effect effect) { var c = (WeaponDamage)effect; Override_DType = c.OverrideDType; Damage_Multiplier = c.WeaponDamageMult; }
    }
}
