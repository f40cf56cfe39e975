using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Debug;

// Dumps the base game's item prefabs to a tsv, so the availability of the
// equipment the mod points at can be checked without entering the game:
//   client.exe -batchMode -standalone -nographics -fullscreen 0 \
//       -scene 01.2-Characters_PetriaLobby --immcov-items items.tsv
internal static class ItemDump
{
	public static void Init()
	{
		string[] args = Environment.GetCommandLineArgs();
		int i = Array.IndexOf(args, "--immcov-items");
		// The flag needs a following path; without one there is no dump.
		if (i < 0 || i + 1 >= args.Length)
			return;
		string file = args[i + 1];
		// Waits until SideLoader has loaded its packs.
		SL.OnPacksLoaded += () => Plugin.Guard("item dump", () => Dump(file));
	}

	private static void Dump(string file)
	{
		// Read by reflection from a non-public static field, as an untyped dictionary.
		var prefabs = Traverse.Create(typeof(ResourcesPrefabManager))
			.Field("ITEM_PREFABS").GetValue() as System.Collections.IDictionary;
		using (var writer = new StreamWriter(file))
		{
			writer.WriteLine("id\tname\tclass\tvalue\tweight\ttags");
			// Sorted by id so the table keeps the same order from one run to the next.
			foreach (Item it in prefabs.Values.OfType<Item>().OrderBy(it => it.ItemID))
			{
				// Items with no tags get an empty column.
				string tags = string.Join(",", it.Tags?.Select(t => t.TagName) ?? Enumerable.Empty<string>());
				writer.WriteLine($"{it.ItemID}\t{it.Name}\t{it.GetType().Name}\t{it.Value}\t{it.RawWeight}\t{tags}");
			}
		}
		// The count is of every prefab entry, including any that are not items and so are not
		// written.
		Plugin.Log.LogMessage($"immcov-items: {prefabs.Count} items written to {file}");
		Plugin.Log.LogMessage("immcov-items: done");
	}
}
