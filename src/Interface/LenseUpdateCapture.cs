using HarmonyLib;
using play.day.booth;
using UnityEngine;

namespace PapersPleasePlus.Interface;

/// <summary>Repère l'instance en vie juste après sa mise à jour.</summary>
[HarmonyPatch(typeof(InspectLense), "update")]
internal static class LenseUpdateCapture
{
    private static void Postfix(InspectLense __instance)
    {
        // Fills the reference only when the highlight patch has not set one yet.
        if (LenseCapture.Live == null) LenseCapture.Live = __instance;
    }
}
