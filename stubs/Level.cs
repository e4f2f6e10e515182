// Stand-in for the game's level loading, lobby, menus and saves, and for its start: a new game in scenes/Start.txt
// or the newest save in SaveGames/ continued. Only the members the plug-in calls. Not the game's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Stubs;
using UnityEngine;
using UnityEngine.SceneManagement;

// Loads scenes/<scene>.txt after a short loading time and puts the player on its P; a scene with no layout
// never loads.
public class NetworkLevelLoader : MonoBehaviour
{
    const float LoadingTime = 2f;
    public static NetworkLevelLoader Instance { get; private set; }
    public bool IsOverallLoadingDone { get; private set; }
    public bool IsGameplayLoading { get; private set; }
    public bool IsGameplayPaused => false;
    string m_loading;
    float m_loadedAt;
    internal (Vector3 position, Vector3 forward)? m_arrival;

    void Awake() => Instance = this;

    public void LoadLevel(string _sceneName, int _spawnPoint, float _fadeOutTime, bool _save)
    {
        // Looked up once: with no layout the loading never ends.
        m_loading = File.Exists(World.LayoutPath(_sceneName)) ? _sceneName : null;
        m_loadedAt = Time.time + LoadingTime;
        IsOverallLoadingDone = false;
        IsGameplayLoading = true;
    }

    void Update()
    {
        if (m_loading == null || Time.time < m_loadedAt) return;
        Engine.UnloadScene();
        World.Current = new World(File.ReadAllText(World.LayoutPath(m_loading)));
        SceneManager.s_active = new Scene { name = m_loading };
        var player = CharacterManager.Instance.GetFirstLocalCharacter();
        var (position, forward) = m_arrival ?? (World.Current.Arrival, Vector3.forward);
        player.Teleport(position, Quaternion.LookRotation(forward));
        player.CharacterCamera.transform.rotation = Quaternion.LookRotation(forward);
        m_arrival = null;
        m_loading = null;
        IsOverallLoadingDone = true;
        IsGameplayLoading = false;
    }
}

public class PlayerSystem
{
    public Character ControlledCharacter { get; internal set; }
}

public class Lobby
{
    public List<PlayerSystem> PlayersInLobby { get; } = new List<PlayerSystem>();
}

public static class Global
{
    public static Lobby Lobby { get; internal set; }
    public static int GeneralEnvironmentMask => ~0;
}

public static class PhotonNetwork
{
    /// <summary>
    /// Always false here, as for a game played alone or hosted; in Photon PUN it is true when the
    /// client is in a room and is not its master client.
    /// </summary>
    public static bool isNonMasterClientInRoom => false;
}

public class MenuManager
{
    public static MenuManager Instance { get; internal set; }
    public CanvasGroup MasterCanvas { get; } = new CanvasGroup();
}

public static class UnityEngineExtensions
{
    public static bool Contains<T>(T[] _array, T _item) => Array.IndexOf(_array, _item) >= 0;
}

// A save is the scene, the player's place and facing, and what the player has learned: skills, quick slots
// and mana points.
public class SaveManager
{
    public static SaveManager Instance { get; internal set; }
    public static string GetSavePath() => Path.Combine(Paths.GameRootPath, "SaveGames");

    public void Save(bool _newSave, bool _isAutoSave)
    {
        var player = CharacterManager.Instance.GetFirstLocalCharacter();
        string F(float f) => f.ToString("R", CultureInfo.InvariantCulture);
        Vector3 p = player.transform.position, f = player.transform.forward;
        Directory.CreateDirectory(GetSavePath());
        File.WriteAllLines(Path.Combine(GetSavePath(), $"{DateTime.UtcNow.Ticks:D19}.sav"), new[]
        {
            "scene=" + SceneManager.GetActiveScene().name,
            $"position={F(p.x)};{F(p.y)};{F(p.z)}",
            $"forward={F(f.x)};{F(f.z)}",
            "uid=" + player.UID,
            "manapoints=" + player.Stats.ManaPoint,
            "skills=" + string.Join(";", player.Inventory.SkillKnowledge.m_items.Select(i => i.ItemID)),
            "quickslot0=" + player.QuickSlotMngr.GetQuickSlot(0)?.RegisteredItem?.ItemID,
        });
    }

    public static string Newest() =>
        Directory.Exists(GetSavePath()) ? Directory.GetFiles(GetSavePath(), "*.sav").OrderBy(f => f, StringComparer.Ordinal).LastOrDefault() : null;

    // Starts the game: the newest save continued, else a new game in Start.
    public static void StartGame()
    {
        Engine.Reset();
        World.Current = null;
        SceneManager.s_active = default;
        Instance = new SaveManager();
        MenuManager.Instance = new MenuManager();
        CharacterManager.Instance = new CharacterManager();
        var loader = new GameObject("NetworkLevelLoader").AddComponent<NetworkLevelLoader>();
        UnityEngine.Object.DontDestroyOnLoad(loader);
        var player = Character.Create("Player", Character.Factions.Player, Vector3.zero, Quaternion.identity, null);
        UnityEngine.Object.DontDestroyOnLoad(player);
        Global.Lobby = new Lobby();
        Global.Lobby.PlayersInLobby.Add(new PlayerSystem { ControlledCharacter = player });
        var save = Newest();
        if (save == null)
        {
            loader.LoadLevel("Start", 0, 0f, false);
            return;
        }
        var values = File.ReadAllLines(save).Select(l => l.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);
        float[] Numbers(string key) => values[key].Split(';').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        var p = Numbers("position");
        var f = Numbers("forward");
        loader.m_arrival = (new Vector3(p[0], p[1], p[2]), new Vector3(f[0], 0f, f[1]));
        player.UID = values["uid"];
        player.Stats.GiveManaPoint(int.Parse(values["manapoints"]));
        player.Stats.RestoreAllVitals();
        foreach (var id in values["skills"].Split(';', StringSplitOptions.RemoveEmptyEntries))
            player.Inventory.ReceiveSkillReward(int.Parse(id));
        if (int.TryParse(values["quickslot0"], out var slot))
            player.QuickSlotMngr.SetQuickSlot(0, player.Inventory.SkillKnowledge.GetItemFromItemID(slot), true);
        loader.LoadLevel(values["scene"], 0, 0f, false);
    }
}
