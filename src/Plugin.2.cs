using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using game.store;
using gui.game.store;
using menu;
using PapersPleasePlus.Interface;

namespace PapersPleasePlus
{
    [BepInPlugin(PluginInfo.GUID, PluginInfo.NAME, PluginInfo.VERSION)]
    public class Plugin : BepInEx.Unity.IL2CPP.BasePlugin
    {
        /// <summary>
        /// Static so the patch classes can log through it.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Logger;

        public override void Load()
        {
            Logger = this.Log;
            Harmony harmony = new Harmony("com.example.paperspleaseplus");
            // Applies every [HarmonyPatch] class in this assembly.
            harmony.PatchAll();
            Logger.LogInfo("[Improvements] Loaded!");
        }
    }
}
