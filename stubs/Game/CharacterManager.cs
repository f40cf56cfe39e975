// Stand-in for the game: the registry of live characters and the players among them; not the real library.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CharacterManager : MonoBehaviour
{
    internal static CharacterManager s_instance;

    /// <summary>Made on first use and kept across scene loads.</summary>
    public static CharacterManager Instance
    {
        get
        {
            if (!s_instance)
            {
                var go = new GameObject("CharacterManager");
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<CharacterManager>();
            }
            return s_instance;
        }
    }

    /// <summary>Live characters by UID.</summary>
    public Dictionary<string, Character> Characters { get; } = new Dictionary<string, Character>();
    /// <summary>UIDs of the player characters, the world host first.</summary>
    public List<string> PlayerCharacters { get; } = new List<string>();

    public Character GetCharacter(string _uid) => _uid != null && Characters.TryGetValue(_uid, out var c) && c ? c : null;
    public Character GetWorldHostCharacter() => PlayerCharacters.Select(GetCharacter).FirstOrDefault(c => c);
    public Character GetFirstLocalCharacter() => PlayerCharacters.Select(GetCharacter).FirstOrDefault(c => c && c.IsLocalPlayer);

    /// <summary>Host call: a character with its usual parts at <paramref name="position"/>, registered; a player one is local and
    /// controlled by a player system, an NPC one gets an AI with a wander and a combat state.</summary>
    public static Character CreateCharacter(string name, Vector3 position, bool player = false)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var c = go.AddComponent<Character>();
        c.m_name = name;
        var cc = go.AddComponent<CharacterController>();
        cc.center = new Vector3(0f, 0.9f, 0f); cc.height = 1.8f; cc.radius = 0.4f;
        go.AddComponent<Hitbox>();
        go.AddComponent<Animator>();
        go.AddComponent<PhotonView>();
        if (player) go.AddComponent<PlayerCharacterStats>(); else go.AddComponent<CharacterStats>();
        go.AddComponent<CharacterInventory>();
        go.AddComponent<CharacterSkillKnowledge>();
        go.AddComponent<CharacterQuestKnowledge>();
        go.AddComponent<StatusEffectManager>();
        go.AddComponent<TargetingSystem>();
        Child(go, "Visuals", Vector3.zero).AddComponent<CharacterVisuals>();
        Child(go, "LockingPoint", new Vector3(0f, 1.2f, 0f)).AddComponent<LockingPoint>();
        if (player)
        {
            go.AddComponent<PlayerSystem>();
            go.AddComponent<CharacterControl>();
            c.CharacterUI = go.AddComponent<CharacterUI>();
            c.m_isLocalPlayer = true;
            c.m_faction = Character.Factions.Player;
            Instance.PlayerCharacters.Add(c.m_uid);
        }
        else
        {
            go.AddComponent<UnityEngine.AI.NavMeshAgent>();
            var root = Child(go, "AIRoot", Vector3.zero).AddComponent<AIRoot>();
            Child(root.gameObject, "Wander", Vector3.zero).AddComponent<AISWander>();
            Child(root.gameObject, "Combat", Vector3.zero).AddComponent<AISCombat>();
            go.AddComponent<CharacterAI>().AIStatesPrefab = root;
        }
        return c;
    }

    static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }
}
