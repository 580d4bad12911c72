/*
 * Records booth inspections and citations in a text log so that the source of a citation can be
 * traced later. Journal.Write is the one place that writes to the file. It checks On, adds a
 * session header once, then puts a time and a day prefix on each line and appends it to a file
 * under the BepInEx root. JournalPatches hooks booth engine and day methods with Harmony, and each
 * hook checks Journal.On before it builds any string. The helpers S, Papers and Invalid return
 * placeholder text instead of throwing. A failed write sets _broken, which keeps On false for the
 * rest of the session.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using play.day;
using PapersPleasePlus.Core;

namespace PapersPleasePlus.Triche
{
    // Journal des contrôles et des citations, pour comprendre après coup d'où vient une citation.
    // Rien de tout cela n'est corrigé par le mod : il ne fait qu'expliquer.
    // Fichier BepInEx/PapersPleasePlus-journal.log, réduit de moitié au-delà de MaxBytes.
    internal static class Journal
    {
        /// <summary>
        /// The size is checked only once per session, just before the header is written. Above this
        /// limit, Trim keeps the second half of the text: a file of 3,000,000 characters keeps its
        /// last 1,500,000.
        /// </summary>
        private const long MaxBytes = 2_000_000;

        private static string _path;
        /// <summary>
        /// Set after the first failed write. On then stays false until the game restarts, so a
        /// failing disk produces a single warning.
        /// </summary>
        private static bool _broken;
        private static bool _sessionWritten;
        /// <summary>
        /// The tag last passed to Event, compared by string value to drop repeats that follow each
        /// other.
        /// </summary>
        private static string _lastEvent;

        /// <summary>
        /// Built on first use and then cached.
        /// </summary>
        private static string FilePath => _path ?? (_path = Path.Combine(
            BepInEx.Paths.BepInExRootPath, "PapersPleasePlus-journal.log"));

        public static bool On => ModConfig.JournalCitations.Value && !_broken;

        public static void Write(string line)
        {
            if (!On) return;
            try
            {
                var sb = new StringBuilder();
                // The trim runs before the first append of the session, so it can never cut a line
                // written in this session.
                if (!_sessionWritten)
                {
                    _sessionWritten = true;
                    Trim();
                    sb.Append('\n').Append("======== Session du ")
                      .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm"))
                      .Append(" — ").Append(Plugin.Name).Append(' ').Append(Plugin.Version)
                      .Append(" — citations : ").Append(ModConfig.ModeCitations.Value)
                      .Append(" ========\n");
                }
                // Each line looks like "14:02:33 [J5] Action : …", and the day prefix is left out
                // when no day is known.
                sb.Append(DateTime.Now.ToString("HH:mm:ss")).Append(' ').Append(Prefix()).Append(line).Append('\n');
                File.AppendAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception e)
            {
                _broken = true;
                Plugin.Logger.LogWarning($"[Journal] Écriture impossible ({e.Message}) : journal désactivé pour cette session.");
            }
        }

        private static string Prefix()
        {
            try
            {
                var day = GameState.CurrentBooth?.day;
                // Returns an empty prefix when there is no booth or day, or when reading them
                // throws, so lines can still be written outside a shift.
                return day == null ? "" : $"[J{day.id}] ";
            }
            catch (Exception) { return ""; }
        }

        private static void Trim()
        {
            try
            {
                var f = new FileInfo(FilePath);
                if (!f.Exists || f.Length <= MaxBytes) return;
                var all = File.ReadAllText(FilePath, Encoding.UTF8);
                // The cut is made by character count, so the first line kept can start partway
                // through a line.
                File.WriteAllText(FilePath, all.Substring(all.Length / 2), Encoding.UTF8);
            }
            catch (Exception) { }
        }

        public static string Papers(BoothEnv env)
        {
            try
            {
                var ids = env?.getPaperIdWithIndexes();
                // "(aucun)" covers both a null env and an empty list, and "?" covers an exception,
                // so callers can insert the result straight into a line.
                if (ids == null || ids.length == 0) return "(aucun)";
                var sb = new StringBuilder();
                for (var i = 0; i < ids.length; i++) sb.Append(i > 0 ? ", " : "").Append(ids.__get(i)?.ToString());
                return sb.ToString();
            }
            catch (Exception) { return "?"; }
        }

        public static string Invalid(BoothEnv env)
        {
            try
            {
                // Works the same way as Papers, but over the engine's list of invalid fact paths.
                var paths = env?.debugGetInvalidFactPaths();
                if (paths == null || paths.length == 0) return "(aucun)";
                var sb = new StringBuilder();
                for (var i = 0; i < paths.length; i++) sb.Append(i > 0 ? ", " : "").Append(paths.__get(i)?.ToString());
                return sb.ToString();
            }
            catch (Exception) { return "?"; }
        }

        public static BoothEnv Env => GameState.CurrentBooth?.boothEnv;

        // Événements du moteur : un événement identique au précédent n'est pas répété.
        public static void Event(string tag)
        {
            // Only back-to-back repeats are dropped: the sequence A, A, B, A is logged as A, B, A.
            if (tag == _lastEvent) return;
            _lastEvent = tag;
            Write("Événement : " + tag);
        }
    }

    // Chaque patch se contente d'observer, il ne change jamais le résultat.
    [HarmonyLib.HarmonyPatch]
    internal static class JournalPatches
    {
        /// <summary>
        /// Turns a game object into text, giving "-" for null and "?" when ToString throws, so a
        /// hook never throws into the game.
        /// </summary>
        private static string S(Il2CppSystem.Object o)
        {
            try { return o?.ToString() ?? "-"; } catch (Exception) { return "?"; }
        }

        // Le nouvel entrant.
        [HarmonyLib.HarmonyPatch(typeof(BoothEnv), "makeNewTraveler")]
        [HarmonyLib.HarmonyPostfix]
        private static void NewTraveler(BoothEnv __instance)
        {
            if (!Journal.On) return;
            var name = "?";
            // The name stays "?" when the passport fact lookup throws.
            try { name = __instance.getFactValueText("Passport/Name", ""); } catch (Exception) { }
            Journal.Write($"---- Nouvel entrant : {name} | papiers : {Journal.Papers(__instance)} | faits invalides : {Journal.Invalid(__instance)}");
        }

        [HarmonyLib.HarmonyPatch(typeof(BoothEngine), "handleEvent")]
        [HarmonyLib.HarmonyPrefix]
        private static void HandleEvent(EngineEvent __0) { if (Journal.On) Journal.Event(S(__0)); }

        [HarmonyLib.HarmonyPatch(typeof(BoothEngine), "clickAction")]
        [HarmonyLib.HarmonyPrefix]
        private static void ClickAction(EngineAction __0) { if (Journal.On) Journal.Write("Action : " + S(__0)); }

        [HarmonyLib.HarmonyPatch(typeof(BoothEngine), "stampPaper")]
        [HarmonyLib.HarmonyPrefix]
        private static void Stamp(string __0, data.StampApprovalKind __1)
        { if (Journal.On) Journal.Write("Tampon " + S(__1) + " sur " + __0); }

        [HarmonyLib.HarmonyPatch(typeof(BoothEngine), "givePaperToTraveler")]
        [HarmonyLib.HarmonyPrefix]
        private static void Give(string __0) { if (Journal.On) Journal.Write("Rendu à l'entrant : " + __0); }

        [HarmonyLib.HarmonyPatch(typeof(BoothEngine), "confiscatePaper")]
        [HarmonyLib.HarmonyPrefix]
        private static void Confiscate(string __0) { if (Journal.On) Journal.Write("Confisqué : " + __0); }

        [HarmonyLib.HarmonyPatch(typeof(BoothEngine), "putPaperInFiler")]
        [HarmonyLib.HarmonyPrefix]
        private static void Filer(string __0, bool __1)
        { if (Journal.On) Journal.Write("Rangé dans le tiroir : " + __0 + (__1 ? " (1re fois)" : "")); }

        [HarmonyLib.HarmonyPatch(typeof(BoothEngine), "removePaperFromFiler")]
        [HarmonyLib.HarmonyPrefix]
        private static void Unfiler(string __0) { if (Journal.On) Journal.Write("Sorti du tiroir : " + __0); }

        [HarmonyLib.HarmonyPatch(typeof(BoothEngine), "removePaper")]
        [HarmonyLib.HarmonyPrefix]
        private static void Remove(string __0) { if (Journal.On) Journal.Write("Papier retiré : " + __0); }

        [HarmonyLib.HarmonyPatch(typeof(Day), "addCitation")]
        [HarmonyLib.HarmonyPostfix]
        private static void Citation(Day __instance, string __0)
        {
            if (!Journal.On) return;
            var env = Journal.Env;
            var count = -1;
            // Stays -1 when the citation list is null or cannot be read.
            try { count = __instance.citations?.length ?? -1; } catch (Exception) { }
            Journal.Write($"**** CITATION : « {__0} » | papiers : {Journal.Papers(env)} | faits invalides : {Journal.Invalid(env)} | citations du jour : {count}");
        }

        /// <summary>
        /// Runs as a prefix and reads no arguments, so it only marks that a confiscation was
        /// recorded.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Day), "addConfiscatedPaper")]
        [HarmonyLib.HarmonyPrefix]
        private static void Confiscated() { if (Journal.On) Journal.Write("Confiscation enregistrée par la journée"); }
    }
}
