/*
 * BepInEx entry point. Awake binds settings and loads glossaries before deciding whether there is
 * a UI, so dedicated servers still have the glossary. Glossary changes are forwarded to
 * Api.Changed and, with a UI, refresh open windows. Harmony patches and the per-frame Manager
 * update run only when graphics exist.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using DeepTip.Core;
using DeepTip.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeepTip;

[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "sollavex.deeptip";
    public const string Name = "DeepTip";
    public const string Version = "1.0.0";

    internal static Plugin Instance;
    internal static bool HasUi;
    internal static ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("DeepTip");

    /// <summary>
    /// Holds exception type plus message, so each distinct Update failure is logged once, not every
    /// frame.
    /// </summary>
    private readonly HashSet<string> errors = new();

    private void Awake()
    {
        Instance = this;
        Settings.Bind(Config);
        Loader.LoadAll();
        HasUi = !Application.isBatchMode && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        Glossary.Changed += () =>
        {
            Api.RaiseChanged();
            if (HasUi) Manager.RefreshAll();
        };

        if (!HasUi)
        {
            Log.LogInfo("No graphics (dedicated server): glossary loaded, no windows.");
            return;
        }

        var harmony = new Harmony(Guid);
        int failed = 0;
        // Each type is patched separately, so one failing patch class disables only its own part.
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            try
            {
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception ex)
            {
                failed++;
                Log.LogError("Patch " + type.Name + " failed, that part of DeepTip is off: " + ex.GetBaseException().Message);
            }
        }

        // Turning DeepTip off closes open windows, and a new link color redraws them.
        Settings.Enabled.SettingChanged += (_, _) => Manager.CloseAll();
        Settings.LinkColor.SettingChanged += (_, _) => Manager.RefreshAll();
        Log.LogInfo($"DeepTip {Version} ready ({failed} patch errors).");
    }

    private void Update()
    {
        if (!HasUi) return;
        try
        {
            Manager.Update();
        }
        catch (Exception ex)
        {
            if (errors.Add(ex.GetType().Name + ex.Message))
                Log.LogError($"DeepTip update failed: {ex}");
        }
    }
}
