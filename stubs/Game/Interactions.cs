// Stand-in for the game: interactions (trigger -> activator -> basic interaction), doors, warps and NPC talk; not the real library.
using System.Runtime.CompilerServices;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;

/// An interaction: Activate waits ActivationDelay seconds, then runs OnActivate.
public class InteractionBase : MonoBehaviour
{
    public float ActivationDelay;
    public Character LastCharacter { get; protected set; }
    float m_activateAt = -1f;

    public bool IsBusy => m_activateAt >= 0f;
    public virtual bool CanBeActivated => isActiveAndEnabled && !IsBusy;

    public void Activate(Character _character)
    {
        LastCharacter = _character;
        if (ActivationDelay <= 0f) OnActivate();
        else m_activateAt = Time.time + ActivationDelay;
    }

    public void InterruptActivation() => m_activateAt = -1f;

    void Update()
    {
        if (IsBusy && Time.time >= m_activateAt) { m_activateAt = -1f; OnActivate(); }
    }

    protected virtual void OnActivate() { }

    /// The nearest T in the hierarchy: under this object, else under each parent in turn.
    protected static T Near<T>(Component from) where T : Component
    {
        for (var t = from.transform; t; t = t.parent)
            if (t.GetComponentInChildren<T>(true) is T found) return found;
        return null;
    }
}

/// A door to another area.
public class InteractionSwitchArea : InteractionBase
{
    public AreaManager.AreaEnum Area;
    public int SpawnPoint;
    public float FastTravelTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnActivate()
    {
        var area = AreaManager.Instance.GetArea(Area);
        if (area != null && LastCharacter) NetworkLevelLoader.Instance.RequestSwitchArea(FastTravelTime, area.SceneName, SpawnPoint, 1.5f, true);
    }
}

/// A warp to a point in the same scene.
public class InteractionWarp : InteractionBase
{
    public string WarpName;
    public Transform WarpTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnActivate()
    {
        var who = LastCharacter ? LastCharacter : CharacterManager.Instance?.GetFirstLocalCharacter();
        if (who && WarpTarget) who.Teleport(WarpTarget.position, WarpTarget.rotation);
    }
}

/// Starts the dialogue of its DialogueStarter on the activating character's dialogue panel.
public class NPCInteraction : InteractionBase
{
    public DialogueStarter NPCDialogue => Near<DialogueStarter>(this);
    public DialogueTreeExt ExtTree => NPCDialogue?.DialogueTree as DialogueTreeExt;
    public string ActorLocKey => Near<DialogueActorLocalize>(this)?.LocKey;
    public override bool CanBeActivated => base.CanBeActivated && NPCDialogue?.DialogueController != null;

    /// True while an NPC with that name key is in a running dialogue.
    public static bool IsNPCBlocked(string _actorLocKey)
    {
        foreach (var n in FindObjectsOfType<NPCInteraction>())
            if (n.ActorLocKey == _actorLocKey && n.NPCDialogue?.DialogueController?.graph is { isRunning: true }) return true;
        return false;
    }

    protected override void OnActivate()
    {
        var who = LastCharacter ? LastCharacter : CharacterManager.Instance?.GetFirstLocalCharacter();
        var ctrl = NPCDialogue?.DialogueController;
        if (who && who.CharacterUI && ctrl) who.CharacterUI.DialoguePanel.RequestStartDialogue(ctrl, who, false);
    }
}

public class DialogueStarter : MonoBehaviour
{
    public DialogueTreeController DialogueController => GetComponentInChildren<DialogueTreeController>(true) ?? GetComponentInParent<DialogueTreeController>();
    public Graph DialogueTree => DialogueController ? DialogueController.graph : null;
}

/// Holds the basic interaction of a trigger.
public class InteractionActivator : MonoBehaviour
{
    public bool m_basicIsLocked;

    public InteractionBase BasicInteraction => GetComponent<InteractionBase>() ?? GetComponentInChildren<InteractionBase>(true);
    public bool HasBasicInteraction => BasicInteraction;
    public bool CanDoBasic => !m_basicIsLocked && HasBasicInteraction && BasicInteraction.CanBeActivated;
}

/// What a character finds in reach and activates with the interaction key.
public class InteractionTriggerBase : MonoBehaviour
{
    /// Reach in metres (0: the character's own detection radius).
    public float OverrideRange;

    public bool CanBeTriggered => isActiveAndEnabled;
    public InteractionActivator CurrentTriggerManager => GetComponent<InteractionActivator>() ?? GetComponentInParent<InteractionActivator>();

    public bool GetBasicConditionsValid(Character _character, bool _silent) =>
        _character && _character.Alive && !(_character.CharacterUI && _character.CharacterUI.IsDialogueInProgress);

    public bool GetBasicCanBeTriggered(Character _character, bool _silent) =>
        CanBeTriggered && GetBasicConditionsValid(_character, _silent) && CurrentTriggerManager is { CanDoBasic: true };

    public void TryActivateBasicAction(Character _character)
    {
        if (GetBasicCanBeTriggered(_character, false)) CurrentTriggerManager.BasicInteraction.Activate(_character);
    }
}
