/*
 * Lets each camp keeper keep a stall of one kind, and holds its stock steady within a session. The
 * stall kinds are offered in a random order stored per camp, one more kind for every four finished
 * errands. The chosen kind is stored as kind + 1 in a covenant event. Attach hangs a Merchant
 * under the keeper's dialogue actor and points it at a shared drop table for that kind. FillStall
 * then waits for the pouch and either restores this session's snapshot or restocks. Snapshots are
 * taken after each restock and after each trade at one of these stalls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ImmaculateCovenant.Rally;
using UnityEngine;

namespace ImmaculateCovenant.Camp
{
    // Each camp's merchant: a stall whose kind the camp chooses.
    // The stock comes from a Dropable table filled by a GuaranteedDrop,
    // and the Merchant component sits under the keeper's dialogue actor.
    internal static class CampMerchants
    {
        /// <summary>
        /// Every MerchantKind value, in declaration order. Order stores each kind as the single
        /// digit kind + 1, so this scheme expects kind values from 0 to 8.
        /// </summary>
        public static readonly MerchantKind[] Kinds =
            (MerchantKind[])Enum.GetValues(typeof(MerchantKind));

        /// <summary>
        /// Finished errands needed for each further kind on offer: 0 to 3 done offers none, 4
        /// offers one and 8 offers two, capped at the number of kinds.
        /// </summary>
        public const int ErrandsPerOffer = 4;
        public const string ShowWares = "Show me your wares.";

        // Curated stock per kind: (item id, min count, max count).
        private static readonly Dictionary<MerchantKind, (int id, int min, int max)[]> Stock =
            new Dictionary<MerchantKind, (int, int, int)[]>
        {
            // Each tuple becomes one BasicItemDrop in Table. A min of 0 means the item can be
            // missing from a given restock.
            [MerchantKind.Alchemist] = new[] {
                (4300010, 2, 4), (4300030, 1, 3), (4300020, 1, 3), (4300110, 1, 3),
                (4300070, 0, 2), (4300080, 0, 2), (4300100, 0, 2), (4300120, 0, 2),
                (4300140, 0, 1), (6600040, 0, 2), (6600070, 1, 3),
                (4400010, 2, 4),
            },
            [MerchantKind.Blacksmith] = new[] {
                (6400140, 4, 8), (2000010, 0, 1), (2010000, 0, 1), (2020010, 0, 1),
                (2130110, 0, 1), (2100080, 0, 1), (2110030, 0, 1), (2140000, 0, 1),
                (2160000, 0, 1), (2300000, 0, 1), (3000010, 0, 1), (3000011, 0, 1),
                (3000012, 0, 1), (2000050, 0, 1), (2010040, 0, 1), (2020050, 0, 1),
                (6400070, 0, 1),
            },
            [MerchantKind.Cook] = new[] {
                (4100550, 2, 4), (4100170, 2, 4), (4100012, 1, 3), (4100220, 1, 2),
                (6000070, 2, 5), (4100690, 1, 2), (4000050, 1, 3), (4000010, 2, 4),
                (4100030, 0, 2), (4100230, 0, 1), (4100260, 0, 1), (4100300, 0, 2),
                (4000210, 0, 2),
            },
            [MerchantKind.General] = new[] {
                (4400010, 2, 4), (4200040, 0, 1), (5010100, 0, 1), (5010200, 0, 1),
                (5000020, 0, 1), (5000010, 0, 1), (5100060, 1, 2), (5100010, 0, 1),
                (5200001, 10, 20), (4400080, 5, 10), (2130130, 0, 1), (2120050, 0, 1),
                (4400040, 1, 2), (6500090, 2, 4), (4100550, 1, 2),
            },
            [MerchantKind.Scavenger] = new[] {
                (6600110, 1, 2), (6600140, 1, 2), (6400130, 1, 3), (6200130, 0, 1),
                (6200100, 0, 1), (6200090, 0, 1), (6300030, 0, 1), (6600200, 0, 1),
                (6600050, 0, 2), (6600080, 0, 2), (6600120, 0, 1), (6600130, 0, 1),
                (6000040, 0, 1), (4400041, 0, 1), (4400051, 0, 1), (4400060, 0, 1),
                (4000150, 0, 2), (4000180, 0, 2),
            },
        };

        /// <summary>
        /// Stall tables built lazily by Table, one per kind. An entry whose GameObject was
        /// destroyed compares equal to null under Unity's rules and is built again.
        /// </summary>
        private static readonly Dictionary<MerchantKind, Transform> tables =
            new Dictionary<MerchantKind, Transform>();

        // One inactive holder for the stall tables, kept across scenes.
        private static GameObject holder;

        /// <summary>
        /// Any kind not listed here, Scavenger included, falls through to the default text.
        /// </summary>
        public static string Label(MerchantKind k)
        {
            switch (k)
            {
                case MerchantKind.Alchemist: return "Potions and remedies";
                case MerchantKind.Blacksmith: return "Iron and blades";
                case MerchantKind.Cook: return "Food for the road";
                case MerchantKind.General: return "Supplies for travellers";
                default: return "What the ruins give up";
            }
        }

        /// <summary>
        /// For Cook this yields the offer line ending "Food for the road."
        /// </summary>
        public static string Choice(MerchantKind k)
        {
            return "You could keep a stall here, for the kin who pass. " + Label(k) + ".";
        }

        /// <summary>
        /// The keeper's reply once a kind is picked. Scavenger and any unlisted kind share the
        /// default.
        /// </summary>
        public static string Accepted(MerchantKind k)
        {
            switch (k)
            {
                case MerchantKind.Alchemist:
                    return "Potions. Yes. I remember the smell of a still... from before. I will learn it again.";
                case MerchantKind.Blacksmith:
                    return "Iron. My claws were the only blades I knew. I will learn the other kind.";
                case MerchantKind.Cook:
                    return "Food. I barely taste it any more, but you do. I will keep a pot warm.";
                case MerchantKind.General:
                    return "Rope, light, a bedroll. The small things that keep humans alive. I can carry those.";
                default:
                    return "The ruins are full of what your kind left behind. I know where to dig.";
            }
        }

        /// <summary>
        /// All three event keys are made unique per camp through c.Id and differ only in their
        /// suffix.
        /// </summary>
        public static string OrderEvent(RallyCandidate c)
        {
            return "altalix.immcov.camp." + c.Id + ".merchant.order";
        }

        public static string KindEvent(RallyCandidate c)
        {
            return "altalix.immcov.camp." + c.Id + ".merchant";
        }

        // When his stall last filled - restock clock, save state.
        public static string RestockEvent(RallyCandidate c)
        {
            return "altalix.immcov.camp." + c.Id + ".merchant.restock";
        }

        /// <summary>
        /// Declares the camp's three events through the caller's create delegate, passing a key, a
        /// name and a description for each. The order and kind events pass the flags true, false
        /// and the restock event passes false, true, with their meaning left to create.
        /// </summary>
        public static void RegisterEvents(RallyCandidate c, Action<string, string, string, bool, bool> create)
        {
            create(OrderEvent(c), "Camp_" + c.Id + "_MerchantOrder",
                c.Epithet + ": order in which the stalls are offered (digits = kind + 1)",
                true, false);
            create(KindEvent(c), "Camp_" + c.Id + "_Merchant",
                c.Epithet + ": his stall (kind + 1)", true, false);
            create(RestockEvent(c), "Camp_" + c.Id + "_MerchantRestock",
                c.Epithet + ": his stall's last restock", false, true);
        }

        public static MerchantKind? Kind(RallyCandidate c)
        {
            int stack = CovenantEvents.Stack(KindEvent(c));
            // The stored value is kind + 1, so a stack of 0 (event unset) means no stall has been
            // chosen yet. For example, a stack of 3 gives kind value 2.
            return stack > 0 ? (MerchantKind?)((MerchantKind)(stack - 1)) : null;
        }

        // The order in which the stall kinds are offered - drawn once at
        // random and kept, one digit per kind.
        public static MerchantKind[] Order(RallyCandidate c)
        {
            int order = CovenantEvents.Stack(OrderEvent(c));
            // A non-positive stack means no order has been drawn yet.
            if (order <= 0)
            {
                // Sorting on random keys shuffles the kinds, which are then packed as decimal
                // digits of kind + 1. A shuffle of kind values 2, 0, 4, 1, 3 becomes 31524.
                // Raising the event keeps this order for every later call.
                order = Kinds.OrderBy(_ => UnityEngine.Random.value)
                    .ToArray().Aggregate(0, (acc, k) => acc * 10 + (int)k + 1);
                CovenantEvents.RaiseTo(OrderEvent(c), order);
            }
            var ks = new List<MerchantKind>();
            string digits = order.ToString();
            for (int i = 0; i < digits.Length; i++)
                ks.Add((MerchantKind)(digits[i] - '1'));
            return ks.ToArray();
        }

        public static MerchantKind[] Offered(RallyCandidate c)
        {
            // Once a stall is chosen, no more kinds are offered.
            if (Kind(c).HasValue) return Array.Empty<MerchantKind>();
            // With 9 errands done and at least two kinds, n = min(kinds, 9 / 4) = 2, so the first
            // two kinds in Order are offered. The order is drawn and stored only once n is
            // positive.
            int n = Math.Min(Kinds.Length, CampQuests.Done(c) / ErrandsPerOffer);
            return n > 0 ? Order(c).Take(n).ToArray() : Array.Empty<MerchantKind>();
        }

        public static void Choose(RallyCandidate c, MerchantKind k)
        {
            // The first choice wins, and a later call leaves the stored kind unchanged.
            if (Kind(c).HasValue) return;
            CovenantEvents.RaiseTo(KindEvent(c), (int)k + 1);
            Plugin.Log.LogMessage(string.Format("[Camp] {0} keeps a stall: {1}", c.Id, k));
            // The stall is attached at once only if the keeper is found in the current scene.
            var npc = RallyCamp.Find(c);
            if (npc != null) Attach(npc, c);
        }

        private static Transform Table(MerchantKind k)
        {
            Transform table;
            if (tables.TryGetValue(k, out table) && table != null) return table;

            // The holder stays inactive so the template tables never run as live scene objects. It
            // survives scene loads, so the cached tables stay valid.
            if (holder == null)
            {
                holder = new GameObject("ImmCov_StallTables");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            var stallTable = new GameObject("ImmCov_Stall_" + k);
            stallTable.transform.SetParent(holder.transform, false);
            stallTable.AddComponent<Dropable>();
            var drop = stallTable.AddComponent<GuaranteedDrop>();
            // Each restock rolls between 200 and 400 silver.
            drop.m_silverDrop = new Vector2(200f, 400f);
            foreach (var item in Stock[k])
            {
                Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(item.id);
                // A missing prefab is skipped with a warning, so a stall can carry fewer items
                // than its Stock list.
                if (prefab == null)
                {
                    Plugin.Log.LogWarning(string.Format("[Camp] stall {0}: item {1} missing", k, item.id));
                    continue;
                }
                drop.m_itemDrops.Add(new BasicItemDrop
                {
                    ItemID = item.id, ItemRef = prefab,
                    MinDropCount = item.min, MaxDropCount = item.max
                });
            }
            tables[k] = stallTable.transform;
            return stallTable.transform;
        }

        public static Merchant Of(Character npc)
        {
            // Searches inactive children too. A null NPC gives null.
            return npc == null ? null : npc.GetComponentInChildren<Merchant>(true);
        }

        // Gives the keeper his stall once a kind is chosen - the merchant
        // hangs under his dialogue actor.
        public const int RestockHours = 72;

        public static Merchant Attach(Character npc, RallyCandidate c)
        {
            MerchantKind? kind = Kind(c);
            // Returns null if no kind is chosen. It reuses an existing Merchant, so repeated calls
            // never add a second stall.
            if (kind == null || npc == null) return null;
            var existing = Of(npc);
            if (existing != null) return existing;

            // The actor is looked for only under a child named ImmCov_TalkRig, inactive objects
            // included.
            var actor = npc.transform.Find("ImmCov_TalkRig")?
                .GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueActor>(true);
            if (actor == null)
            {
                Plugin.Log.LogWarning("[Camp] " + c.Id + ": no dialogue actor, no stall");
                return null;
            }
            var holderObj = new GameObject("ImmCov_Stall");
            // The object is created inactive so the Merchant does not start before its UID, table
            // and refresh rate are set. Activating it at the end starts it with these values.
            holderObj.SetActive(false);
            holderObj.transform.SetParent(actor.transform, false);
            var merchant = holderObj.AddComponent<Merchant>();
            // The UID embeds the camp id. The trade patch and Open strip the prefix to find the
            // camp again.
            merchant.SetHolderUID(new UID("ImmCov_Stall_" + c.Id));
            merchant.m_merchantInventoryTablePrefab = Table(kind.Value);
            merchant.m_inventoryRefreshRate = RestockHours;
            // The game does not save this stock. Stock is carried within the session by the
            // snapshot, and the restock event marks the clock.
            merchant.NonSavableInventory = true;
            holderObj.SetActive(true);

            // Runs as a coroutine because the pouch may not exist right after activation.
            Plugin.Instance.StartCoroutine(FillStall(c, merchant));
            Plugin.Log.LogMessage(string.Format("[Camp] {0}: stall {1} open", c.Id, kind));
            return merchant;
        }

        // Waits up to ten seconds for the stall's pouch, then brings back
        // this session's stock or, when a restock is due, fills it anew.
        private static IEnumerator FillStall(RallyCandidate c, Merchant merchant)
        {
            float waited = 0f;
            // Polls every 0.1 s for up to 10 s. It gives up silently if the merchant is destroyed
            // or no pouch appears.
            while (merchant != null && merchant.MerchantPouch == null && waited < 10f)
            {
                yield return new WaitForSeconds(0.1f);
                waited += 0.1f;
            }
            if (merchant == null || merchant.MerchantPouch == null) yield break;
            // The stall's pouch is never saved.
            merchant.MerchantPouch.ForceNonSavable = true;
            // Within the session and before the restock falls due, the snapshot is brought back.
            // With no snapshot, as on the first open after loading, the stall restocks even if no
            // restock is due.
            if (!RestockDue(c) && sessionStock.TryGetValue(c.Id, out var kept))
            {
                Restore(merchant, kept);
                yield break;
            }
            Restock(c, merchant);
        }

        // Each camp's stall stock for this session: items and silver.
        private static readonly Dictionary<string, (List<(int id, int count)> stock, int silver)>
            sessionStock = new Dictionary<string, (List<(int, int)>, int)>();

        private static bool RestockDue(RallyCandidate c)
        {
            // Due when the restock event was never set or its 72 hours have elapsed.
            return !CovenantEvents.Has(RestockEvent(c))
                || CovenantEvents.Elapsed(RestockEvent(c), RestockHours);
        }

        private static void Restock(RallyCandidate c, Merchant merchant)
        {
            var pouch = (MerchantPouch)merchant.MerchantPouch;
            pouch.m_nextRefreshTime = -1;             // lets the refresh through
            merchant.RefreshInventory();
            CovenantEvents.Remove(RestockEvent(c));
            CovenantEvents.Add(RestockEvent(c), 1);   // restock clock from now
            // Taken right after the refill, so reopening the stall this session restores this
            // exact stock.
            Snapshot(c, merchant);
            Plugin.Log.LogMessage(string.Format("[Camp] {0}: stall restocked", c.Id));
        }

        private static void Restore(Merchant merchant,
            (List<(int id, int count)> stock, int silver) kept)
        {
            // A throwaway GuaranteedDrop with min equal to max makes the roll exact, so a kept
            // (id, 3) yields three of that item.
            var restoreTable = new GameObject("ImmCov_StallRestore");
            restoreTable.SetActive(false);
            var drop = restoreTable.AddComponent<GuaranteedDrop>();
            foreach (var it in kept.stock)
            {
                Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(it.id);
                // Entries whose prefab is missing or whose count is 0 are left out.
                if (prefab != null && it.count > 0)
                    drop.m_itemDrops.Add(new BasicItemDrop
                    {
                        ItemID = it.id, ItemRef = prefab,
                        MinDropCount = it.count, MaxDropCount = it.count
                    });
            }
            drop.m_silverDrop = new Vector2(kept.silver, kept.silver);
            // Existing silver is cleared first, so the pouch holds only the kept amount.
            merchant.MerchantPouch.RemoveAllSilver();
            drop.GenerateDrop(merchant.MerchantPouch);
            UnityEngine.Object.Destroy(restoreTable);
            ((MerchantPouch)merchant.MerchantPouch).m_nextRefreshTime =
                EnvironmentConditions.GameTime + RestockHours;
        }

        private static void Snapshot(RallyCandidate c, Merchant merchant)
        {
            var pouch = merchant?.MerchantPouch;
            if (pouch == null) return;
            // Stores one entry per distinct item id with the pouch's stack count for it, plus the
            // silver. A null merchant or pouch keeps the old snapshot.
            sessionStock[c.Id] = (pouch.GetContainedItems()
                .Where(i => i != null).Select(i => i.ItemID).Distinct()
                .Select(id => (id, pouch.ItemStackCount(id))).ToList(),
                pouch.ContainedSilver);
        }

        // Records the stall's current stock.
        internal static void Remember(Character npc, RallyCandidate c)
        {
            Snapshot(c, Of(npc));
        }

        // After a trade the stall's stock is recorded again.
        [HarmonyLib.HarmonyPatch(typeof(Merchant), "OnReceiveTransactionResult")]
        private static class AfterTransaction
        {
            private static void Postfix(Merchant __instance)
            {
                string uid = __instance.HolderUID.ToString();
                // Only merchants whose UID carries the stall prefix are handled. The rest of the
                // UID is the camp id looked up in RallyRegistry.
                if (!uid.StartsWith("ImmCov_Stall_")) return;
                var c = RallyRegistry.Get(uid.Substring("ImmCov_Stall_".Length));
                if (c != null) Snapshot(c, __instance);
            }
        }

        // Opens the camp's stall for the local player.
        public static bool Open(Character npc)
        {
            var merchant = Of(npc);
            var player = CharacterManager.Instance?.GetFirstLocalCharacter();
            // Returns false if there is no stall, no local player or no pouch yet.
            if (merchant == null || player == null || merchant.MerchantPouch == null) return false;
            // A restock that fell due meanwhile happens first.
            var c = RallyRegistry.Get(merchant.HolderUID.ToString().Replace("ImmCov_Stall_", ""));
            // Restock also takes a fresh snapshot before shopping begins.
            if (c != null && RestockDue(c)) Restock(c, merchant);
            return merchant.StartShopping(player, new NodeCanvas.Tasks.Actions.ShopDialogueAction());
        }
    }
}
