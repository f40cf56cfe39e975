/*
 * Defines a quest that exists only in the journal and fills its log from a callback. The
 * constructor and chained Entry calls collect ordered log signatures. Build turns them into a
 * SideLoader quest template, and it must run before Give, which only the host can do. Refresh and
 * a quest loaded with the world both go through Apply. Apply holds the quest's QuestProgress in
 * current while the update callback runs, so Write, WriteParams and Complete change the log only
 * from inside that callback.
 */
using System;
using System.Collections.Generic;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Quests
{
    // A quest that lives only in the journal: an item handed to the world host's quest knowledge and filled with
    // log entries by its update callback.
    internal class JournalQuest
    {
        /// <summary>
        /// Item id of the quest every JournalQuest copies; Build puts it in Target_ItemID and gives
        /// the copy QuestID.
        /// </summary>
        private const int TemplateQuestID = 7011620;

        public readonly int QuestID;
        private readonly string name;
        private readonly string description;
        private readonly Action<JournalQuest> update;
        /// <summary>
        /// Kept in insertion order, which becomes the log's order; duplicate uids are not filtered
        /// out.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Set only at the end of Build, so Built stays false if ApplyTemplate throws.
        /// </summary>
        private SL_Quest template;
        /// <summary>
        /// Non-null only inside Apply, so the Write methods and Complete do nothing when called at
        /// any other time.
        /// </summary>
        private QuestProgress current;

        public JournalQuest(int questID, string name, string description, Action<JournalQuest> update)
        {
            QuestID = questID;
            this.name = name;
            this.description = description;
            this.update = update;
        }

        /// <summary>
        /// Returns this so entries chain onto the constructor; an entry added after Build never
        /// reaches the template, because Build returns early.
        /// </summary>
        public JournalQuest Entry(string uid, string text) { entries.Add(new KeyValuePair<string, string>(uid, text)); return this; }

        public bool Built { get { return template != null; } }

        // Once the packs are loaded: a copy of the template quest under QuestID, with one log signature per entry, in
        // order. A later pack load leaves the built quest as it is.
        public void Build()
        {
            if (Built) { return; }
            SL_Quest quest = new SL_Quest
            {
                Target_ItemID = TemplateQuestID,
                New_ItemID = QuestID,
                Name = name,
                Description = description,
                ItemExtensions = new SL_ItemExtension[]
                {
                    new SL_QuestProgress { LogSignatures = entries.ConvertAll(e => new SL_QuestLogEntrySignature { UID = e.Key, Text = e.Value }).ToArray() }
                }
            };
            // A quest loaded with the world gets its log rebuilt.
            quest.OnQuestLoaded += OnQuestLoaded;
            quest.ApplyTemplate();
            template = quest;
        }

        /// <summary>
        /// Null when there is no character manager, no world host or no inventory, and IsKnown is
        /// then false.
        /// </summary>
        private static CharacterQuestKnowledge Knowledge { get { return CharacterManager.Instance?.GetWorldHostCharacter()?.Inventory?.QuestKnowledge; } }

        public bool IsKnown { get { return Knowledge != null && Knowledge.IsItemLearned(QuestID); } }

        public Quest Get()
        {
            // Get returns null until the quest item has been learned, so LogEntries and
            // IsCompleted read null and false before Give.
            if (!IsKnown) { return null; }
            return Knowledge.GetItemFromItemID(QuestID) as Quest;
        }

        // Host only: generate the quest item, add it to the host's quest knowledge, start it and fill its log.
        public void Give()
        {
            // A guest, an unbuilt quest or an already known one is refused, so a second Give adds
            // no second quest.
            if (PhotonNetwork.isNonMasterClientInRoom || !Built || IsKnown)
            {
                Plugin.Log.LogMessage(string.Format("[Quest] {0}: not given (built {1}, known {2}, guest {3}).", name, Built, IsKnown, PhotonNetwork.isNonMasterClientInRoom));
                return;
            }
            CharacterQuestKnowledge knowledge = Knowledge;
            // The cast yields null for an item that is not a Quest, which the next line also
            // treats as a failure.
            Quest quest = ItemManager.Instance.GenerateItemNetwork(QuestID) as Quest;
            if (!quest) { Plugin.Log.LogError(string.Format("Could not generate quest {0}.", QuestID)); return; }
            quest.transform.SetParent(knowledge.transform);
            knowledge.AddItem(quest);

            // The state is set to InProgress before Refresh, so the callback writes to a quest
            // that is already running.
            quest.GetComponent<QuestProgress>().m_progressState = QuestProgress.ProgressState.InProgress;
            Refresh();
        }

        public void Refresh()
        {
            if (PhotonNetwork.isNonMasterClientInRoom) { return; }
            Quest quest = Get();
            if (quest) { Apply(quest); }
        }

        private void Apply(Quest quest)
        {
            current = quest.GetComponent<QuestProgress>();
            // The callback runs only when the quest carries a QuestProgress.
            if (current) { update(this); }
            // Cleared so that Write calls made after the callback find no quest.
            current = null;
        }

        /// <summary>
        /// An unknown uid finds no signature and is ignored; otherwise the entry is written with
        /// its completion flag.
        /// </summary>
        public void Write(string uid, bool completed = false) { if (current?.GetLogSignature(uid) is var sig && sig != null) { current.UpdateLogEntry(sig.UID, false, sig, completed); } }
        public void WriteParams(string uid, params string[] values) { if (current?.GetLogSignature(uid) is var sig && sig != null) { current.UpdateLogEntry(sig.UID, false, sig, values); } }

        public void WriteParams(string uid, bool completed, params string[] values)
        {
            // Two updates on the same signature: first the parameter values, then the completion
            // flag.
            if (current?.GetLogSignature(uid) is var sig && sig != null) { current.UpdateLogEntry(sig.UID, false, sig, values); current.UpdateLogEntry(sig.UID, false, sig, completed); }
        }

        public void Complete(bool success)
        {
            // Only the first completion sticks; a later Complete with the other result is ignored.
            if (current != null && !current.IsCompleted) { current.SetIsCompleted(success); }
        }

        public IList<QuestLogEntry> LogEntries { get { return Get()?.GetComponent<QuestProgress>()?.LogEntries; } }

        public bool IsCompleted { get { return Get()?.GetComponent<QuestProgress>()?.IsCompleted ?? false; } }

        private void OnQuestLoaded(Quest q)
        {
            // Rebuilds the log of a quest restored with the world from the current stage.
            Apply(q);
        }
    }
}
