// Stand-in for the game: the tables of item, effect preset and status prefabs, holding a plain prefab for each vanilla id
// the plugin names, and the Resources content it loads (editor/templates/TrainerTemplate); not the real library.
using System.Collections.Generic;
using System.Linq;
using NodeCanvas.DialogueTrees;
using UnityEngine;

public class ResourcesPrefabManager
{
    static readonly Dictionary<string, Item> ITEM_PREFABS = new Dictionary<string, Item>();
    static readonly Dictionary<int, EffectPreset> EFFECTPRESET_PREFABS = new Dictionary<int, EffectPreset>();
    static readonly Dictionary<string, StatusEffect> STATUSEFFECT_PREFABS = new Dictionary<string, StatusEffect>();
    static ResourcesPrefabManager s_instance;

    /// <summary>Made, with its prefabs and resources, on first use.</summary>
    public static ResourcesPrefabManager Instance
    {
        get
        {
            if (s_instance == null) { s_instance = new ResourcesPrefabManager(); s_instance.Load(); }
            return s_instance;
        }
    }

    /// <summary>
    /// This stub holds only the ids listed in Vanilla, so any other item id gives null, whereas the
    /// game's manager holds its whole item catalogue.
    /// </summary>
    public Item GetItemPrefab(int _itemID) => ITEM_PREFABS.TryGetValue(_itemID.ToString(), out var i) && i ? i : null;
    public EffectPreset GetEffectPreset(int _presetID) => EFFECTPRESET_PREFABS.TryGetValue(_presetID, out var p) && p ? p : null;
    public StatusEffect GetStatusEffectPrefab(string _statusIdentifier) => _statusIdentifier != null && STATUSEFFECT_PREFABS.TryGetValue(_statusIdentifier, out var s) && s ? s : null;

    // Kinds: q quest, s skill, a attack skill, p passive skill, w melee weapon, d shield, h helmet, c chest, f boots,
    // l lexicon, o off-hand, x arrows, r enchantment recipe, t tool, k stackable (food, potion, ingredient, ...).
    static readonly (char kind, int[] ids)[] Vanilla =
    {
        ('q', new[] { 7011002, 7011003, 7011620 }),
        ('s', new[] { 8200100, 8200104, 8200105, 8200190 }), ('a', new[] { 8201023 }), ('p', new[] { 8205060, 8205100, 8205110 }),
        ('w', new[] { 2000010, 2000050, 2010000, 2010040, 2020010, 2020050, 2100080, 2110030, 2120050, 2130110, 2130130, 2140000, 2160000 }),
        ('d', new[] { 2300000 }), ('h', new[] { 3000011, 3100001, 3100007 }), ('c', new[] { 3000010, 3000081, 3000202, 3100000, 3100006 }),
        ('f', new[] { 3000012, 3000083, 3100002, 3100008 }), ('l', new[] { 5100500, 5100510 }), ('o', new[] { 5100010, 5100060 }),
        ('x', new[] { 5200001 }), ('r', new[] { 5800016 }), ('t', new[] { 5000010, 5000020, 5010100, 5010200 }),
        ('k', new[] { 4000010, 4000050, 4000150, 4000180, 4000210, 4000250, 4100012, 4100030, 4100170, 4100220, 4100230,
            4100260, 4100300, 4100550, 4100690, 4200040, 4300010, 4300020, 4300030, 4300070, 4300080, 4300100, 4300110, 4300120, 4300140,
            4300160, 4300230, 4300240, 4300250, 4300260, 4300330, 4300340, 4300350, 4400010, 4400040, 4400041, 4400051, 4400060, 4400080,
            6000040, 6000070, 6200050, 6200060, 6200090, 6200100, 6200130, 6200170, 6300030, 6400070, 6400080, 6400130, 6400140, 6400160,
            6400170, 6500090, 6600040, 6600050, 6600070, 6600080, 6600110, 6600120, 6600130, 6600140, 6600200 }),
    };

    // The names the plugin's own code gives these ids.
    static readonly Dictionary<int, string> Names = new Dictionary<int, string>
    {
        { 4400010, "Bandages" }, { 4300010, "Life Potion" },
        { 4300160, "Weather Defense Potion" }, { 3000202, "Elite Desert Tunic" }, { 6600140, "Thorny Cartilage" },
        { 5100500, "Lexicon" }, { 5100510, "Light Mender's Lexicon" }, { 5800016, "Forbidden Knowledge" },
        { 7011002, "Looking to the Future" }, { 7011003, "Purifier" }, { 8200104, "Infuse Mana" }, { 8200190, "Possessed" },
        { 8201023, "Curse Hex" }, { 211, "Greater Decay Imbue" },
    };

    /// <summary>The enchantment that recipe 5800016 gives.</summary>
    const int ForbiddenKnowledgeEnchantment = 16;

    static GameObject NewPrefab(string _name)
    {
        var go = new GameObject(_name);
        go.SetActive(false);
        return Engine.MarkAsset(go);
    }

    static string NameOf(int _id, string _kind) => Names.TryGetValue(_id, out var n) ? n : _kind + " " + _id;

    void Load()
    {
        foreach (var id in new[] { "Possessed", "Curse" })
        {
            var status = NewPrefab(id).AddComponent<StatusEffect>();
            status.IdentifierName = status.StatusName = id;
            status.StatusIcon = new Sprite { name = "tex_status_" + id };
            STATUSEFFECT_PREFABS[id] = status;
        }
        foreach (var id in new[] { 211, 219, 222, 223 })
        {
            var preset = NewPrefab(id + "_Imbue").AddComponent<ImbueEffectPreset>();
            preset.PresetID = id;
            preset.Name = NameOf(id, "Imbue");
            preset.ImbueStatusIcon = new Sprite { name = id == 211 ? "tex_men_imbueWeaponDecay" : "tex_men_imbue" + id };
            preset.ImbueFX = Child(preset.transform, "ImbueFX");
            Child(preset.transform, "Effects").gameObject.AddComponent<WeaponDamage>();
            EFFECTPRESET_PREFABS[id] = preset;
        }
        foreach (var (kind, ids) in Vanilla)
            foreach (var id in ids) ITEM_PREFABS[id.ToString()] = MakeItem(id, kind);
        Resources.Register("editor/templates/TrainerTemplate", TrainerTemplate());
    }

    static Transform Child(Transform _parent, string _name)
    {
        var t = new GameObject(_name).transform;
        t.SetParent(_parent, false);
        return t;
    }

    static Item MakeItem(int _id, char _kind)
    {
        var go = NewPrefab(_id.ToString());
        Item item;
        switch (_kind)
        {
            case 'q': item = go.AddComponent<Quest>(); go.AddComponent<QuestProgress>(); break;
            case 's': item = go.AddComponent<Skill>(); break;
            case 'p': item = go.AddComponent<PassiveSkill>(); break;
            case 'a':
                item = go.AddComponent<AttackSkill>();
                Child(go.transform, "HitEffects").gameObject.AddComponent<AddStatusEffect>().Status = STATUSEFFECT_PREFABS["Curse"];
                break;
            case 'w': item = go.AddComponent<MeleeWeapon>(); break;
            case 'd': item = go.AddComponent<Weapon>(); break;
            case 'r': item = go.AddComponent<EnchantmentRecipeItem>(); ((EnchantmentRecipeItem)item).Recipes = new[] { new EnchantmentRecipe { ResultID = ForbiddenKnowledgeEnchantment } }; break;
            case 't': case 'k': item = go.AddComponent<Item>(); item.IsStackable = _kind == 'k'; break;
            default: item = go.AddComponent<Equipment>(); item.IsStackable = _kind == 'x'; break;
        }
        if (item is Equipment e)
            e.EquipSlot = _kind switch
            {
                'h' => EquipmentSlot.EquipmentSlotIDs.Helmet, 'c' => EquipmentSlot.EquipmentSlotIDs.Chest, 'f' => EquipmentSlot.EquipmentSlotIDs.Foot,
                'd' or 'l' or 'o' => EquipmentSlot.EquipmentSlotIDs.LeftHand, 'x' => EquipmentSlot.EquipmentSlotIDs.Quiver, _ => EquipmentSlot.EquipmentSlotIDs.RightHand,
            };
        if (_kind == 'l') item.Tags.Add(TagSourceManager.Instance.GetTag("Lexicon"));
        item.ItemID = _id;
        item.Name = NameOf(_id, item is Skill ? "Skill" : item is Quest ? "Quest" : "Item");
        item.Description = "";
        item.Value = item is Skill || item is Quest ? 0 : 10;
        item.RawWeight = item is Skill || item is Quest ? 0f : 1f;
        item.ItemIcon = new Sprite { name = "tex_item_" + _id };
        go.name = _id + "_" + item.Name.Replace(" ", "");
        return item;
    }

    /// <summary>The talking rig a trainer is made from: a dialogue controller and actor, and the interaction that starts it.</summary>
    static GameObject TrainerTemplate()
    {
        var root = new GameObject("TrainerTemplate");
        var npc = Child(root.transform, "NPC").gameObject;
        npc.AddComponent<DialogueActor>();
        npc.AddComponent<DialogueActorLocalize>();
        var dialogue = Child(root.transform, "Dialogue").gameObject;
        dialogue.AddComponent<DialogueTreeController>();
        dialogue.AddComponent<DialogueStarter>();
        var interaction = Child(root.transform, "Interaction").gameObject;
        interaction.AddComponent<InteractionTriggerBase>();
        interaction.AddComponent<InteractionActivator>();
        interaction.AddComponent<NPCInteraction>();
        return root;
    }
}
