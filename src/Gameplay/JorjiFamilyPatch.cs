using BepInEx.Logging;
using HarmonyLib;
using play.night;
using System;
using System.Reflection;

namespace PapersPleasePlus.Gameplay;

/// <summary>
/// Représailles de Jorji : quand le fait « blessé » vaut YES à la construction du soir,
/// un membre vivant de la famille (le fils de préférence) tombe malade, une seule fois.
/// </summary>
[HarmonyPatch]
internal static class JorjiFamilyPatch
{
    // Fait « la famille a été touchée » (YES tant que les représailles restent à appliquer).
    private const string HurtFact = "Game/JorjiHurt";
    /// <summary>
    /// This is the same constructor as FamilyCtorPatch, and both postfixes run on it.
    /// </summary>
    private static MethodBase TargetMethod() =>
        AccessTools.Method(typeof(Family), "__hx_ctor_play_night_Family");

    private static void Postfix(Family __0)
    {
        try
        {
            var facts = __0?.storyState?.facts;
            if (facts == null || facts.getValueText(HurtFact, "") != "YES") return;

            // Fait consommé : les représailles ne s'appliquent qu'une fois.
            facts.setValueText(HurtFact, "DONE");

            // Le fils s'il est en vie, sinon le premier membre vivant.
            FamilyMember victim = null;
            var members = __0.members;
            // Dead members are skipped. The son is taken at once, and otherwise the first living
            // member is kept as the fallback.
            for (int i = 0; members != null && i < members.length; i++)
            {
                var m = members.__get(i)?.TryCast<FamilyMember>();
                if (m == null || !m.isAlive) continue;
                if (m.id == "son")
                {
                    victim = m;
                    break;
                }

                victim ??= m;
            }

            // With no living member or no sick field nothing happens, yet the fact is already
            // consumed, so there is no second try.
            if (victim?.sick == null) return;
            // Max never lowers an existing sickness value. It only raises it to at least 1.
            victim.sick.val = Math.Max(victim.sick.val, 1);
            Plugin.Logger.LogInfo($"[Jorji] Représailles : « {victim.id} » est blessé et tombe malade.");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[Jorji] Représailles : {e.Message}");
        }
    }
}
