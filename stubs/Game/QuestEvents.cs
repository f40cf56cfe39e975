// Stand-in for the game: quest events (signatures registry, the manager of current events with stacks and game-hour stamps); not the real library.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class QuestEventSignature
{
    public QuestEventSignature(string _eventUID) { EventUID = _eventUID; }
    public string EventUID { get; }
    public string EventName { get; set; }
    public bool IsStackable { get; set; }
}

public class QuestEventFamily
{
    public string Name { get; set; }
    public List<QuestEventSignature> Events { get; } = new List<QuestEventSignature>();
}

public static class QuestEventDictionary
{
    public static List<QuestEventFamily> m_sections = new List<QuestEventFamily>();
    public static Dictionary<string, QuestEventSignature> m_questEvents = new Dictionary<string, QuestEventSignature>();

    public static QuestEventSignature GetQuestEvent(string _eventUID) =>
        _eventUID != null && m_questEvents.TryGetValue(_eventUID, out var s) ? s : null;

    /// Registers (or replaces) a signature under its family, creating the family when new.
    public static void RegisterEvent(string _familyName, QuestEventSignature _event)
    {
        foreach (var f in m_sections) f.Events.RemoveAll(e => e.EventUID == _event.EventUID);
        var family = m_sections.Find(f => f.Name == _familyName);
        if (family == null) m_sections.Add(family = new QuestEventFamily { Name = _familyName });
        family.Events.Add(_event);
        m_questEvents[_event.EventUID] = _event;
    }
}

public class QuestEventManager
{
    public static QuestEventManager Instance { get; } = new QuestEventManager();

    readonly Dictionary<string, (int Stack, double Time)> m_currentEvents = new Dictionary<string, (int, double)>();

    internal void Reset() => m_currentEvents.Clear();

    public bool HasQuestEvent(string _eventUID) => _eventUID != null && m_currentEvents.ContainsKey(_eventUID);

    /// -1 when the event is not recorded.
    public int GetEventCurrentStack(string _eventUID) => _eventUID != null && m_currentEvents.TryGetValue(_eventUID, out var e) ? e.Stack : -1;

    /// Unknown uids and repeats of a non-stackable event change nothing and return false. The event
    /// keeps the game hour it was first added.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddEvent(string _eventUID, int _stackAmount = 1, bool _sendEvent = true)
    {
        var sig = QuestEventDictionary.GetQuestEvent(_eventUID);
        if (sig == null) return false;
        if (m_currentEvents.TryGetValue(_eventUID, out var e))
        {
            if (!sig.IsStackable) return false;
            m_currentEvents[_eventUID] = (e.Stack + _stackAmount, e.Time);
        }
        else m_currentEvents[_eventUID] = (sig.IsStackable ? _stackAmount : 1, EnvironmentConditions.GameTime);
        return true;
    }

    public void RemoveEvent(string _eventUID, bool _sendEvent = true) { if (_eventUID != null) m_currentEvents.Remove(_eventUID); }

    /// True once the given game hours have passed since the event was added (or when it is absent).
    public bool CheckEventExpire(string _eventUID, int _gameHourAllowed) =>
        !m_currentEvents.TryGetValue(_eventUID ?? "", out var e) || EnvironmentConditions.GameTime - e.Time >= _gameHourAllowed;
}

public class QuestEventReference
{
    public string EventUID { get; set; }
}

/// Marks a character whose death records an event.
public class QuestEventOnDeath : MonoBehaviour
{
    public QuestEventReference m_questEventRef;
    bool m_done;

    void Update()
    {
        if (m_done || GetComponentInParent<Character>() is not { IsDead: true }) return;
        m_done = true;
        QuestEventManager.Instance.AddEvent(m_questEventRef?.EventUID);
    }
}
