using play.day.booth;

namespace PapersPleasePlus.Triche;

internal static partial class ShiftTimePatches
{
    /// <summary>
    /// Recul de l'heure de départ quand la journée est finie : une journée entière, donc bien
    /// après 18h.
    /// </summary>
    private const double FullDay = 24 * 3600.0;

    /// <summary>
    /// Décale l'heure de départ de l'horloge suivie par Horloge : de l'écart du gel, ou d'une
    /// journée entière une fois la fin de journée effective. savedStart vaut NaN quand rien n'a
    /// été décalé.
    /// </summary>
    private static void Shift(Booth booth, out double savedStart)
    {
        savedStart = double.NaN;
        app.Clock? clock = booth?.boothClock;
        if (clock == null || clock.Pointer != Horloge.ClockPtr) return;
        savedStart = clock.sysStartTime;
        clock.sysStartTime = Horloge.DayEnds(booth!) ? clock.sysCurTime - FullDay : savedStart + Horloge.Offset;
    }
}
