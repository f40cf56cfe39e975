namespace ImmaculateCovenant.Rally;

/// <summary>One Immaculate who can be rallied, and the quest events that record his fate.</summary>
internal sealed class RallyCandidate
{
	public string Id = null!;
	public string Scene = null!;
	public string Uid = null!;
	public RallyKind Kind;
	public string HomeCamp = null!;
	public string Epithet = null!;
	public string? DeathEvent;
	public string? ActorKey;
	public bool ForceActive;
	public bool Roaming;
	public string Build = "Blade";

	public string RalliedEvent => "altalix.immcov.rally." + Id;
	public string HostileEvent => "altalix.immcov.rally." + Id + ".hostile";
	public string RefusedEvent => "altalix.immcov.rally." + Id + ".refused";
	public string KeyEvent => "altalix.immcov.rally." + Id + ".key";
	public string KilledEvent => "altalix.immcov.rally." + Id + ".killed";

	/// <summary>
	/// Falls back to the epithet when there is no actor key.
	/// </summary>
	public string Speaker => ActorKey ?? Epithet;

	public bool Rallied => CovenantEvents.Has(RalliedEvent);
	public bool Hostile => CovenantEvents.Has(HostileEvent);
	public bool Refused => CovenantEvents.Has(RefusedEvent);

	/// <summary>
	/// Either the game's own death event or the kill recorded by this mod counts as dead.
	/// </summary>
	public bool Dead => DeathEvent != null && CovenantEvents.Has(DeathEvent) || CovenantEvents.Has(KilledEvent);

	/// <summary>
	/// Closed once the fate is settled either way; hostility alone does not close him.
	/// </summary>
	public bool Closed => Rallied || Refused || Dead;

	/// <summary>Controlled and Willing ones stay peaceful to a member until struck, rallied or dead.</summary>
	public bool Peaceful => (Kind == RallyKind.Controlled || Kind == RallyKind.Willing)
		&& Membership.IsMember && CovenantEvents.Has("HbTd6ustoU-VhQeidJcAEw")
		&& !Hostile && !Rallied && !Dead;

	/// <summary>The Butcher is wanted once the player knows the Quieting Rune; anyone else while peaceful.</summary>
	public bool Wanted => Kind != RallyKind.Butcher
		? Peaceful
		: Membership.IsMember && QuietingRune.Known(CharacterManager.Instance?.GetFirstLocalCharacter())
			&& !Rallied && !Refused && !Dead;
}
