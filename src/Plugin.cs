using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using PapersPleasePlus.Interface;

namespace PapersPleasePlus;

/// <summary>
/// Point d'entrée du mod. Chaque "volet" de triche est appliqué par un ou plusieurs
/// patches Harmony (classe avec [HarmonyPatch]) ; les patches sont découverts
/// automatiquement dans cet assembly.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "modauteur.paperspleaseplus";
    public const string Name = "Papers Please Plus";
    public const string Version = "1.1.0";

    internal static BepInEx.Logging.ManualLogSource Logger = null!;

    public override void Load()
    {
        // Logger is assigned first because ModConfig.LogSummary and every patch write through
        // Plugin.Logger.
        Logger = Log;

        // Init must come before PatchAll, since patched methods read ModConfig entries as soon as
        // the game calls them.
        ModConfig.Init(Config);
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

        // If the panel fails to install, the error is logged and loading continues, so the patches
        // stay active.
        try
        {
            AddComponent<ModMenu>();
            Logger.LogInfo($"[Interface] Panneau installé (touche {ModConfig.ToucheMenu.Value}).");
        }
        catch (System.Exception ex)
        {
            Logger.LogError($"[Interface] Impossible d'installer le panneau : {ex}");
        }

        Logger.LogInfo($"{Name} {Version} chargé.");
        ModConfig.LogSummary();
    }
}
