using HarmonyLib;

namespace ImmaculateCovenant.Debug;

// Whether his own attacks land, counting both swings that start (the game's
// own gate) and contacts, and contacts on hitboxes that belong to someone else.
[HarmonyPatch]
internal static class CompanionHitProbe
{
	internal static int Swings;
	internal static int Contacts;
	internal static int Hits;

	/// <summary>
	/// Only weapons held by the current companion count, and none while he is absent.
	/// </summary>
	private static bool Mine(Weapon w)
	{
		return w != null && ImmaculateCovenant.Companion.FiCompanion.Current != null
			&& w.OwnerCharacter == ImmaculateCovenant.Companion.FiCompanion.Current;
	}

	[HarmonyPatch(typeof(Weapon), "HitStarted")]
	[HarmonyPostfix]
	private static void Started(Weapon __instance)
	{
		if (Mine(__instance))
			Swings++;
	}

	/// <summary>
	/// Counted in a prefix, so each contact is seen before the game handles it.
	/// </summary>
	[HarmonyPatch(typeof(Weapon), "HasHit")]
	[HarmonyPrefix]
	private static void Contact(Weapon __instance, UnityEngine.RaycastHit _hit)
	{
		if (!Mine(__instance))
			return;
		Contacts++;
		var hitbox = _hit.collider != null ? _hit.collider.GetComponent<Hitbox>() : null;
		// Only hitboxes whose owner is someone other than the weapon's owner count, so touching
		// his own body adds nothing.
		if (hitbox != null && hitbox.OwnerChar != null && hitbox.OwnerChar != __instance.OwnerCharacter)
			Hits++;
	}
}
