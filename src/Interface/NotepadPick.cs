using HarmonyLib;
using play.day.booth;

namespace PapersPleasePlus.Interface;

/// <summary>Récupère la cible du clic sans la montrer.</summary>
[HarmonyPatch(typeof(InspectUi), "selectInspectable")]
[HarmonyPriority(HarmonyLib.Priority.VeryHigh)]
internal static class NotepadPick
{
    private static bool _capturing;
    private static Inspectable _picked;

    /// <summary>
    /// Between Begin and End, selectInspectable records its argument instead of running, so the
    /// click target is read without selecting or showing it.
    /// </summary>
    public static void Begin()
    {
        _capturing = true;
        _picked = null;
    }

    /// <summary>Cible du clic, ou null si rien.</summary>
    public static Inspectable End()
    {
        // The stored target is cleared too, so a later pick never returns a stale one.
        _capturing = false;
        Inspectable p = _picked;
        _picked = null;
        return p;
    }

    private static bool Prefix(Inspectable __0)
    {
        if (!_capturing) return true;
        _picked = __0;
        return false;                  // aucun effet de bord, on n'affiche rien.
    }
}
