// Stand-in for the game: a quest's progress and journal (log signatures, log entries with {1}, {2} parameters); not the real library.
using System.Collections.Generic;
using UnityEngine;

public class QuestLogEntrySignature
{
    public string UID;
    public string Text;
}

public class QuestLogEntry
{
    public string UID;
    public string Text;
    public bool IsCompleted;
}

/// Sits on a Quest item.
public class QuestProgress : MonoBehaviour
{
    public enum ProgressState { NotStarted, InProgress, Completed, Failed }

    public ProgressState m_progressState;
    public List<QuestLogEntrySignature> m_logSignatures = new List<QuestLogEntrySignature>();
    List<QuestLogEntry> m_logEntries;

    public IList<QuestLogEntry> LogEntries => m_logEntries ??= new List<QuestLogEntry>();
    public bool IsCompleted => m_progressState == ProgressState.Completed || m_progressState == ProgressState.Failed;

    public void SetIsCompleted(bool _success) => m_progressState = _success ? ProgressState.Completed : ProgressState.Failed;

    public QuestLogEntrySignature GetLogSignature(string _uid) => m_logSignatures.Find(s => s != null && s.UID == _uid);

    public void UpdateLogEntry(string _uid, bool _displayTime, QuestLogEntrySignature _signature, bool _completed) =>
        Entry(_uid, _signature).IsCompleted = _completed;

    /// The signature's text with {1} replaced by the first value, {2} by the second, and so on.
    public void UpdateLogEntry(string _uid, bool _displayTime, QuestLogEntrySignature _signature, params string[] _params)
    {
        string text = _signature?.Text ?? "";
        for (int i = 0; _params != null && i < _params.Length; i++) text = text.Replace("{" + (i + 1) + "}", _params[i]);
        Entry(_uid, _signature).Text = text;
    }

    QuestLogEntry Entry(string uid, QuestLogEntrySignature sig)
    {
        var list = (List<QuestLogEntry>)LogEntries;
        var e = list.Find(x => x.UID == uid);
        if (e == null) list.Add(e = new QuestLogEntry { UID = uid, Text = sig?.Text ?? "" });
        return e;
    }
}
