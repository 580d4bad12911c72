using play;
using play.day;
using play.day.booth;
using UnityEngine;

namespace PapersPleasePlus.Core;

/// <summary>
/// État de la partie vu par le mod : la cabine en service, la journée, la fin de journée demandée
/// et les citations.
/// </summary>
internal static class GameState
{
    /// <summary>Total de citations de la partie, augmenté par le jeu à chaque citation (stat NumCitations).</summary>
    private const string CitationCounterFact = "Stats/NumCitations";

    public static Booth? CurrentBooth;
    /// <summary>
    /// Starting at -1000 keeps InDay false until a booth has updated.
    /// </summary>
    public static int LastBoothFrame = -1000;
    public static StoryState? LastStoryState;

    /// <summary>
    /// A day counts as running only while a booth has updated within the last 3 frames.
    /// </summary>
    public static bool InDay => CurrentBooth != null && Time.frameCount - LastBoothFrame < 3;

    public static bool IsStoryDay(Day day) => day.storyState != null;

    /// <summary>Entrants servis aujourd'hui et minimum du jour ; null hors journée.</summary>
    public static (int served, int minimum)? DayProgress()
    {
        Day? day = InDay ? CurrentBooth!.day : null;
        if (day == null) return null;
        return (CurrentBooth!.engine?.numTravelers ?? 0, day.minTravelers);
    }

    /// <summary>
    /// Fin de journée demandée (touche ou panneau). Horloge remet la demande à false à chaque
    /// nouvelle journée.
    /// </summary>
    public static bool EndDayRequested;

    public static void ToggleEndDay()
    {
        if (!InDay) return;
        EndDayRequested = !EndDayRequested;
        Plugin.Logger.LogInfo($"[Triche] Fin de journée {(EndDayRequested ? "demandée" : "annulée")}.");
    }

    /// <summary>Heure (realtimeSinceStartup) du retrait des papiers de citation ; -1 sans retrait prévu.</summary>
    public static float CitationRemoveAt = -1f;

    /// <summary>Moment creux : personne dans la cabine et l'inspection fermée.</summary>
    public static bool IsQuietMoment(Booth booth) =>
        !(booth.boothEnv?.hasTraveler ?? false) && !(booth.inspectUi?.open ?? false);

    /// <summary>Retire du bureau les papiers de citation, par le moteur de la cabine.</summary>
    public static int RemoveCitationPapers()
    {
        BoothEnv? env = CurrentBooth?.boothEnv;
        BoothEngine? engine = CurrentBooth?.engine;
        Array? ids = env?.getPaperIdWithIndexes();
        if (engine == null || ids == null) return 0;

        int removed = 0;
        for (int i = 0; i < ids.length; i++)
        {
            string? id = ids.__get(i)?.ToString();
            if (id == null || !id.StartsWith("Citation", System.StringComparison.Ordinal)) continue;
            engine.removePaper(id);
            removed++;
        }
        return removed;
    }

    private static StoryState? Story => CurrentBooth?.storyState ?? LastStoryState;

    public static int CitationCounter() => Story?.facts?.getValueInt(CitationCounterFact, 0) ?? 0;

    public static void ResetCitationCounter()
    {
        var facts = Story?.facts;
        if (facts == null)
        {
            Plugin.Logger.LogWarning("[Triche] Compteur de citations : aucune partie en cours.");
            return;
        }
        int before = facts.getValueInt(CitationCounterFact, 0);
        facts.setValueInt(CitationCounterFact, 0);
        Plugin.Logger.LogInfo($"[Triche] Compteur de citations remis à 0 (il valait {before}).");
    }
}
