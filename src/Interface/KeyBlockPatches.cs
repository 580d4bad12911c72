using app.ent;
using HarmonyLib;
using PapersPleasePlus.Gameplay;
using play.day.booth;
using System;
using System.Reflection;

namespace PapersPleasePlus.Interface;

/// <summary>
/// Coupe les raccourcis du jeu quand on écrit : toutes les lectures de touche du jeu
/// répondent « non ». Les méthodes absentes sont simplement ignorées.
/// </summary>
[HarmonyPatch]
internal static class KeyBlockPatches
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        Type t = typeof(Input);
        foreach (string m in new[] { "getKeyDown", "getKeyUp", "getKeyJustDown", "getKeyJustUp" })
        {
            // Only overloads taking one int are hooked, and a method the game lacks is skipped
            // instead of failing the whole patch.
            MethodInfo mi = AccessTools.Method(t, m, new[] { typeof(int) });
            if (mi != null) yield return mi;
        }
        MethodInfo all = AccessTools.Method(t, "getAnyKeyJustDown");
        if (all != null) yield return all;
    }

    private static bool Prefix(ref bool __result)
    {
        // Outside typing the original runs. While typing it is skipped and every key read reports
        // false.
        if (!Notepad.Typing) return true;
        __result = false;
        return false;
    }
}
