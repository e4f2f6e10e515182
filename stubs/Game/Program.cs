// The launcher: stands in for the game's executable and for the plug-in loader's start. Its folder is the game
// folder. It starts the game (the newest save continued, else a new game), adds the plug-in as the loader would,
// and runs frames until no coroutine is left and at least 10 simulated seconds have passed.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Stubs;
using UnityEngine;

public static class Launcher
{
    const float MinimumTime = 10f;
    const float MaximumTime = 6 * 3600f;

    public static int Main(string[] args)
    {
        Start(AppContext.BaseDirectory);
        while ((Engine.Coroutines > 0 || Time.time < MinimumTime) && Time.time < MaximumTime) Engine.Frame();
        return 0;
    }

    // The game started in the given folder, with the plug-in loaded.
    public static void Start(string gameFolder)
    {
        Paths.GameRootPath = gameFolder;
        SaveManager.StartGame();
        var plugin = Assembly.Load("NoBlockingAlly").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        var info = plugin.GetCustomAttribute<BepInPlugin>();
        new ManualLogSource("BepInEx").LogInfo($"Loading [{info.Name} {info.Version}]");
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent(plugin);
    }
}
