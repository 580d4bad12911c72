using HarmonyLib;
using PapersPleasePlus.Core;
using data;
using play;
using play.day;
using play.day.booth;
using System.Text;
using UnityEngine;

namespace PapersPleasePlus.Triche;

/// <summary>
/// Gestion des citations selon ModeCitations :
///  • SansAmende / Aucune : la citation créée par Day.addCitation ne coûte rien et prend le type WARNING
///    avec l'en-tête d'avertissement du jeu ; l'amende et le nombre de pénalités du jour valent 0.
///  • Aucune : la citation disparaît du bureau après un délai, les compteurs « NumCitations » ne sont
///    pas incrémentés et les entrants cités sont comptés comme payés dans le bilan.
/// </summary>
[HarmonyPatch]
internal static class CitationsPatches
{
    /// <summary>En-tête du jeu gardé pour le type WARNING.</summary>
    private static string? _warningText;

    /// <summary>
    /// The mode is read on every call, so a change in the config applies to the next citation.
    /// </summary>
    private static CitationMode Mode => ModConfig.ModeCitations.Value;

    // ------------------------ Création de la citation (tous modes non-Normal)

    [HarmonyPatch(typeof(Day), nameof(Day.addCitation))]
    [HarmonyPostfix]
    private static void AfterAddCitation(Citation? __result, string? __0)
    {
        // Reste actif en mode Normal : une citation que le jeu ne crée pas (null) reste ainsi visible dans le journal.
        Plugin.Logger.LogInfo($"[Citations] Citation du jeu (mode {Mode}) : {__0}{Diagnostic()}");

        if (__result == null) return;

        if (Mode == CitationMode.SansAmende || Mode == CitationMode.Aucune)
        {
            // The fine is zeroed in SansAmende as well as Aucune.
            __result.penaltyCost = 0;

            // L'en-tête d'une citation WARNING est mémorisé ; toute citation d'un autre type est ramenée
            // à WARNING avec cet en-tête.
            try
            {
                // The native pointers are compared rather than the wrapper objects, because two
                // Il2Cpp wrappers can point to the same native object.
                if (__result.type?.Pointer == CitationType.WARNING?.Pointer)
                {
                    // ??= keeps the first WARNING header seen. Until one has been seen, citations
                    // of other types keep their own type and message.
                    _warningText ??= __result.penaltyMessage;
                }
                else if (_warningText != null)
                {
                    __result.type = CitationType.WARNING;
                    __result.penaltyMessage = _warningText;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogWarning($"[Citations] En-tête de la citation : {ex.Message}");
            }
        }

        if (Mode == CitationMode.Aucune)
        {
            // Only one deadline is kept, so a second citation within the delay moves it.
            // realtimeSinceStartup is not affected by Time.timeScale.
            GameState.CitationRemoveAt = Time.realtimeSinceStartup
                + ModConfig.DelaiDisparitionCitation.Value;
        }
    }

    /// <summary>
    /// Trace du calcul de la citation : les papiers présents et les faits trouvés FAUX dans le dossier
    /// (debugGetInvalidFactPaths).
    /// </summary>
    private static string Diagnostic()
    {
        // Each part has its own try, so a failure in one still logs the other. The outer catch
        // keeps this diagnostic from throwing inside the addCitation postfix.
        try
        {
            BoothEnv? env = GameState.CurrentBooth?.boothEnv;
            if (env is null) return "";

            StringBuilder sb = new StringBuilder();

            try
            {
                Array? indexes = env.getPaperIdWithIndexes();
                sb.Append(" | papiers :");
                for (int i = 0; indexes != null && i < indexes.length; i++)
                {
                    sb.Append(' ').Append(indexes.__get(i)?.ToString());
                }
            }
            catch (System.Exception) { }

            try
            {
                Array? factPaths = env.debugGetInvalidFactPaths();
                sb.Append(" | faits invalides :");
                for (int i = 0; factPaths != null && i < factPaths.length; i++)
                {
                    sb.Append(' ').Append(factPaths.__get(i)?.ToString());
                }
            }
            catch (System.Exception) { }

            return sb.ToString();
        }
        catch (System.Exception)
        {
            return "";
        }
    }

    // --------------------- Ne pas compter les citations sur le bilan (Aucune)

    [HarmonyPatch(typeof(StoryState), nameof(StoryState.incStat))]
    [HarmonyPrefix]
    private static bool StoryIncStat(string? __0) => !ShouldBlockStat(__0);

    [HarmonyPatch(typeof(Day), nameof(Day.incStat))]
    [HarmonyPrefix]
    private static bool DayIncStat(string? __0) => !ShouldBlockStat(__0);

    [HarmonyPatch(typeof(FactSet), nameof(FactSet.incInt))]
    [HarmonyPrefix]
    private static bool FactIncInt(string? __0)
    {
        if (!ShouldBlockStat(__0)) return true;
        Plugin.Logger.LogInfo($"[Citations] Compteur « {__0} » non incrémenté (mode Aucune).");
        return false;
    }

    /// <summary>
    /// This is an ordinal substring match, so any stat key containing "NumCitations" is blocked. A
    /// prefix that returns false skips the game's method.
    /// </summary>
    private static bool ShouldBlockStat(string? key) =>
        Mode == CitationMode.Aucune
        && key != null
        && key.IndexOf("NumCitations", System.StringComparison.Ordinal) >= 0;

    [HarmonyPatch(typeof(Day), nameof(Day.penaltyCost), MethodType.Getter)]
    [HarmonyPostfix]
    private static void NoPenaltyCost(ref int __result)
    {
        // Also applies in SansAmende, not only in Aucune.
        if (Mode != CitationMode.Normal) __result = 0;
    }

    [HarmonyPatch(typeof(Day), nameof(Day.numPenalties), MethodType.Getter)]
    [HarmonyPostfix]
    private static void NoPenalties(ref int __result)
    {
        if (Mode != CitationMode.Normal) __result = 0;
    }

    /// <summary>
    /// En mode Aucune, avant la lecture du bilan : la liste des citations du jour est vidée et les
    /// entrants non payés sont comptés comme payés.
    /// </summary>
    [HarmonyPatch(typeof(Day), nameof(Day.getSummary))]
    [HarmonyPrefix]
    private static void BeforeSummary(Day __instance)
    {
        if (Mode != CitationMode.Aucune) return;

        Array? citations = __instance.citations;
        if (citations != null && citations.length > 0)
        {
            // splice(0, length) empties the game's array in place, so the summary sees no
            // citations.
            citations.splice(0, citations.length);
        }

        int unpaid = 0;
        try
        {
            unpaid = __instance.numProcessedTravelersUnpaid;
            // This return sits inside the try, so nothing is logged when there are no unpaid
            // entrants.
            if (unpaid <= 0) return;
            __instance.numProcessedTravelersPaid += unpaid;
            __instance.numProcessedTravelersUnpaid = 0;
            Plugin.Logger.LogInfo(
                $"[Citations] {unpaid} entrant(s) cité(s) payé(s) quand même (mode Aucune).");
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"[Citations] Paie des entrants cités : {ex.Message}");
        }
    }
}
