using System.Collections.Generic;
using System.Linq;
using SideLoader;

namespace ImmaculateCovenant.Quests
{
    // The lexicon books the recruitment quest accepts, told apart by tag, item id and enchantment.
    internal static class Lexicons
    {
        public const int Lexicon = 5100500;

        public const int LightMendersLexicon = 5100510;

        // The enchantment recipe whose result is Forbidden Knowledge.
        public const int ForbiddenKnowledgeRecipe = 5800016;

        private static Tag? lexiconTag;
        private static Tag? LexiconTag
        {
            get
            {
                if (!lexiconTag.HasValue)
                {
                    // The tag is looked up by name and cached on the first hit; while none is
                    // found, each call searches again.
                    var tags = TagSourceManager.Instance?.DbTags?.Where(t => t.TagName == "Lexicon").ToList();
                    if (tags != null && tags.Count > 0) { lexiconTag = tags[0]; }
                }
                return lexiconTag;
            }
        }

        // Read once from the recipe prefab; -1 when it can't be read.
        private static int forbiddenKnowledge = int.MinValue;
        private static int ForbiddenKnowledge
        {
            get
            {
                // int.MinValue marks "not read yet", so a failed read (-1) is cached too and not
                // retried.
                if (forbiddenKnowledge == int.MinValue)
                {
                    var recipe = ResourcesPrefabManager.Instance.GetItemPrefab(ForbiddenKnowledgeRecipe) as EnchantmentRecipeItem;
                    // Only the first recipe's result is used.
                    forbiddenKnowledge = recipe != null && recipe.Recipes.Length > 0 ? recipe.Recipes[0].ResultID : -1;
                    Plugin.Log.LogMessage(string.Format("[Lexicons] Forbidden Knowledge enchantment id: {0}", forbiddenKnowledge));
                }
                return forbiddenKnowledge;
            }
        }

        public static bool IsLexicon(Item item)
        {
            if (item == null || !LexiconTag.HasValue) { return false; }
            var prefab = ResourcesPrefabManager.Instance.GetItemPrefab(item.ItemID);
            // The tag is checked on the item's prefab, not on the instance.
            if (prefab != null) { return prefab.HasTag(LexiconTag.Value); }
            return false;
        }

        public enum Kind { None, Plain, ForbiddenKnowledge, LightMender }

        public static Kind KindOf(Item item)
        {
            if (!IsLexicon(item)) { return Kind.None; }
            // The Light Mender's Lexicon is classed by its id before any enchantment check, so an
            // enchanted one still counts as LightMender.
            if (item.ItemID == LightMendersLexicon) { return Kind.LightMender; }
            // Non-equipment items and ones without enchantment ids count as Plain.
            return (item as Equipment)?.ActiveEnchantmentIDs != null && (item as Equipment).ActiveEnchantmentIDs.Contains(ForbiddenKnowledge) ? Kind.ForbiddenKnowledge : Kind.Plain;
        }

        // What a player carries: the pouch, the equipped bag and the equipment slots.
        public static IEnumerable<Item> Carried(Character player)
        {
            var inv = player?.Inventory;
            // Both a null player and a player without an inventory yield nothing.
            if (inv == null) { yield break; }
            if (inv.Pouch != null) { foreach (var i in inv.Pouch.GetContainedItems()) { yield return i; } }
            // A bag is searched only when equipped and when it has a container.
            if (inv.HasABag && inv.EquippedBag.Container != null) { foreach (var i in inv.EquippedBag.Container.GetContainedItems()) { yield return i; } }
            if (inv.Equipment != null) { foreach (var slot in inv.Equipment.EquipmentSlots) { if (slot != null && slot.EquippedItem != null) { yield return slot.EquippedItem; } } }
        }

        // A carried lexicon of the asked-for kind, unequipped copies first, then the fewest enchantments; null for none.
        public static Item Find(Character player, Kind kind) => Carried(player).Where(i => KindOf(i) == kind).OrderBy(i => i.IsEquipped).ThenBy(i => (i as Equipment)?.ActiveEnchantmentIDs?.Count ?? 0).FirstOrDefault();
        public static bool Has(Character player, Kind kind) => Find(player, kind) != null;

        public static void BuildCorruptedLexicon()
        {
            // Copies the Light Mender's Lexicon under a new id, with two nonzero damage bonuses
            // and mana use lowered by 5.
            new SL_Item { Target_ItemID = LightMendersLexicon, New_ItemID = Ids.CorruptedLexicon, Name = "Corrupted Lexicon", Description = "A Light Mender's Lexicon that spent too long in an Immaculate's hands. The storm in its pages has curdled into something slower, and hungrier.",
                StatsHolder = new SL_EquipmentStats { Damage_Bonus = new[] { 0f, 5f, 5f, 0f, 0f, 0f, 0f, 0f, 0f }, Mana_Use_Modifier = -5f },
            }.ApplyTemplate();

            Plugin.Log.LogMessage(string.Format("[Lexicons] Corrupted Lexicon {0}: {1}", Ids.CorruptedLexicon, ResourcesPrefabManager.Instance.GetItemPrefab(Ids.CorruptedLexicon) != null ? "built" : "MISSING"));
        }

        // Once the Light Mender's Lexicon was handed over, gives the corrupted one back, a single time.
        public static void ReturnCorrupted(Character player)
        {
            if (player == null) { return; }
            // Requires the handover event; the corrupted event makes this a one-time return.
            if (!CovenantEvents.Has("altalix.immcov.lexicon.lightmender") || CovenantEvents.Has("altalix.immcov.lexicon.corrupted")) { return; }
            // The event is set before the item is given.
            CovenantEvents.Add("altalix.immcov.lexicon.corrupted", 1);
            player.Inventory.ReceiveItemReward(Ids.CorruptedLexicon, 1, false);
        }

        // Removes one lexicon of the asked-for kind from the player, unequipping it first if needed.
        // True if a book was taken.
        public static bool Take(Character player, Kind kind)
        {
            var book = Find(player, kind);
            if (book == null) { return false; }

            // An equipped book is unequipped before it is destroyed.
            if (book.IsEquipped && book is Equipment eq) { player.Inventory.UnequipItem(eq, false); }
            ItemManager.Instance.DestroyItem(book.UID);
            Plugin.Log.LogMessage(string.Format("[Lexicons] took '{0}' ({1}) from {2}", book.Name, kind, player.Name));
            return true;
        }
    }
}
