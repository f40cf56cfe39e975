// Stand-in for the game: items and their plain kinds (quests, recipes, bags, item stats); not the real library.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Item : MonoBehaviour
{
    public int ItemID { get; set; }
    public string UID { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int Value { get; set; }
    public float RawWeight { get; set; }
    public bool IsStackable { get; set; }
    public int RemainingAmount { get; set; } = 1;
    public bool ForceNonSavable { get; set; }
    public Sprite ItemIcon { get; set; }
    public List<Tag> Tags { get; set; } = new List<Tag>();
    public Character OwnerCharacter { get; set; }
    public ItemContainer ParentContainer { get; set; }
    public virtual bool IsEquipped => false;
    public int QuantityInStack => IsStackable ? RemainingAmount : 1;
    public bool HasTag(Tag _tag) => Tags != null && Tags.Any(t => t.TagName == _tag.TagName);
}

public class EquipmentStats : MonoBehaviour
{
    public float[] m_damageAttack = new float[9];
    public float m_manaUseModifier;
}

public class Quest : Item
{
    public bool IsSideQuest { get; set; }
}

public class EnchantmentRecipe
{
    public int ResultID { get; set; }
}

public class EnchantmentRecipeItem : Item
{
    public EnchantmentRecipe[] Recipes { get; set; } = new EnchantmentRecipe[0];
}
