using PapersPleasePlus.Core;
using System;
using System.Collections.Generic;

namespace PapersPleasePlus.Gameplay;

/// <summary>
/// Améliorations de cabine achetables au soir : celles du jeu, à prix réglables, et
/// celles propres au mod (enregistrées dans les faits de la partie).
/// </summary>
internal static class Ameliorations
{
    /// <summary>
    /// Game offers come first, then mod offers. SleepPatch bills them in this order.
    /// </summary>
    public static IEnumerable<Offer> AllOffers
    {
        get
        {
            foreach (Offer o in Offers) yield return o;
            foreach (Offer o in ModOffers) yield return o;
        }
    }

    /// <summary>Offre du jeu correspondant à l'amélioration, ou null.</summary>
    public static Offer Find(play.Upgrade upgrade)
    {
        if (upgrade == null) return null;
        foreach (Offer o in Offers)
        {
            play.Upgrade u = o.Get();
            // Compared by native pointer, so two wrappers of the same game object match.
            if (u != null && u.Pointer == upgrade.Pointer) return o;
        }
        return null;
    }

    public static int PriceFor(Offer offer, int night)
    {
        if (offer.IsModUpgrade) return offer.EarlyPrice();
        // Before an offer's normal night its own configured price applies, and from that night on
        // the shared normal price does. For example, INSPECT_HOTKEY (night 5) costs PrixInspection
        // on night 3 and PrixNormal on night 5. Mod offers always use their own price.
        return night < offer.NormalNight ? offer.EarlyPrice() : ModConfig.PrixNormal.Value;
    }

    public static bool Active => ModConfig.AmeliorationsAToutMoment.Value;

    /// <summary>Ligne de bilan qui propose une amélioration du jeu.</summary>
    public static bool IsVanillaUpgradeLine(play.night.Line line)
    {
        if (line == null) return false;
        // The line name is checked first, then the operation run by the line's yes/no choice.
        if (line.name != null && line.name.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        return OpMentionsUpgrade(line.yesNoOp, 0);
    }

    private static bool OpMentionsUpgrade(data.Op op, int depth)
    {
        // Depth above 4 stops the search, so at most five nested RUNSTEPS levels are examined,
        // even on deep or looping op trees.
        if (op == null || depth > 4) return false;

        var setFact = op.TryCast<data.Op_SETFACT>();
        if (setFact != null)
        {
            // The fact path is searched for "Upgrade" and the value for "UPGRADE", both ignoring
            // case.
            return (setFact.factPath ?? "").IndexOf("Upgrade", StringComparison.OrdinalIgnoreCase) >= 0
                || (setFact.value ?? "").IndexOf("UPGRADE", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        var runSteps = op.TryCast<data.Op_RUNSTEPS>();
        if (runSteps != null)
        {
            if ((runSteps.id ?? "").IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var ops = runSteps.ops;
            if (ops != null)
            {
                for (int i = 0; i < ops.length; i++)
                {
                    if (OpMentionsUpgrade(ops.__get(i)?.TryCast<data.Op>(), depth + 1)) return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Any event id containing "upgrade", in any case, counts as an upgrade offer.
    /// </summary>
    public static bool IsUpgradeEventId(string id) =>
        id != null && id.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Description lisible d'une ligne de bilan, pour le journal.</summary>
    public static string Describe(play.night.Line line)
    {
        string op = "aucune";
        var setFact = line.yesNoOp?.TryCast<data.Op_SETFACT>();
        var runSteps = line.yesNoOp?.TryCast<data.Op_RUNSTEPS>();
        if (setFact != null)
            op = "SETFACT " + setFact.factPath + " = " + setFact.value;
        else if (runSteps != null)
            op = $"RUNSTEPS {runSteps.id} ({runSteps.ops?.length ?? 0} actions)";
        else if (line.yesNoOp != null)
            op = line.yesNoOp.ToString();
        return $"'{line.name}' coût={line.cost} type={line.kind?.ToString()} op={op}";
    }

    /// <summary>
    /// NormalNight 0 plays no part in pricing, because mod offers always take EarlyPrice. ModFact
    /// marks this as a mod upgrade and names the fact that holds ownership.
    /// </summary>
    public static readonly Offer Notepad = new Offer
    {
        Tag = "PPP_NOTEPAD",
        Short = "NOTES",
        ShortEn = "NOTES",
        Label = "CABINE : BLOC-NOTES",
        NormalNight = 0,
        ModFact = "Game/PPP/Notepad",
        EarlyPrice = () => ModConfig.PrixBlocNotes.Value,
    };

    public static readonly Offer[] ModOffers = { Notepad };

    /// <summary>
    /// Purchases made in this run, keyed by save id and fact. They still count as owned if writing
    /// the fact failed.
    /// </summary>
    internal static readonly HashSet<string> SessionOwned = new HashSet<string>();

    public static readonly Offer[] Offers =
    {
        new Offer
        {
            Tag = "INSPECT_HOTKEY", Short = "ESP.", ShortEn = "SPACE", Label = "CABINE : INSPECTION",
            NormalNight = 5, Get = () => play.Upgrade.INSPECT_HOTKEY,
            EarlyPrice = () => ModConfig.PrixInspection.Value,
        },
        new Offer
        {
            Tag = "STAMPBAR_HOTKEY", Short = "TAB", ShortEn = "TAB", Label = "CABINE : TAMPONS",
            NormalNight = 8, Get = () => play.Upgrade.STAMPBAR_HOTKEY,
            EarlyPrice = () => ModConfig.PrixTampons.Value,
        },
        new Offer
        {
            Tag = "RULEBOOK_TABS", Short = "ONG.", ShortEn = "TABS", Label = "CABINE : RÈGLEMENT",
            NormalNight = 11, Get = () => play.Upgrade.RULEBOOK_TABS,
            EarlyPrice = () => ModConfig.PrixReglement.Value,
        },
        new Offer
        {
            Tag = "INSPECT_DOUBLECLICK", Short = "2CL.", ShortEn = "2CLK", Label = "CABINE : DOUBLE-CLIC",
            NormalNight = 14, Get = () => play.Upgrade.INSPECT_DOUBLECLICK,
            EarlyPrice = () => ModConfig.PrixDoubleClic.Value,
        },
    };

    internal sealed class Offer
    {
        public string Label;
        public int NormalNight;
        public Func<play.Upgrade> Get;
        public Func<int> EarlyPrice;
        public string Tag;
        public string Short;
        public string ShortEn;
        public string ModFact;

        public string ShortText => Lang.T(Short, ShortEn ?? Short);

        public bool IsModUpgrade => ModFact != null;

        public bool Owned(play.StoryState story)
        {
            if (story == null) return false;
            if (!IsModUpgrade) return story.hasUpgrade(Get());
            // A session record is enough. Facts are read only when this run has no record.
            if (SessionOwned.Contains(SessionKey(story))) return true;
            try
            {
                // Owned only when the fact text is exactly "YES". A missing fact, another value or
                // a read error means not owned.
                return story.facts?.getValueText(ModFact, "") == "YES";
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Give(play.StoryState story)
        {
            if (story == null) return;
            if (!IsModUpgrade)
            {
                story.giveUpgrade(Get());
                return;
            }

            // Recorded before the fact write, so a write that throws still leaves the upgrade
            // owned for this run.
            SessionOwned.Add(SessionKey(story));
            try
            {
                story.facts?.setValueText(ModFact, "YES");
                string value = story.facts?.getValueText(ModFact, "");
                Plugin.Logger.LogInfo($"[Améliorations] {ModFact} = « {value} » (partie {story.saveId}).");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"[Améliorations] Enregistrement de {ModFact} : {e.Message}");
            }
        }

        private string SessionKey(play.StoryState story)
        {
            string saveId = null;
            try
            {
                saveId = story.saveId;
            }
            catch (Exception)
            {
            }
            // An unreadable save id falls back to "?", so all such saves share one key per fact.
            return (saveId ?? "?") + "|" + ModFact;
        }

        /// <summary>Possédée dans la partie en cours (jour en cours ou dernier état connu).</summary>
        public bool OwnedNow()
        {
            try
            {
                // Day facts are used only during a day. Otherwise the last story state seen by the
                // booth or evening patches is used.
                play.day.Day day = GameState.InDay ? GameState.CurrentBooth?.day : null;
                play.StoryState story = day?.storyState ?? GameState.LastStoryState;

                bool inFacts = false;
                try
                {
                    inFacts = day?.facts?.getValueText(ModFact, "") == "YES"
                        || story?.facts?.getValueText(ModFact, "") == "YES";
                }
                catch (Exception)
                {
                }

                bool owned = inFacts || story != null && SessionOwned.Contains(SessionKey(story));
                // Owned only through the session set: YES is written back into both fact stores so
                // the facts catch up.
                if (owned && !inFacts)
                {
                    try
                    {
                        story?.facts?.setValueText(ModFact, "YES");
                        day?.facts?.setValueText(ModFact, "YES");
                    }
                    catch (Exception)
                    {
                    }
                }

                // Logged once per day instance and fact. Outside a day the key holds a zero
                // pointer, so every such call shares one entry.
                var key = (day != null ? day.Pointer : IntPtr.Zero, ModFact);
                if (!_logged.Contains(key))
                {
                    _logged.Add(key);
                    Plugin.Logger.LogInfo($"[Améliorations] {Label} : {(owned ? "possédée" : "non possédée")} (faits : {inFacts}, état du jour : {story != null}).");
                }
                return owned;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static readonly HashSet<(nint, string)> _logged = new HashSet<(nint, string)>();
    }
}
