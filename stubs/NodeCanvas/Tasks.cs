// Stand-in for NodeCanvas: the task classes of the game named by the plugin (NodeCanvas.Tasks.*); not the real library.
using System.Runtime.CompilerServices;
using NodeCanvas.Framework;
using UnityEngine;

namespace NodeCanvas.Tasks.Actions
{
    /// Switches its agent's object on, off or over.
    public class SetObjectActive : ActionTask
    {
        public enum SetActiveMode { Deactivate = 0, Activate = 1, Toggle = 2 }
        public SetActiveMode setTo = SetActiveMode.Toggle;

        public override void OnExecute()
        {
            var go = agent ? agent.gameObject : null;
            if (go) go.SetActive(setTo == SetActiveMode.Toggle ? !go.activeSelf : setTo == SetActiveMode.Activate);
            EndAction(go);
        }
    }

    /// Switches the Target object on or off, as IsActive says.
    public class SetActiveGameObject : ActionTask
    {
        public BBParameter<GameObject> Target = new();
        public BBParameter<bool> IsActive = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExecute()
        {
            var go = Target?.value;
            if (go) go.SetActive(IsActive == null || IsActive.value);
            EndAction(go);
        }
    }

    public class StartMusicEvent : ActionTask
    {
        public GlobalAudioManager.Sounds Music;
        public override void OnExecute() { Global.AudioManager.PlaySoundAtPosition(Music, agent ? agent.transform : null); EndAction(true); }
    }

    /// Handed to Merchant.StartShopping by the game's shop dialogues.
    public class ShopDialogueAction : ActionTask { }
}

namespace NodeCanvas.Tasks.Conditions
{
    /// True while the referenced quest event is recorded.
    public class Condition_QuestEventOccured : ConditionTask
    {
        public QuestEventReference QuestEventRef;
        public override bool OnCheck() => QuestEventRef != null && QuestEventManager.Instance.HasQuestEvent(QuestEventRef.EventUID);
    }
}
