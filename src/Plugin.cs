/*
 * BepInEx entry point that binds the settings, applies the Harmony patches declared on AllyPusher,
 * and creates a persistent hidden host object that carries the AllyPusher component and is handed
 * to each harness.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace NoBlockingAlly
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "altalix.noblockingally";
        public const string NAME = "No Blocking Ally";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Static so that other classes in the plugin can reach the logger and settings.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> PushGap;
        internal static ConfigEntry<float> StepAsideDistance;
        internal static ConfigEntry<float> StepAsideTime;
        internal static ConfigEntry<bool> LogPushes;

        private void Awake()
        {
            Log = Logger;
            // Each value is clamped to its AcceptableValueRange when read from the config file.
            PushGap = Config.Bind("General", "Push Gap", 0.1f,
                new ConfigDescription("Walking into an ally pushes it aside when the gap between your bodies is below this (metres).",
                    new AcceptableValueRange<float>(0f, 1f)));
            StepAsideDistance = Config.Bind("General", "Step Aside Distance", 2f,
                new ConfigDescription("How far (metres) a pushed ally steps aside, along your walk.",
                    new AcceptableValueRange<float>(0.5f, 5f)));
            StepAsideTime = Config.Bind("General", "Step Aside Time", 1.5f,
                new ConfigDescription("How long (seconds) a pushed ally keeps out of your way before it follows you or fights again.",
                    new AcceptableValueRange<float>(0.3f, 5f)));
            LogPushes = Config.Bind("Debug", "Log Pushes", false, "Writes each push in the BepInEx log.");

            // PatchAll with a type applies only the patches declared on that class.
            new Harmony(GUID).PatchAll(typeof(AllyPusher));

            // Kept across scene loads and hidden from the hierarchy and from saving, so the
            // component lives for the whole session.
            var host = new GameObject("NoBlockingAlly");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<AllyPusher>();
            // Each harness gets the host and decides for itself whether to start.
            TestHarness.StartIfRequested(host);
            ScanHarness.StartIfRequested(host);
            MeasureHarness.StartIfRequested(host);
            SaveHarness.StartIfRequested(host);
            Log.LogMessage($"{NAME} {VERSION} ready");
        }
    }
}
