// Stand-in for the game: the game clock, scene travel (NetworkLevelLoader), spawn points and the host's start of a solo game; not the real library.
using System.Linq;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

/// The game clock, in hours; it runs with the frame loop and moves on with travel.
public class EnvironmentConditions : MonoBehaviour
{
    public const double StartTime = 8;
    public const float HoursPerSecond = 1f / 60f;

    public static EnvironmentConditions Instance { get; private set; }
    public static double GameTime = StartTime;

    public ScriptableObject CurrentSeason;
    public float WinterLerp, AutumnLerp;

    void Awake() => Instance = this;
    void Update() => GameTime += Time.deltaTime * HoursPerSecond;
}

public static class SceneManagerHelper
{
    public static string ActiveSceneName => SceneManager.GetActiveScene().name;
}

/// A scene's spawn points, supplied with the scene's content.
public class SpawnPointManager : MonoBehaviour
{
    public static SpawnPointManager Instance { get; private set; }
    public Transform[] SpawnPoints = new Transform[0];

    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }
}

/// Travel: the request is carried out on the next frame. The current scene's objects go (players and
/// DontDestroyOnLoad objects stay), the new scene becomes active, the players stand at the spawn, the
/// clock moves on by the travel hours, then gameplay resumes.
public class NetworkLevelLoader : MonoBehaviour
{
    public static NetworkLevelLoader Instance { get; private set; }

    string m_pendingScene;
    int m_pendingSpawn;
    float m_pendingHours;

    void Awake() => Instance = this;

    public void LoadLevel(string _levelName, int _spawnPoint, float _fadeTime, bool _save = true) => RequestSwitchArea(0f, _levelName, _spawnPoint, _fadeTime, _save);

    public void RequestSwitchArea(string _areaName, int _spawnPoint, float _fadeTime, bool _save) => RequestSwitchArea(0f, _areaName, _spawnPoint, _fadeTime, _save);

    /// A request made while another is pending is ignored.
    public void RequestSwitchArea(float _travelTime, string _areaName, int _spawnPoint, float _fadeTime, bool _save)
    {
        if (m_pendingScene != null || string.IsNullOrEmpty(_areaName)) return;
        (m_pendingScene, m_pendingSpawn, m_pendingHours) = (_areaName, _spawnPoint, _travelTime);
    }

    void Update() { if (m_pendingScene != null) Load(m_pendingScene, m_pendingSpawn, m_pendingHours); }

    internal void Load(string scene, int spawn, float hours)
    {
        m_pendingScene = null;
        var players = Resources.FindObjectsOfTypeAll<Character>().Where(c => c.IsLocalPlayer && c.gameObject.scene.IsValid()).ToArray();
        foreach (var p in players) DontDestroyOnLoad(p.transform.root.gameObject);
        SceneManager.LoadScene(scene);
        var points = SpawnPointManager.Instance ? SpawnPointManager.Instance.SpawnPoints : null;
        var at = points != null && spawn >= 0 && spawn < points.Length && points[spawn] ? points[spawn] : null;
        for (int i = 0; i < players.Length; i++)
        {
            SceneManager.MoveGameObjectToScene(players[i].transform.root.gameObject, SceneManager.GetActiveScene());
            players[i].Teleport(at ? at.position + Vector3.right * i : new Vector3(i, 0f, 0f), at ? at.rotation : Quaternion.identity);
        }
        EnvironmentConditions.GameTime += hours;
        SL.RaiseGameplayResumedAfterLoading();
    }
}

/// The host's part of the game: starting a new solo game.
public static class GameHost
{
    static GameObject s_managers;

    /// Resets the game (quest events, players with their quests, clock), creates one player character
    /// and loads the scene. The host supplies a scene's own content through SceneManager.sceneLoaded.
    public static void StartSoloGame(string scene)
    {
        if (!s_managers)
        {
            s_managers = new GameObject("GameManagers");
            Object.DontDestroyOnLoad(s_managers);
            s_managers.AddComponent<EnvironmentConditions>();
            s_managers.AddComponent<NetworkLevelLoader>();
        }
        QuestEventManager.Instance.Reset();
        EnvironmentConditions.GameTime = EnvironmentConditions.StartTime;
        foreach (var c in Resources.FindObjectsOfTypeAll<Character>().Where(c => c.IsLocalPlayer && c.gameObject.scene.IsValid()))
            Object.DestroyImmediate(c.transform.root.gameObject);
        CharacterManager.CreateCharacter("Player", Vector3.zero, player: true);
        NetworkLevelLoader.Instance.Load(scene, 0, 0f);
    }
}
