using HarmonyLib;
using PapersPleasePlus.Core;
using PapersPleasePlus.Interface;
using play.night;
using play.screen;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PapersPleasePlus.Gameplay;

/// <summary>
/// Au clic sur « Dormir », facture en une ligne du bilan les améliorations choisies au
/// magasin du soir (celles déjà possédées sont ignorées), puis les accorde.
/// </summary>
[HarmonyPatch(typeof(NightScreen), "onClickSleep")]
internal static class SleepPatch
{
    /// <summary>Ligne de facture du bilan.</summary>
    private static string LineName => Lang.T("AMÉLIORATIONS DE CABINE", "BOOTH UPGRADES");

    private static void Prefix(Family __0)
    {
        Budget budget = __0?.budget;
        play.StoryState st = __0?.storyState;
        var selected = NightShop.Selected;

        // On an early return the selection is left as it is.
        if (budget == null || st == null || selected.Count == 0) return;

        int day = __0.daySummary?.id ?? 0;
        int cost = 0;
        var bought = new List<Ameliorations.Offer>();
        foreach (var o in Ameliorations.AllOffers)
        {
            // Offers not selected or already owned are neither billed nor given.
            if (!selected.Contains(o.Tag) || o.Owned(st)) continue;
            cost += Ameliorations.PriceFor(o, day);
            bought.Add(o);
        }
        // Cleared even when nothing ends up bought, so choices never carry over to another night.
        selected.Clear();
        if (bought.Count == 0) return;

        // One combined line with the negated total: two offers at 10 and 15 add a single line of
        // -25.
        budget.addLine(
            play.night.LineKind.CUSTOM(LineName),
            LineName,
            -cost,
            MustPay.YES,
            null
        );
        // Upgrades are given only after the charge line exists.
        foreach (var o in bought)
        {
            o.Give(st);
            Plugin.Logger.LogInfo($"[Améliorations] Achetée : « {o.Label} ».");
        }
        Plugin.Logger.LogInfo($"[Améliorations] Total payé : {cost} crédits.");
    }
}
