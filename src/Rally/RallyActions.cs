using System.Linq;

namespace ImmaculateCovenant.Rally;

/// <summary>
/// The rally's effects, kept apart from dialogue. Refusal is per-candidate, and a refused man
/// stays refused for good.
/// </summary>
internal static class RallyActions
{
	public static void Rally(RallyCandidate c)
	{
		// The guard keeps one rally from stacking the event twice.
		if (!c.Rallied) CovenantEvents.Add(c.RalliedEvent);
		// RaiseTo, not Add: Add stacks; RaiseTo only ever raises.
		CovenantEvents.RaiseTo("altalix.immcov.rallied", RallyRegistry.All.Count(x => x.Rallied));
		GatheringQuest.Refresh();
		RallyWorld.Log($"{c.Id} joins the Covenant ({CovenantEvents.Stack("altalix.immcov.rallied")} rallied)");
	}

	public static void Refuse(RallyCandidate c)
	{
		// Refusal is recorded once and never cleared here.
		if (!c.Refused) CovenantEvents.Add(c.RefusedEvent);
		RallyWorld.Log($"{c.Id} refuses, for good");
	}

	/// <summary>Hearing Elatt's name marks him hostile for good.</summary>
	public static void Enrage(RallyCandidate c)
	{
		if (!c.Hostile) CovenantEvents.Add(c.HostileEvent);
		RallyWorld.Log($"{c.Id} hears Elatt's name");
	}
}
