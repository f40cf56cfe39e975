// Stand-in for SideLoader: status and imbue templates (SL_StatusEffect, SL_ImbueEffect); not the real library.
using SideLoader.Model;
using UnityEngine;

namespace SideLoader
{
    /// Copies the status TargetStatusIdentifier as StatusIdentifier, with preset id NewStatusID, and registers the copy.
    public class SL_StatusEffect : ContentTemplate
    {
        public string TargetStatusIdentifier;
        public string StatusIdentifier;
        public int NewStatusID;
        public string Name;
        public EditBehaviours EffectBehaviour = EditBehaviours.Override;
        public SL_EffectTransform[] Effects;

        internal override void Apply()
        {
            var orig = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(TargetStatusIdentifier);
            if (!orig) { SL.Log.LogError($"SL_StatusEffect {StatusIdentifier}: no status '{TargetStatusIdentifier}' to copy"); return; }
            var status = Prefabs.Clone(orig, StatusIdentifier);
            status.IdentifierName = StatusIdentifier;
            if (Name != null) status.StatusName = Name;
            SL_EffectTransform.ApplyAll(status.transform, EffectBehaviour, Effects);
            var preset = status.GetComponent<EffectPreset>() ?? status.gameObject.AddComponent<EffectPreset>();
            preset.PresetID = NewStatusID;
            Prefabs.Register("STATUSEFFECT_PREFABS", StatusIdentifier, status);
            Prefabs.Register("EFFECTPRESET_PREFABS", NewStatusID, preset);
        }

        public static SL_StatusEffect ParseStatusEffect(StatusEffect status) => new SL_StatusEffect
        {
            TargetStatusIdentifier = status.IdentifierName, StatusIdentifier = status.IdentifierName, Name = status.StatusName,
            NewStatusID = status.GetComponent<EffectPreset>()?.PresetID ?? 0, Effects = SL_EffectTransform.ParseAll(status.transform),
        };
    }

    /// Copies the imbue preset TargetStatusID under NewStatusID and registers the copy.
    public class SL_ImbueEffect : ContentTemplate
    {
        public int TargetStatusID;
        public int NewStatusID;
        public string Name;
        public string Description;
        public EditBehaviours EffectBehaviour = EditBehaviours.Override;
        public SL_EffectTransform[] Effects;

        internal override void Apply()
        {
            var orig = ResourcesPrefabManager.Instance.GetEffectPreset(TargetStatusID) as ImbueEffectPreset;
            if (!orig) { SL.Log.LogError($"SL_ImbueEffect {NewStatusID}: no imbue preset {TargetStatusID} to copy"); return; }
            var preset = Prefabs.Clone(orig, NewStatusID + "_" + (Name ?? orig.Name));
            preset.PresetID = NewStatusID;
            if (Name != null) preset.Name = Name;
            if (Description != null) preset.Description = Description;
            SL_EffectTransform.ApplyAll(preset.transform, EffectBehaviour, Effects);
            Prefabs.Register("EFFECTPRESET_PREFABS", NewStatusID, preset);
        }

        public static SL_ImbueEffect ParseImbueEffect(ImbueEffectPreset preset) => new SL_ImbueEffect
        {
            TargetStatusID = preset.PresetID, NewStatusID = preset.PresetID, Name = preset.Name, Description = preset.Description,
            Effects = SL_EffectTransform.ParseAll(preset.transform),
        };
    }
}
