// Stand-in for the game: a player's UI (notifications kept in a list, fades, the dialogue panel); not the real library.
using System;
using System.Collections.Generic;
using NodeCanvas.DialogueTrees;
using UnityEngine;

/// Sits on a player character.
public class CharacterUI : MonoBehaviour
{
    List<string> m_notifications;
    DialoguePanel m_dialoguePanel;

    /// Every info notification shown, oldest first.
    public List<string> Notifications => m_notifications ??= new List<string>();
    public DialoguePanel DialoguePanel => m_dialoguePanel ??= new DialoguePanel();
    public bool IsDialogueInProgress => DialoguePanel.IsDisplayed;

    public void ShowInfoNotification(string _text) => Notifications.Add(_text);

    /// Nothing is drawn: the fade is done at once.
    public void StartFade(bool _fadeOut, Action _onFadeDone) => _onFadeDone?.Invoke();
}

/// Shows the running dialogue, the one it was asked to start or any other.
public class DialoguePanel
{
    public bool IsDisplayed => DialogueTree.currentDialogue is { isRunning: true };

    public void RequestStartDialogue(DialogueTreeController _dialogue, Character _instigator = null, bool _forceStart = false)
    {
        if (_dialogue) _dialogue.StartDialogue();
    }

    public void Hide() { if (IsDisplayed) DialogueTree.currentDialogue.Stop(false); }
}
