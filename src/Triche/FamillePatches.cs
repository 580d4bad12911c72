/*
 * Keeps family members from being sick while FamilleJamaisMalade is on. A prefix skips
 * FamilyMember.updateSickness, and postfixes force the isSick and isVerySick getters to false.
 * After each Family.applyBudget, applyEvent or applyOp, Heal resets every member's sick stat to 0.
 * The setting is read on every call, so switching it takes effect right away.
 */
using HarmonyLib;
using play.night;

namespace PapersPleasePlus.Triche;

/// <summary>
/// "Famille jamais malade" — deux niveaux :
///  • aucune maladie de base (updateSickness est bloqué, isSick / isVerySick renvoient false),
///  • tout membre déjà malade est guéri chaque soir après l'application des dépenses/événements.
/// </summary>
[HarmonyPatch]
internal static class FamillePatches
{
    private static bool Active => ModConfig.FamilleJamaisMalade.Value;

    /// <summary>
    /// A Harmony prefix that returns false skips the original method, and returning true while
    /// inactive leaves the game's sickness update unchanged.
    /// </summary>
    [HarmonyPatch(typeof(FamilyMember), nameof(FamilyMember.updateSickness))]
    [HarmonyPrefix]
    private static bool BlockSickness() => !Active;

    [HarmonyPatch(typeof(FamilyMember), "get_isSick")]
    [HarmonyPostfix]
    private static void NotSick(ref bool __result)
    {
        if (Active) __result = false;
    }

    [HarmonyPatch(typeof(FamilyMember), "get_isVerySick")]
    [HarmonyPostfix]
    private static void NotVerySick(ref bool __result)
    {
        if (Active) __result = false;
    }

    [HarmonyPatch(typeof(Family), nameof(Family.applyBudget))]
    [HarmonyPostfix]
    private static void AfterBudget(Family __instance) => Heal(__instance);

    [HarmonyPatch(typeof(Family), nameof(Family.applyEvent))]
    [HarmonyPostfix]
    private static void AfterEvent(Family __instance) => Heal(__instance);

    [HarmonyPatch(typeof(Family), nameof(Family.applyOp))]
    [HarmonyPostfix]
    private static void AfterOp(Family __instance) => Heal(__instance);

    private static void Heal(Family family)
    {
        if (!Active || family == null) return;
        Array? members = family.members;
        if (members == null) return;

        for (int i = 0; i < members.length; i++)
        {
            // Entries that do not cast to FamilyMember, or that have no sick stat, are skipped
            // rather than stopping the loop.
            FamilyMember? member = members.__get(i)?.TryCast<FamilyMember>();
            Stat? sick = member?.sick;
            // The stat is written only when it is nonzero, so healthy members are left untouched.
            if (sick != null && sick.val != 0)
            {
                sick.val = 0;
            }
        }
    }
}
