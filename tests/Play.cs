using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using NoBlockingAlly;
using Stubs;
using UnityEngine;
using Xunit;

// The engine and the plug-in keep their state in statics: one game at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The game as the launcher starts it, in a game folder of its own.
static class Play
{
    public class Host : MonoBehaviour { }

    static bool s_driven;

    // A new game folder with the shipped scenes, the given layouts and, if given, a settings file.
    public static string Folder(string settings = null, params (string scene, string layout)[] layouts)
    {
        var folder = Path.Combine(Path.GetTempPath(), "nba-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "scenes"));
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "scenes")))
            File.Copy(file, Path.Combine(folder, "scenes", Path.GetFileName(file)));
        foreach (var (scene, layout) in layouts) File.WriteAllText(Path.Combine(folder, "scenes", scene + ".txt"), layout);
        if (settings != null)
        {
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.GUID + ".cfg"), settings);
        }
        return folder;
    }

    // In this process, as the launcher starts it, with the walks driven as the harnesses drive them.
    public static Character Start(string folder)
    {
        Launcher.Start(folder);
        if (!s_driven)
        {
            new Harmony("tests").Patch(AccessTools.Method(typeof(LocalCharacterControl), "DetectMovementInputs"),
                postfix: new HarmonyMethod(typeof(MeasureHarness), nameof(MeasureHarness.DriveMovement)));
            s_driven = true;
        }
        Until(() => MeasureHarness.Settled(), 30f);
        return MeasureHarness.Player();
    }

    public static void Until(Func<bool> done, float seconds)
    {
        for (float end = Time.time + seconds; !done() && Time.time < end;) Engine.Frame();
    }

    public static void Frames(float seconds) => Until(() => false, seconds);

    // Runs a coroutine of the plug-in to its end.
    public static void Run(IEnumerator routine)
    {
        bool ended = false;
        IEnumerator Wrapped() { yield return routine; ended = true; }
        new GameObject("tests").AddComponent<Host>().StartCoroutine(Wrapped());
        Until(() => ended, 600f);
        Assert.True(ended);
    }

    // The launcher as a user starts it, in its own copy of the game folder; its log.
    public static string Launch(string folder, params string[] args)
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".dll") || Path.GetFileName(f).StartsWith("Game.")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(folder, "Game.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start);
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output + error.Result);
        Assert.Equal(output, File.ReadAllText(Path.Combine(folder, "BepInEx", "LogOutput.log")));
        return output;
    }
}
