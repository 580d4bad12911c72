using BepInEx.Logging;
using HarmonyLib;
using PapersPleasePlus.Core;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PapersPleasePlus.Gameplay;

/// <summary>
/// Construction du bilan de soir : journalise les événements et les lignes du soir et,
/// quand les améliorations du mod sont actives, retire les offres d'amélioration d'origine
/// (événements avant la construction, lignes après).
/// </summary>
[HarmonyPatch]
internal static class FamilyCtorPatch
{
    /// <summary>
    /// The constructor is looked up by name at runtime. JorjiFamilyPatch hooks the same method.
    /// </summary>
    private static MethodBase TargetMethod() =>
        AccessTools.Method(typeof(play.night.Family), "__hx_ctor_play_night_Family");

    /// <summary>
    /// Retire les événements d'amélioration d'origine du résumé du jour.
    /// </summary>
    private static void Prefix(play.day.Summary __5)
    {
        try
        {
            var ids = __5?.nightEventIds;
            if (ids == null) return;
            var list = new List<string>();
            // The ids are copied first. list keeps the original indexes for matching and logging
            // while ids is spliced.
            for (int i = 0; i < ids.length; i++) list.Add(ids.__get(i)?.ToString());
            Plugin.Logger.LogInfo($"[Bilan] Événements du soir {__5.id} : {string.Join(", ", list)}");

            if (!Ameliorations.Active) return;
            // Before the configured first night, the game's own upgrade events are kept.
            if (__5.id < ModConfig.AmeliorationsPremierSoir.Value) return;
            // Walking backwards means a splice never shifts entries still to be checked, so
            // list[i] still matches ids[i].
            for (int i = ids.length - 1; i >= 0; i--)
            {
                if (!Ameliorations.IsUpgradeEventId(list[i])) continue;
                ids.splice(i, 1);
                Plugin.Logger.LogInfo($"[Améliorations] Offre d'origine retirée (événement « {list[i]} »).");
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[Améliorations] Événements du soir : {e.Message}");
        }
    }

    /// <summary>
    /// Retire les lignes d'amélioration d'origine du budget du soir.
    /// </summary>
    private static void Postfix(play.night.Family __0)
    {
        var lines = __0?.budget?.lines;
        play.StoryState story = __0.storyState;
        // Saved even when there are no lines, so OwnedNow has a story state during the evening.
        if (story != null) GameState.LastStoryState = story;
        if (lines == null || story == null) return;

        int night = __0.daySummary?.id ?? 0;
        for (int i = 0; i < lines.length; i++)
        {
            var line = lines.__get(i)?.TryCast<play.night.Line>();
            if (line == null) continue;
            Plugin.Logger.LogInfo($"[Bilan soir {night}] {Ameliorations.Describe(line)}");
        }

        if (!Ameliorations.Active) return;
        // Before the configured first night, the game's own upgrade lines are kept.
        if (night < ModConfig.AmeliorationsPremierSoir.Value) return;

        // Walking backwards means removing a line never shifts the lines still to be checked.
        for (int i = lines.length - 1; i >= 0; i--)
        {
            var line = lines.__get(i)?.TryCast<play.night.Line>();
            if (!Ameliorations.IsVanillaUpgradeLine(line)) continue;
            Plugin.Logger.LogInfo($"[Améliorations] Ligne d'origine retirée : {Ameliorations.Describe(line)}");
            lines.splice(i, 1);
        }
    }

}
