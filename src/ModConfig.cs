/*
 * Declares the mod's settings as static BepInEx config entries and binds them to the plugin's
 * configuration file. Every field starts as null! and gets a real entry only when Init runs, so
 * Init must come before any .Value read. Plugin.Load calls Init before applying the Harmony
 * patches and before LogSummary. Init binds the Triche section itself, hands the Gameplay prices
 * and the optional content to InitGameplay and InitContent, and binds the menu key last. The patch
 * classes read .Value on each call, so a value changed later is seen on the next read.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PapersPleasePlus;

/// <summary>
/// Réglages du mod (fichier de configuration de BepInEx).
/// </summary>
internal static class ModConfig
{
    /// <summary>
    /// These are section names in the generated .cfg file. BepInEx keys each entry by section plus
    /// key, so renaming either one hides existing user values and brings back the defaults.
    /// </summary>
    private const string Triche = "Triche";
    private const string Gameplay = "Gameplay";
    private const string Interface = "Interface";

    public static ConfigEntry<KeyCode> ToucheMenu = null!;

    public static ConfigEntry<bool> FamilleJamaisMalade = null!;

    /// <summary>
    /// The citation patches read this on every call. Any mode other than Normal zeroes the fine and
    /// the day's penalty count. Aucune also removes the citation and blocks the NumCitations
    /// counters.
    /// </summary>
    public static ConfigEntry<CitationMode> ModeCitations = null!;
    public static ConfigEntry<float> DelaiDisparitionCitation = null!;
    public static ConfigEntry<bool> JournalCitations = null!;
    public static ConfigEntry<bool> RemettreCompteurCitationsAZero = null!;

    public static ConfigEntry<bool> GelHorlogeInspection = null!;
    public static ConfigEntry<float> VitesseHorlogeInspection = null!;

    public static ConfigEntry<int> LimiteEntrants = null!;
    public static ConfigEntry<KeyCode> ToucheFinDeJournee = null!;

    // Gameplay -------------------------------------------------------------
    public static ConfigEntry<bool> AmeliorationsAToutMoment = null!;
    public static ConfigEntry<int> AmeliorationsPremierSoir = null!;
    public static ConfigEntry<int> PrixInspection = null!;
    public static ConfigEntry<int> PrixTampons = null!;
    public static ConfigEntry<int> PrixReglement = null!;
    public static ConfigEntry<int> PrixDoubleClic = null!;
    public static ConfigEntry<int> PrixNormal = null!;
    public static ConfigEntry<int> PrixBlocNotes = null!;

    // Contenu optionnel ----------------------------------------------------
    public static ConfigEntry<bool> HistoireJorji = null!;

    public static void Init(ConfigFile cfg)
    {
        // -------------------------------------------------------- Triche --
        FamilleJamaisMalade = cfg.Bind(Triche, "FamilleJamaisMalade", false,
            "La famille ne tombe jamais malade (et les malades sont guéris chaque soir).");

        ModeCitations = cfg.Bind(Triche, "ModeCitations", CitationMode.Normal,
            "Normal = jeu d'origine. SansAmende = la citation s'imprime mais ne coûte rien. "
            + "Aucune = la citation s'imprime puis disparaît et ne compte pas dans le bilan de la journée.");
        JournalCitations = cfg.Bind(Triche, "JournalCitations", true,
            "Écrit dans BepInEx/PapersPleasePlus-journal.log tout ce qui mène à une citation "
            + "(papiers, tampons, confiscations, décisions). Ce fichier est conservé d'une session à l'autre.");
        // BepInEx clamps this to 1–60 seconds. In Aucune mode the removal time is
        // realtimeSinceStartup plus this delay, so with the default a citation leaves the desk 6 s
        // after it is created.
        DelaiDisparitionCitation = cfg.Bind(Triche, "DelaiDisparitionCitation", 6f,
            new ConfigDescription("Mode Aucune : nombre de secondes avant que la citation disparaisse du bureau.",
                new AcceptableValueRange<float>(1f, 60f)));
        RemettreCompteurCitationsAZero = cfg.Bind(Triche, "RemettreCompteurCitationsAZero", false,
            "Action ponctuelle : remet à 0 le total de citations de la partie en cours "
            + "(celui qui décide du cadre excellence / suffisance / présence) au début de la prochaine "
            + "journée, puis se remet tout seul sur false. Modifie la sauvegarde.");

        GelHorlogeInspection = cfg.Bind(Triche, "GelHorlogeInspection", false,
            "L'heure de service ne s'écoule plus pendant qu'un entrant est dans la cabine. "
            + "Dialogues, animations et événements continuent normalement.");
        // For each natural clock step of at most one second, the clock patch adds step × (1 − this
        // value) to the freeze offset. At 0.25, a one-second step adds 0.75 s of offset, so the
        // effective shift time moves forward only 0.25 s.
        VitesseHorlogeInspection = cfg.Bind(Triche, "VitesseHorlogeInspection", 0f,
            new ConfigDescription(
                "Vitesse de l'horloge pendant l'inspection quand le gel est actif. "
                + "0 = arrêt complet, 0.25 = quatre fois plus lent, 1 = normal.",
                new AcceptableValueRange<float>(0f, 1f)));

        // The clock patch compares the booth's traveler count with max(this value, the day's
        // minimum). A limit of 5 on a day whose minimum is 8 ends the day at 8 travelers, and 0
        // skips the test entirely.
        LimiteEntrants = cfg.Bind(Triche, "LimiteEntrants", 0,
            new ConfigDescription(
                "Termine la journée après ce nombre d'entrants (0 = pas de limite). "
                + "Ne descend jamais sous le minimum imposé par le jeu pour la journée.",
                new AcceptableValueRange<int>(0, 200)));
        ToucheFinDeJournee = cfg.Bind(Triche, "ToucheFinDeJournee", KeyCode.F8,
            "Touche pour terminer la journée (si le minimum d'entrants du jour n'est pas atteint, la fin est programmée "
            + "pour ce moment-là ; rappuyer annule). None = désactivé.");

        InitGameplay(cfg);
        InitContent(cfg);

        ToucheMenu = cfg.Bind(Interface, "ToucheMenu", KeyCode.F9,
            "Touche pour ouvrir / fermer le panneau du mod dans le jeu "
            + "(la touche ² fonctionne toujours en plus).");
    }

    private static void InitGameplay(ConfigFile cfg)
    {
        // ----------------------------------------------------- Gameplay --
        AmeliorationsAToutMoment = cfg.Bind(Gameplay, "AmeliorationsAToutMoment", false,
            "Toutes les améliorations de cabine non possédées sont proposées chaque soir dans le bilan, "
            + "sans attendre leur jour normal. Achetée en avance, une amélioration coûte son prix fixe "
            + "(plus cher si elle arrive tard dans l'histoire) ; à partir de son soir normal, elle coûte "
            + "PrixNormal.");
        AmeliorationsPremierSoir = cfg.Bind(Gameplay, "AmeliorationsPremierSoir", 1,
            new ConfigDescription("Premier soir où les améliorations sont proposées (1 = dès la fin du jour 1).",
                new AcceptableValueRange<int>(1, 30)));
        // Each early price is clamped to 0–500, so 0 makes that upgrade free before its normal
        // evening. From that evening on, PrixNormal applies instead.
        PrixInspection = cfg.Bind(Gameplay, "PrixInspection", 15,
            new ConfigDescription("Prix de la touche ESPACE (inspection) achetée avant son soir normal (5).",
                new AcceptableValueRange<int>(0, 500)));
        PrixTampons = cfg.Bind(Gameplay, "PrixTampons", 25,
            new ConfigDescription("Prix de la touche TAB (tampons) achetée avant son soir normal (8).",
                new AcceptableValueRange<int>(0, 500)));
        PrixReglement = cfg.Bind(Gameplay, "PrixReglement", 35,
            new ConfigDescription("Prix des onglets du règlement achetés avant leur soir normal (11).",
                new AcceptableValueRange<int>(0, 500)));
        PrixDoubleClic = cfg.Bind(Gameplay, "PrixDoubleClic", 45,
            new ConfigDescription("Prix du double-clic (inspection rapide) acheté avant son soir normal (14).",
                new AcceptableValueRange<int>(0, 500)));
        PrixBlocNotes = cfg.Bind(Gameplay, "PrixBlocNotes", 40,
            new ConfigDescription("Prix de l'amélioration du mod « Bloc-notes » (clic droit en mode inspection pour noter).",
                new AcceptableValueRange<int>(0, 500)));
        PrixNormal = cfg.Bind(Gameplay, "PrixNormal", 5,
            new ConfigDescription("Prix à partir du soir normal de l'amélioration (5 comme dans le jeu d'origine).",
                new AcceptableValueRange<int>(0, 500)));
    }

    /// <summary>
    /// The entry is bound in the Gameplay section, so its key appears next to the upgrade prices in
    /// the config file.
    /// </summary>
    private static void InitContent(ConfigFile cfg)
    {
        // ------------------------------------------------ Contenu optionnel --
        HistoireJorji = cfg.Bind(Gameplay, "HistoireJorji", true,
            "Histoire « Le pacte de Jorji » : coopérer avec le trafic de drogue de Jorji (jours 19 à 31). "
            + "Prise en compte au prochain lancement du jeu.");
    }

    /// <summary>
    /// Writes the main settings to the BepInEx log once at load. It reads the entries' values, so
    /// it must run after Init. It leaves out the citation log, the disappearance delay, the counter
    /// reset, the menu key, the notepad price and HistoireJorji.
    /// </summary>
    public static void LogSummary()
    {
        Plugin.Logger.LogInfo($"[Triche] Famille jamais malade : {FamilleJamaisMalade.Value}");
        Plugin.Logger.LogInfo($"[Triche] Citations : {ModeCitations.Value}");
        Plugin.Logger.LogInfo($"[Triche] Gel horloge : {GelHorlogeInspection.Value} (vitesse {VitesseHorlogeInspection.Value})");
        Plugin.Logger.LogInfo($"[Triche] Limite d'entrants : {LimiteEntrants.Value} | Fin de journée : {ToucheFinDeJournee.Value}");
        // The early prices are printed in the order inspection / stamps / rulebook / double-click,
        // followed by the price that applies from the normal evening.
        Plugin.Logger.LogInfo($"[Gameplay] Améliorations à tout moment : {AmeliorationsAToutMoment.Value} "
            + $"(dès le soir {AmeliorationsPremierSoir.Value} ; prix en avance "
            + $"{PrixInspection.Value}/{PrixTampons.Value}/{PrixReglement.Value}/{PrixDoubleClic.Value}, ensuite {PrixNormal.Value})");
    }
}
