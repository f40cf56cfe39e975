// Stand-in for the game: ids (UID), tags, localisation, audio and the global layer masks; not the real library.
using System;
using System.Collections.Generic;
using NodeCanvas.DialogueTrees;
using UnityEngine;

public struct UID : IEquatable<UID>
{
    readonly string m_value;
    public UID(string _id) { m_value = _id; }

    /// A new 22-character url-safe id.
    public static UID Generate() => new UID(Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_'));

    public static explicit operator UID(string _id) => new UID(_id);
    public static explicit operator string(UID _uid) => _uid.ToString();
    public static bool operator ==(UID a, UID b) => a.Equals(b);
    public static bool operator !=(UID a, UID b) => !a.Equals(b);
    public bool Equals(UID other) => ToString() == other.ToString();
    public override bool Equals(object obj) => obj is UID u && Equals(u);
    public override int GetHashCode() => ToString().GetHashCode();
    public override string ToString() => m_value ?? "";
}

public struct Tag
{
    public Tag(string _tagName) { TagName = _tagName; }
    public string TagName { get; }
}

public class TagSourceManager
{
    public static TagSourceManager Instance { get; } = new TagSourceManager();
    public List<Tag> DbTags { get; } = new List<Tag>();

    /// The tag of that name, added to DbTags when new.
    public Tag GetTag(string _tagName)
    {
        int i = DbTags.FindIndex(t => t.TagName == _tagName);
        if (i < 0) { DbTags.Add(new Tag(_tagName)); i = DbTags.Count - 1; }
        return DbTags[i];
    }
}

public class LocalizationManager
{
    public static LocalizationManager Instance { get; } = new LocalizationManager();
    public Dictionary<string, string> m_generalLocalization = new Dictionary<string, string>();

    /// The key's text, else the key itself.
    public string GetLoc(string _key) => _key != null && m_generalLocalization.TryGetValue(_key, out var s) ? s : _key;
}

/// Names a dialogue actor from a localisation key.
public class DialogueActorLocalize : MonoBehaviour
{
    public string LocKey;

    void Start() { if (LocKey != null) GetComponent<DialogueActor>()?.SetName(LocalizationManager.Instance.GetLoc(LocKey)); }
}

public class GlobalAudioManager
{
    public enum Sounds { None = 0, HappyDosojinDance }

    /// Sounds make no noise here; the last ones asked for are kept.
    public readonly List<(Sounds Sound, Transform At)> Played = new List<(Sounds, Transform)>();

    public void PlaySoundAtPosition(Sounds _sound, Transform _position, float _delay = 0f, float _volume = 1f, float _pitch = 1f, float _minPitch = 1f, float _maxPitch = 1f) =>
        Played.Add((_sound, _position));
}

public static class Global
{
    public static GlobalAudioManager AudioManager { get; } = new GlobalAudioManager();
    public static int WorldItemsMask = 1 << 9;
    public static int LargeEnvironmentMask = 1 << 0 | 1 << 11;
}
