using PapersPleasePlus.Core;
using play;
using play.day;
using play.day.booth;
using UnityEngine;

namespace PapersPleasePlus.Triche;

/// <summary>
/// Gel de l’horloge de service pendant l’inspection : l'écart pris par rapport au temps réel
/// pendant que le gel est actif est cumulé dans Offset.
/// </summary>
internal static class Horloge
{
    /// <summary>Écart cumulé entre le temps effectif affiché et le temps réel.</summary>
    public static double Offset;

    private static bool _wasFrozen;
    public static nint ClockPtr = System.IntPtr.Zero;
    private static double _lastEffective = System.Double.NaN;

    /// <summary>Seconde de service effective (temps réel moins l'écart du gel).</summary>
    public static double EffectiveTime(app.Clock clock) => RawTime(clock) - Offset;

    /// <summary>Seconde de service réelle, sans corrections du mod.</summary>
    public static double RawTime(app.Clock clock) => clock.sysCurTime - clock.sysStartTime;

    /// <summary>
    /// All three conditions must hold, so turning the option off or leaving the day ends the freeze
    /// at once.
    /// </summary>
    public static bool Frozen => _wasFrozen && GameState.InDay && ModConfig.GelHorlogeInspection.Value;

    /// <summary>
    /// Vrai pendant que le mod joue lui-même la sonnerie de 18h (entrée "time-up").
    /// </summary>
    public static bool PlayingOurBell;
    private static bool _bellPlayed;
    private const double MaxNaturalStep = 1.0;

    private static void PlayBell(Booth booth)
    {
        // The flag is true only for the duration of play(). The finally block clears it even if
        // play throws.
        PlayingOurBell = true;
        try
        {
            booth.trunk?.trunkEnv?.speaker?.play("time-up");
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"Sonnerie de 18h : {ex.Message}");
        }
        finally
        {
            PlayingOurBell = false;
        }
    }

    /// <summary>
    /// Appelé après chaque mise à jour d'une horloge du jeu, avec le temps réel d'avant la mise à
    /// jour : suit la journée, cumule l'écart du gel, applique la limite d'entrants et sonne la fin.
    /// </summary>
    public static void OnClockUpdated(app.Clock clock, double rawBefore)
    {
        Booth? booth = GameState.CurrentBooth;
        // Only the current booth's clock counts; the game's other clocks are left alone.
        if (clock == null || booth?.boothClock == null || booth.boothClock.Pointer != clock.Pointer) return;

        if (clock.Pointer != ClockPtr)
        {
            // Horloge jamais vue : nouvelle journée, tout repart de zéro.
            ClockPtr = clock.Pointer;
            Offset = 0;
            _wasFrozen = false;
            _bellPlayed = false;
            _lastEffective = double.NaN;
            GameState.EndDayRequested = false;
            Plugin.Logger.LogInfo("[Triche] Nouvelle journée : horloge de service suivie.");
        }

        _wasFrozen = ModConfig.GelHorlogeInspection.Value && GameState.InDay && (booth.boothEnv?.hasTraveler ?? false);
        if (_wasFrozen)
        {
            // Only a natural step counts. A longer jump (a load, a pause) adds nothing.
            double step = RawTime(clock) - rawBefore;
            if (step > 0 && step <= MaxNaturalStep)
                Offset += step * (1.0 - ModConfig.VitesseHorlogeInspection.Value);
        }

        Day? day = booth.day;
        if (day != null && !GameState.EndDayRequested && LimitReached(booth, day))
        {
            GameState.EndDayRequested = true;
            Plugin.Logger.LogInfo($"[Triche] Limite de {ModConfig.LimiteEntrants.Value} entrants atteinte : fin de journée demandée.");
        }

        if (!_bellPlayed && DayEnds(booth))
        {
            _bellPlayed = true;
            PlayBell(booth);
            Plugin.Logger.LogInfo($"[Triche] Fin de journée après {_lastEffective:0} s de service effectif.");
        }
        _lastEffective = EffectiveTime(clock);
    }

    /// <summary>
    /// La fin demandée prend effet une fois le minimum d'entrants du jour servi.
    /// </summary>
    public static bool DayEnds(Booth booth) =>
        GameState.EndDayRequested && booth.day != null
        && (booth.engine?.numTravelers ?? 0) >= booth.day.minTravelers;

    /// <summary>
    /// Limite fixée par le mod : renvoie true dès que le nombre d'entrants atteint
    /// max(LimiteEntrants, minimum d'entrants du jour). Une limite de 0 désactive le test.
    /// </summary>
    private static bool LimitReached(Booth booth, Day day)
    {
        int limit = ModConfig.LimiteEntrants.Value;
        // Any value of 0 or below disables the test before the engine is read.
        if (limit <= 0) return false;
        BoothEngine? engine = booth.engine;
        // With no engine this returns false, so the day is never ended here without a count.
        return engine != null && engine.numTravelers >= System.Math.Max(limit, day.minTravelers);
    }
}

[HarmonyLib.HarmonyPatch(typeof(app.Clock), nameof(app.Clock.update))]
internal static class ClockUpdatePatch
{
    /// <summary>
    /// The prefix records the raw time before the game's update, so the postfix receives both the
    /// before and after values.
    /// </summary>
    private static void Prefix(app.Clock __instance, out double __state) => __state = Horloge.RawTime(__instance);
    private static void Postfix(app.Clock __instance, double __state) => Horloge.OnClockUpdated(__instance, __state);
}

/// <summary>
/// Décale l'heure de départ de l'horloge de la cabine le temps des tests de fin de service
/// (timeIsUp, isBefore6PM), puis la restaure.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static partial class ShiftTimePatches
{
    private static void Restore(Booth booth, double savedStart)
    {
        // NaN means no start time was saved, so the clock is left untouched.
        if (double.IsNaN(savedStart) || booth == null) return;
        app.Clock? clock = booth.boothClock;
        if (clock != null) clock.sysStartTime = savedStart;
    }

    /// <summary>
    /// The shifted start lasts only for this getter call; the postfix puts the real start back for
    /// every other reader.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Booth), "get_timeIsUp")]
    [HarmonyLib.HarmonyPrefix]
    private static void BeforeTimeIsUp(Booth __instance, out double __state) => Shift(__instance, out __state);
    [HarmonyLib.HarmonyPatch(typeof(Booth), "get_timeIsUp")]
    [HarmonyLib.HarmonyPostfix]
    private static void AfterTimeIsUp(Booth __instance, double __state) => Restore(__instance, __state);
    [HarmonyLib.HarmonyPatch(typeof(Booth), nameof(Booth.isBefore6PM))]
    [HarmonyLib.HarmonyPrefix]
    private static void BeforeIsBefore6PM(Booth __instance, out double __state) => Shift(__instance, out __state);
    [HarmonyLib.HarmonyPatch(typeof(Booth), nameof(Booth.isBefore6PM))]
    [HarmonyLib.HarmonyPostfix]
    private static void AfterIsBefore6PM(Booth __instance, double __state) => Restore(__instance, __state);
}
