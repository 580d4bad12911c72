using BepInEx.Logging;
using HarmonyLib;
using PapersPleasePlus.Interface;
using play.day.booth;
using System;
using UnityEngine;

namespace PapersPleasePlus.Core;

/// <summary>Enregistre en permanence la cabine courante et l'état d'histoire.
///
/// Surveille la touche de fin de journée choisie dans le réglage.
/// Elle n'agit que si l'utilisateur l'a modifiée : par défaut la touche vaut None et
/// ce patch ne fait rien d'autre que mémoriser la cabine courante.
///
/// En cas de problème de lecture du clavier, la touche est simplement désactivée :
/// le jeu ne doit jamais rater une image à cause de ce mod.
/// </summary>
[HarmonyPatch(typeof(Booth), "update")]
internal static class BoothUpdatePatch
{
    private static bool _inputBroken;

    private static void Prefix(Booth __instance)
    {
        // Runs before every booth update, so these always reflect the latest frame. LastStoryState
        // keeps its previous value when the booth has none.
        GameState.CurrentBooth = __instance;
        GameState.LastBoothFrame = Time.frameCount;

        var st = __instance.storyState;
        if (st != null) GameState.LastStoryState = st;
    }

    private static void Postfix(Booth __instance)
    {
        if (ModConfig.RemettreCompteurCitationsAZero.Value)
        {
            // The setting works as a one-shot trigger. It is set back to false first, so each
            // switch clears the counter once.
            ModConfig.RemettreCompteurCitationsAZero.Value = false;
            GameState.ResetCitationCounter();
        }

        // Retrait différé des papiers de citation (mode Aucune) : une fois l'heure prévue
        // passée, on attend un moment creux en cabine ; sinon on retente à l'image suivante.
        if (GameState.CitationRemoveAt >= 0f
            && Time.realtimeSinceStartup >= GameState.CitationRemoveAt
            && GameState.IsQuietMoment(__instance))
        {
            // The schedule is cleared before removal, so the papers are removed once per scheduled
            // time even when none are found.
            GameState.CitationRemoveAt = -1f;
            int retires = GameState.RemoveCitationPapers();
            if (retires > 0)
                PapersPleasePlus.Triche.Journal.Write($"Mod : {retires} papier(s) de citation retiré(s) du bureau (mode Aucune)");
        }

        var key = ModConfig.ToucheFinDeJournee.Value;
        // After one keyboard read failure, _inputBroken is never reset, so the key stays off for
        // the rest of the session.
        if (key == KeyCode.None || _inputBroken) return;

        bool pressed;
        try
        {
            // Ignorée quand on écrit au bloc-notes.
            pressed = !Notepad.Typing && Input.GetKeyDown(key);
        }
        catch (Exception e)
        {
            _inputBroken = true;
            Plugin.Logger.LogWarning($"Lecture clavier impossible, touche de fin de journée désactivée : {e.Message}");
            return;
        }

        if (pressed)
            GameState.ToggleEndDay();
    }
}
