using BepInEx.Logging;
using HarmonyLib;
using play.day.booth;
using UnityEngine;

namespace PapersPleasePlus.Interface;

/// <summary>
/// Capture la mise en évidence enregistrée par la LOUPE pendant sa mise à jour.
///
/// On mémorise ici ce qu'elle a trouvé, avec l'image où cela s'est produit, pour pouvoir le
/// restituer plus tard.
/// </summary>
[HarmonyPatch(typeof(InspectLense), "reactHighlightInspectableAt")]
internal static class LenseCapture
{
    // La loupe elle-même.
    public static InspectLense Live;
    public static Inspectable LastHighlight;
    public static int LastHighlightFrame;

    private static void Postfix(InspectLense __instance)
    {
        Live = __instance;

        try
        {
            var inspectable = __instance.highlightInspectable;
            // Only a non-null highlight replaces the stored one, so LastHighlight keeps the last
            // thing found after the lens moves off it, and LastHighlightFrame tells how old it is.
            if (inspectable != null)
            {
                LastHighlight = inspectable;
                LastHighlightFrame = Time.frameCount;
            }
        }
        catch (System.Exception)
        {
        }
    }
}
