/*
 * Keeps a per-day notepad that slides down over the right side of the booth desk. Notes arrive in
 * two ways. Right-clicking a desk item while inspection is open captures its fact path through
 * NotepadPick, and MakeNote turns it into a text or photo note. The WRITE button starts keyboard
 * entry, which PollTyping consumes. Draw polls typing, resets on a day change, recomputes layout
 * from the desk rectangle, animates _t and draws through the shared GameUi, recording note
 * rectangles that HandlePointer later uses for right-click removal. HandlePointer returns whether
 * the pointer hit the tab or the open panel, and all state is static and shared.
 */
using System;
using System.Collections.Generic;
using app.ent;
using app.vis;
using data;
using PapersPleasePlus.Core;
using play.day;
using play.day.booth;
using UnityEngine;
using Input = UnityEngine.Input;

namespace PapersPleasePlus.Interface
{
    /// <summary>Bloc-notes : bouton/panneau glissant à droite du bureau.</summary>
    internal static class Notepad
    {
        /// <summary>
        /// Both adding paths drop the oldest note (index 0) once the list holds this many, so with
        /// 10 notes an 11th evicts the first one added.
        /// </summary>
        private const int MaxNotes = 10;

        /// <summary>
        /// Notes in insertion order for the current day; emptied by CheckNewDay and CLEAR, trimmed
        /// by right-click or the X cross.
        /// </summary>
        private static readonly List<Note> Notes = new List<Note>();
        /// <summary>
        /// One GameUi shared by both sides: HandlePointer feeds it mouse coordinates and forwards
        /// presses, Draw registers hovers and click handlers on it.
        /// </summary>
        private static readonly GameUi Ui = new GameUi();

        private static bool _open;
        /// <summary>
        /// Moves toward 1 while _open and toward 0 otherwise, at 5 per second of unscaled time, so
        /// a full slide lasts 0.2 s; panel height and tab position scale with it.
        /// </summary>
        private static double _t;                                 // animation glissement 0..1
        /// <summary>
        /// Starts at int.MinValue so the first CheckNewDay, which yields -1 or a real id, always
        /// counts as a new day.
        /// </summary>
        private static int _dayId = int.MinValue;
        private static UiRect _tab;                               // zone déclarée en repos
        /// <summary>
        /// Assigned at the end of Draw; HandlePointer hit-tests against it, so pointer handling
        /// uses the tab position of the last drawn frame.
        /// </summary>
        private static UiRect _tabDrawn;                          // zone effectivement dessinée
        private static UiRect _panel;                             // zone déclarée : jusqu'en bas du bureau
        /// <summary>
        /// One-shot flags so the layout source and a layout failure are each logged only once.
        /// </summary>
        private static bool _layoutLogged;
        private static bool _warned;
        private static string _flash;
        private static float _flashUntil;
        /// <summary>
        /// Resolved lazily in Draw and then kept; _small sets the line height for every layout
        /// step, and PanelHeight returns a fixed 40 until it exists.
        /// </summary>
        private static app.vis.Font _font;
        private static app.vis.Font _small;

        /// <summary>
        /// Cleared by StopTyping, by a day change and by PollTyping when the notepad stops being
        /// active.
        /// </summary>
        public static bool Typing;
        private static string _typed = "";
        /// <summary>
        /// Characters past this length are dropped without notice.
        /// </summary>
        private const int MaxTyped = 28;
        /// <summary>
        /// Hit rectangles of notes from the last open-panel Draw, text notes first and then photos;
        /// rebuilt on every such Draw and read by HandlePointer for right-click removal.
        /// </summary>
        private static readonly List<(UiRect rect, Note note)> _noteRects = new List<(UiRect, Note)>();


        // ------------------------------------------------------------------
        //  ÉCRITURE MANUELLE : le joueur tape sa propre note dans le panneau.
        //  Aucune logique de jeu n'est impactée : c'est purement visuel.
        // ------------------------------------------------------------------

        private static void StartTyping()
        {
            // Starting to type also opens the panel so the input line can be seen.
            Typing = true;
            _typed = "";
            _open = true;
        }

        private static void StopTyping(bool save)
        {
            // State is cleared before the save check, so cancelling and empty input both leave
            // typing mode with an empty buffer.
            Typing = false;
            string text = _typed.Trim();
            _typed = "";
            // A cancel, or text that is empty after trimming, adds nothing.
            if (!save || text.Length == 0)
                return;
            if (Notes.Count >= MaxNotes)
                Notes.RemoveAt(0);
            // The unique "typed:" path means RightClick's path match never toggles a typed note
            // off; it is removed only from the panel.
            Notes.Add(new Note
            {
                Path = "typed:" + Guid.NewGuid(),
                Label = Lang.T("Note", "Note"),
                Value = text
            });
            Plugin.Logger.LogInfo($"[Bloc-notes] Note écrite : « {text} » ({Notes.Count} note(s)).");
        }

        /// <summary>Appelé en début de chaque image : lit la saisie clavier
        /// pendant l'écriture (Échap annule, Entrée enregistre).</summary>
        public static void PollTyping()
        {
            if (!Typing)
                return;
            // If the notepad stops being active mid-entry (day over, upgrade not owned), the typed
            // text is dropped unsaved.
            if (!Active)
            {
                Typing = false;
                return;
            }
            string input = "";
            // Each input read is guarded; an exception leaves the default of no text or no key.
            try { input = Input.inputString ?? ""; } catch (Exception) { }
            bool escape = false;
            try { escape = Input.GetKeyDown(KeyCode.Escape); } catch (Exception) { }
            // Escape is checked before the characters are processed, so a cancel wins over text
            // typed in the same frame.
            if (escape)
            {
                StopTyping(false);
                return;
            }
            bool enter = false;
            try { enter = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter); } catch (Exception) { }
            foreach (char ch in input)
            {
                // Backspace arrives as '\b' and removes the last character; on an empty buffer it
                // does nothing.
                if (ch == '\b')
                {
                    if (_typed.Length > 0)
                        _typed = _typed.Substring(0, _typed.Length - 1);
                    continue;
                }
                // A newline in the text stream saves at once, and the rest of that frame's
                // characters are ignored.
                if (ch == '\n' || ch == '\r')
                {
                    StopTyping(true);
                    return;
                }
                // Other control characters and '²' are skipped.
                if (char.IsControl(ch) || ch == '²')
                    continue;
                // Stored upper-cased; typing 30 letters keeps only the first 28.
                if (_typed.Length < MaxTyped)
                    _typed += char.ToUpperInvariant(ch);
            }
            // Reached only when no newline came through the text stream this frame; a Return or
            // keypad Enter press still saves.
            if (enter)
                StopTyping(true);
        }

        /// <summary>Bloc-notes : actif pendant une journée de l'histoire,
        /// une fois l'amélioration achetée (OwnedNow).</summary>
        public static bool Active
        {
            get
            {
                // All three conditions must hold: a day with a booth, a story day, and the upgrade
                // owned.
                if (!Core.GameState.InDay || Core.GameState.CurrentBooth == null)
                    return false;
                Day day = Core.GameState.CurrentBooth.day;
                if (day == null || !Core.GameState.IsStoryDay(day))
                    return false;
                return Gameplay.Ameliorations.Notepad.OwnedNow();
            }
        }

        /// <summary>Nouvelle journée (jour de jeu changé) : le bloc-notes est
        /// vidé.</summary>
        private static void CheckNewDay()
        {
            Day day = Core.GameState.CurrentBooth?.day;
            int id = -1;
            // The id comes from the "Game/Day" fact; a missing day, missing facts or an exception
            // gives -1, which is treated as one more day id.
            try
            {
                id = day?.facts?.getValueInt("Game/Day", null) ?? -1;
            }
            catch (Exception) { }
            // Called from both Draw and HandlePointer; only a change of id triggers the reset.
            if (id == _dayId)
                return;
            Plugin.Logger.LogInfo($"[Bloc-notes] Nouvelle journée ({_dayId} -> {id}) : bloc-notes vidé.");
            _dayId = id;
            Notes.Clear();
            _open = false;
            // The panel closes instantly with no slide, typing stops without saving and
            // LenseCapture.Live is cleared.
            _t = 0.0;
            Typing = false;
            LenseCapture.Live = null;
        }

        // ------------------------------------------------------------------
        //  GÉOMÉTRIE — grands éléments du bureau ; déclarés en repos,
        //  jamais mesurés au dessin.
        // ------------------------------------------------------------------

        private static bool ComputeLayout()
        {
            try
            {
                // Repli = valeurs mesurées d'un bureau de jeu (physique),
                // utilisées si la zone du bureau est introuvable.
                double bx = 182, by = 114, bw = 388, bh = 206;
                string src = "secours";
                app.vis.Rect desk = null;
                try { desk = Core.GameState.CurrentBooth?.env?.layout?.desk; }
                catch (Exception) { }
                // A desk 20 units or less in either dimension counts as absent, and the fallback
                // values stay.
                if (desk != null && desk.w > 20 && desk.h > 20)
                {
                    bx = desk.x; by = desk.y; bw = desk.w; bh = desk.h;
                    src = "jeu";
                }
                if (!_layoutLogged)
                {
                    _layoutLogged = true;
                    Plugin.Logger.LogInfo($"[Bloc-notes] Zone du bureau ({src}) : {bx},{by} {bw}x{bh}");
                }

                // Width is 200, capped at desk width minus 8; with the fallback desk (x 182, width
                // 388) that gives width 200 and px = 182 + 388 - 200 - 4 = 366.
                double panelW = Math.Min(200.0, bw - 8.0);
                double px = bx + bw - panelW - 4.0;
                // Languette en haut à droite du bureau, au-dessus du panneau.
                _tab = new UiRect(px + panelW - 60, by, 56, 13);
                // Taille MAXIMALE : jusqu'en bas du bureau.
                _panel = new UiRect(px, by, panelW, bh - 6);
                // True even when the fallback is used; false only when an exception is thrown.
                return true;
            }
            catch (Exception ex)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Logger.LogWarning($"[Bloc-notes] Zone introuvable : {ex.Message}");
                }
                return false;
            }
        }

        // ------------------------------------------------------------------
        //  CHAMP DES SOURIS — refus net
        // ------------------------------------------------------------------

        /// <summary>Mouvement ou clic : on dévore tout sur le panneau.</summary>
        public static bool HandlePointer(double x, double y, bool justDown)
        {
            // Coordinates are stored before the Active check so GameUi hover state stays current
            // while the notepad is inactive.
            Ui.MouseX = x;
            Ui.MouseY = y;
            if (!Active)
                return false;
            CheckNewDay();
            // Inside means over the drawn tab, or over the open panel region whose height is
            // scaled by _t (ignored when _t is 0.01 or less).
            bool inside = _tabDrawn.Contains(x, y) || (_t > 0.01 && CurrentPanelRect().Contains(x, y));
            // Clic DROIT : sur le panneau, retire la note visée ; ailleurs,
            // désigne un élément du bureau par l'inspection.
            if (Input.GetMouseButtonDown(1))
            {
                if (inside)
                {
                    foreach ((UiRect rect, Note note) in _noteRects)
                    {
                        if (rect.Contains(x, y))
                        {
                            Notes.Remove(note);
                            Flash(Lang.T("Note retirée", "Note removed"));
                            break;
                        }
                    }
                }
                else
                {
                    RightClick(x, y);
                }
            }
            // True means the pointer was consumed; a press inside goes to GameUi, which runs the
            // click handlers registered in Draw.
            if (!inside)
                return false;
            if (justDown)
                Ui.HandleClick(x, y);
            return true;
        }

        // ------------------------------------------------------------------
        //  INSPECTION CLIC DROIT
        // ------------------------------------------------------------------

        private static UiRect CurrentPanelRect()
        {
            // Content height times the animation, rounded; for example 120 × 0.5 gives a 60-high
            // rectangle at the panel's top.
            double h = Math.Round(PanelHeight() * _t);
            return new UiRect(_panel.X, _panel.Y, _panel.W, h);
        }

        /// <summary>Clic droit sur un élément du bureau : la prise du clic en
        /// attente (NotepadPick.Begin) désigne DIRECTEMENT l'élément atteint par
        /// la logique de jeu. Une note EXISTANTE se retire par clic droit sur le
        /// même élément.</summary>
        private static void RightClick(double x, double y)
        {
            Booth booth = Core.GameState.CurrentBooth;
            Inspectable target = null;
            string how = "aucun";
            try
            {
                InspectUi ui = booth?.inspectUi;
                var wasOpen = ui != null && ui.open;
                // Picking only happens with the inspection view open; End runs in finally so the
                // pick is closed even if the selection throws, and its result is the target.
                if (ui != null && wasOpen)
                {
                    NotepadPick.Begin();
                    try
                    {
                        ui.selectInspectableAt(new PointData(x, y));
                    }
                    finally
                    {
                        target = NotepadPick.End();
                    }
                    if (target != null)
                        how = "sélection interceptée";
                }
                Plugin.Logger.LogInfo($"[Bloc-notes] Clic droit en {x:0},{y:0} : inspection {(wasOpen ? "ouverte" : "fermée")}, élément {how} : {target?.factPath ?? "-"}");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"[Bloc-notes] Élément sous la souris : {ex}");
            }
            string fieldPath = target?.factPath;
            // Nothing hit, inspection closed or an error all leave no fact path, and the click
            // does nothing.
            if (string.IsNullOrEmpty(fieldPath))
                return;

            // Right-clicking an item that is already noted toggles its note off.
            int existing = Notes.FindIndex(n => n.Path == fieldPath);
            if (existing >= 0)
            {
                Notes.RemoveAt(existing);
                Flash(Lang.T("Note retirée", "Note removed"));
                return;
            }

            Note note = MakeNote(booth, fieldPath);
            if (note == null)
                return;
            // Rien d'exploitable (tampon, bouton...) : la vraie info s'écrit
            // à la main avec ÉCRIRE.
            if (note.Face == null && note.Value == "?")
            {
                Flash(Lang.T("Rien à lire ici : utilise ÉCRIRE", "Nothing to read here: use WRITE"));
                return;
            }
            if (Notes.Count >= MaxNotes)
                Notes.RemoveAt(0);
            Notes.Add(note);
            Flash(Lang.T("Noté", "Noted"));
            Plugin.Logger.LogInfo($"[Bloc-notes] {fieldPath} = « {note.Value} »{(note.Face != null ? " (photo)" : "")}");
        }

        /// <summary>Message bref affiché à côté de la languette.</summary>
        private static void Flash(string s)
        {
            _flash = s;
            // Shown for 1.2 s of real time, unaffected by time scale; a newer message replaces the
            // current one.
            _flashUntil = Time.realtimeSinceStartup + 1.2f;
        }

        // ------------------------------------------------------------------
        //  CRÉATION DE NOTE
        // ------------------------------------------------------------------

        private static Note MakeNote(Booth booth, string path)
        {
            BoothEnv env = booth?.boothEnv;
            string text = null;
            try
            {
                // Text preference order is localized text, then raw text, then the person's name
                // when the fact has one.
                FactValue fv = env?.getFactValue(path);
                if (fv != null)
                {
                    text = fv.localizedText;
                    if (string.IsNullOrEmpty(text))
                        text = fv.text;
                    if (fv.name != null)
                    {
                        string nm = null;
                        try { nm = fv.name.getFormatted("First Last"); }
                        catch (Exception) { }
                        // A formatted name that is blank or still holds the "First"/"Last"
                        // placeholder words is rebuilt from the first and last parts, joined and
                        // trimmed.
                        if (string.IsNullOrWhiteSpace(nm) || nm.Contains("First") || nm.Contains("Last"))
                            nm = (fv.name.first + " " + fv.name.last).Trim();
                        if (!string.IsNullOrEmpty(nm))
                            text = nm;
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the text keeps whatever was set before the failure, possibly
                // null.
                Plugin.Logger.LogWarning($"[Bloc-notes] Valeur de {path} : {ex.Message}");
            }

            Note note = new Note
            {
                Path = path,
                Label = LabelFor(path),
                Value = text ?? ""
            };

            // When an image is found the note shows it and its text is emptied; otherwise the text
            // note stays and a warning is logged.
            if (IsPhotoPath(path, text))
            {
                Image fullImg = PhotoFor(booth, env, path, text);
                if (fullImg != null)
                {
                    // The sprite frame covers the whole image from its origin; the size is kept on
                    // the note for layout.
                    var frame = new app.vis.Rect(null, null, null, null);
                    frame.x = 0;
                    frame.y = 0;
                    frame.w = fullImg.width;
                    frame.h = fullImg.height;
                    note.Face = new app.vis.Sprite(new PartData(fullImg, frame));
                    note.Face.layer = GameUi.Layer;
                    note.FaceW = fullImg.width;
                    note.FaceH = fullImg.height;
                    note.Value = "";
                }
                else
                {
                    Plugin.Logger.LogWarning($"[Bloc-notes] Aucune image trouvée pour {path} (valeur « {text} »).");
                }
            }

            // "?" marks a note with neither photo nor text, which RightClick refuses.
            if (note.Face == null && string.IsNullOrWhiteSpace(note.Value))
                note.Value = "?";
            return note;
        }

        private static bool IsPhotoPath(string path, string text)
        {
            // The leaf is the segment after the last slash, so "Passport/Face" has leaf "Face" and
            // counts as a photo; a "Photo/" prefix or text starting "M-" or "F-" also counts.
            string leaf = path.Contains('/') ? path.Substring(path.LastIndexOf('/') + 1) : path;
            return leaf.Contains("Face") || leaf.StartsWith("Criminal")
                || path.StartsWith("Photo/")
                || (text != null && (text.StartsWith("M-") || text.StartsWith("F-")));
        }

        /// <summary>Une photo utile, par priorité.</summary>
        private static Image PhotoFor(Booth booth, BoothEnv env, string path, string text)
        {
            // Split at the first slash: "Day/Criminal2" gives category "Day" and name "Criminal2";
            // with no slash, or a leading one, the whole path is the category and the name is
            // empty.
            int slash = path.IndexOf('/');
            string category = slash > 0 ? path.Substring(0, slash) : path;
            string name = slash > 0 ? path.Substring(slash + 1) : "";
            try
            {
                // First source: the environment image at scale 1.0, accepted only if wider than
                // 70, then fetched again at 0.5, keeping the full-size one if that returns null.
                Image img = env?.getImage(category, name, 1.0, 0, 0);
                // getImage renvoie souvent une vignette minuscule si le jeu ne
                // fournit pas l'image demandée : elle est rejetée.
                if (img != null && img.width > 70)
                {
                    // Taille réduite pour voir tout le portrait.
                    img = env.getImage(category, name, 0.5, 0, 0) ?? img;
                }
                else
                    img = null;
                // Images 2 units or smaller in either dimension are rejected as well.
                if (img != null && img.width > 2 && img.height > 2)
                    return img;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"[Bloc-notes] Image du jeu pour {path} : {ex.Message}");
            }

            Db db = booth?.env?.db;
            // Second source: "Criminal" is 8 characters, so "Criminal2" parses index 2 into the
            // day's criminals; the face is the criminal's own, else one built from the face
            // library.
            if (name.StartsWith("Criminal") && int.TryParse(name.Substring(8), out int idx))
            {
                try
                {
                    Array criminals = booth?.day?.criminals;
                    // Indexes at or past the array length give no criminal.
                    Criminal criminal = criminals != null && idx < criminals.length ? criminals.__get(idx)?.TryCast<Criminal>() : null;
                    Face face = criminal?.face ?? (db != null ? criminal?.getFace(db.faceLib) : null);
                    Image img = face?.headOnlyImage;
                    if (img != null)
                        return img;
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"[Bloc-notes] Criminel {idx} : {ex.Message}");
                }
            }
            if (text != null)
            {
                // Visage encodé (« M-25-3-2..» / « F-... ») : shape illustrée.
                if (text.StartsWith("M-") || text.StartsWith("F-"))
                {
                    try
                    {
                        // Third source: text encoding a face is parsed with a fixed seed of 1 and
                        // rendered through the face library as a head-only image.
                        FaceSpec spec = FaceSpec.fromString(new app.Rand(1), text);
                        Image f = db?.faceLib?.makeFace(spec, false)?.headOnlyImage;
                        if (f != null)
                            return f;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Logger.LogWarning($"[Bloc-notes] Visage {text} : {ex.Message}");
                    }
                }
            }
            // Null makes MakeNote keep the text note and log a warning.
            return null;
        }

        private static string LabelFor(string path)
        {
            string[] parts = path.Split('/');
            var sb = new System.Text.StringBuilder();
            // Only the last two segments are kept, joined by " · ", with a space before each
            // capital that follows a lowercase letter: "Passport/IssuingCity" becomes "Passport ·
            // Issuing City".
            for (int i = Math.Max(0, parts.Length - 2); i < parts.Length; i++)
            {
                if (sb.Length > 0)
                    sb.Append(" · ");
                string seg = parts[i];
                for (int k = 0; k < seg.Length; k++)
                {
                    if (k > 0 && char.IsUpper(seg[k]) && char.IsLower(seg[k - 1]))
                        sb.Append(' ');
                    sb.Append(seg[k]);
                }
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        //  HAUTEUR DU PANNEAU
        // ------------------------------------------------------------------

        /// <summary>Hauteur réelle du panneau (deux lignes par note).</summary>
        private static double PanelHeight()
        {
            if (_small == null)
                return 40.0;
            // Mirrors Draw's vertical layout, capped at the panel maximum; with line height 10,
            // two text notes and no typing: 18 + 10 + 22 + 22 + 18 = 90.
            double lh = _small.lineHeight;
            double h = 18.0 + lh;
            if (Notes.Count == 0)
                h += lh * 2 + 4;
            double faceMax = 0;
            foreach (Note n in Notes)
            {
                if (n.Face != null)
                    faceMax = Math.Max(faceMax, n.FaceH);
                else
                    h += lh * 2 + 2;
            }
            if (faceMax > 0)
                h += faceMax + lh + 6;
            h += lh + 8;
            if (Typing)
                h += lh + 4;
            return Math.Min(h, _panel.H);
        }

        // ------------------------------------------------------------------
        //  DESSIN
        // ------------------------------------------------------------------

        private const uint CPaper = 0xF2E4DCC4u;          // papier clair
        private const uint CInk = 0xFF3A3328u;            // texte sombre
        private const uint CDim = 0xFF7A6E5Cu;            // texte discret
        private const uint CTab = 0xF2CDBF9Fu;            // languette claire
        private const uint CTabHover = 0xFFE8DCC0u;       // languette au survol
        private const uint CRed = 0xFFB0362Cu;            // rouge X / saisie
        private const uint CLine = 0x40000000u;           // filet sep., noir translucide
        private const uint CHoverNote = 0x30000000u;      // haut de note au survol

        public static void Draw(Drawer drawer, Res res)
        {
            // Typing is polled here before any drawing, even when the notepad then turns out
            // inactive.
            PollTyping();
            if (!Active)
            {
                Ui.Skip();
                return;
            }
            // The day check runs before layout, so a new day starts with the panel closed.
            CheckNewDay();
            if (!ComputeLayout())
            {
                Ui.Skip();
                return;
            }
            if (_font == null)
                _font = Ui.GetFont("large");
            // The regular font falls back to the large one; with neither, nothing is drawn.
            if (_small == null)
                _small = Ui.GetFont("regular") ?? _font;
            if (_small == null)
            {
                Ui.Skip();
                return;
            }
            double target = _open ? 1.0 : 0.0;
            double step = Time.unscaledDeltaTime * 5f;
            // At 60 frames per second the step is about 0.083, so opening takes about 12 frames.
            _t = _t < target ? Math.Min(target, _t + step) : Math.Max(target, _t - step);

            // Begin must come before any Box, Label, Hover or OnClick call of this frame.
            Ui.Begin(drawer);
            double lh = _small.lineHeight;

            // Panneau ouvert : papier bord à bord, déroulé selon l'animation.
            if (_t > 0.01)
            {
                UiRect panelRect = CurrentPanelRect();
                double panelH = PanelHeight();
                // Travel is zero or negative while sliding and shifts content up, so the panel
                // unrolls from the bottom of its content: with height 90 and _t 0.5, travel is -45
                // and the title falls outside.
                double travel = panelRect.H - panelH;

                Ui.Box(panelRect, _small, CPaper);

                double ty = _panel.Y + travel + 16;
                double x = _panel.X + 6;
                // Lines only partly inside the animated panel are skipped, not clipped.
                void Line(double ly, string s, uint color)
                {
                    // Chaque ligne DESSINÉE reste dans le panneau animé.
                    if (ly < panelRect.Y || ly + lh > panelRect.Y + panelRect.H)
                        return;
                    Ui.Label(x, ly, s, _small, color, 0, 0);
                }

                double rx = _panel.X + _panel.W - 6;
                Line(ty, Lang.T("BLOC-NOTES", "NOTEPAD"), CInk);
                ty += lh + 2;

                if (Notes.Count == 0)
                {
                    Line(ty, Lang.T("Clic droit sur un élément (inspection)", "Right-click an item (inspect mode)"), CDim);
                    Line(ty + lh, Lang.T("ou ÉCRIRE pour taper une note.", "or WRITE to type a note."), CDim);
                    ty += lh * 2 + 4;
                }

                _noteRects.Clear();
                // Text notes are laid out first; photos follow in a second pass below them.
                foreach (Note n in Notes)
                {
                    if (n.Face != null)
                        continue;
                    UiRect rect = new UiRect(x - 2, ty, rx - x + 4, lh * 2);
                    // Hover counts only when the whole note rectangle lies inside the animated
                    // panel.
                    bool hovered = Ui.Hover(rect)
                        && rect.Y >= panelRect.Y
                        && rect.Y + rect.H <= panelRect.Y + panelRect.H;
                    if (hovered)
                    {
                        // Surlignage dans le cadre du panneau.
                        Ui.Box(rect, _small, CHoverNote);
                    }
                    Line(ty, n.Label, CDim);
                    // 14 units are kept free on the right for the delete cross.
                    Line(ty + lh, Fit(n.Value, rx - x - 14), CInk);
                    if (hovered)
                        DeleteCross(rx - 8, ty, n);
                    _noteRects.Add((rect, n));
                    ty += lh * 2 + 2;
                }

                // Photos go in one row from the left with 6-unit gaps; the first that would pass
                // the right edge ends the row and later photos are not drawn.
                double fx = x;
                double strip = 0;
                foreach (Note n in Notes)
                {
                    if (n.Face == null)
                        continue;
                    if (fx + n.FaceW > rx)
                        break;
                    double fy = ty + 2;
                    // Rendu DANS la place du panneau (le cadre borne).
                    if (fy >= panelRect.Y && fy + n.FaceH <= panelRect.Y + panelRect.H)
                    {
                        var photoRect = new UiRect(fx, fy, n.FaceW, n.FaceH);
                        drawer.add(new PointData(fx, fy), n.Face, null);
                        if (Ui.Hover(photoRect))
                        {
                            DeleteCross(fx + n.FaceW - 8, fy, n);
                        }
                        _noteRects.Add((photoRect, n));
                    }
                    // The strip height counts clipped photos too, so the lines below keep their
                    // place.
                    strip = Math.Max(strip, n.FaceH);
                    fx += n.FaceW + 6;
                }
                if (strip > 0)
                    ty += strip + 6;

                if (Typing)
                {
                    // The caret toggles twice per second.
                    bool caret = (int)(Time.realtimeSinceStartup * 2f) % 2 == 0;
                    Line(ty + 2, "> " + _typed + (caret ? "_" : ""), CRed);
                    ty += lh + 4;
                }

                // Bas du panneau : ÉCRIRE (+ VIDER s'il y a des notes).
                double buttonsY = ty + 2;
                // The buttons are drawn only when their whole line fits inside the animated panel.
                if (buttonsY + lh <= panelRect.Y + panelRect.H)
                {
                    string wr = Typing ? Lang.T("OK (ENTRÉE)", "OK (ENTER)") : Lang.T("ÉCRIRE", "WRITE");
                    double ww = Ui.Measure(wr, _small, 3);
                    var wrect = new UiRect(x, buttonsY, ww, lh);
                    bool whov = Ui.Hover(wrect);
                    Ui.Label(wrect.X, wrect.Y, wr, _small, whov ? 0xFFFFFFFFu : CInk, whov ? CInk : 0x00000000u, 3, 0);
                    // The same button starts typing, or saves when already typing.
                    Ui.OnClick(wrect, () =>
                    {
                        if (Typing) StopTyping(true);
                        else StartTyping();
                    });
                    // CLEAR appears only with notes present and no typing in progress.
                    if (Notes.Count > 0 && !Typing)
                    {
                        string cl = Lang.T("VIDER", "CLEAR");
                        double cw = Ui.Measure(cl, _small, 3);
                        var crect = new UiRect(rx - cw, buttonsY, cw, lh);
                        bool chov = Ui.Hover(crect);
                        Ui.Label(crect.X, crect.Y, cl, _small, chov ? 0xFFFFFFFFu : CRed, chov ? CRed : 0x00000000u, 3, 0);
                        Ui.OnClick(crect, () => Notes.Clear());
                    }
                }
            }

            // Languette : suit le bas du panneau ouvert.
            UiRect tabRect = _tab;
            // The tab rides the bottom edge of the animated panel, overlapping it by 1 unit.
            if (_t > 0.01)
                tabRect.Y = _panel.Y + Math.Round(PanelHeight() * _t) - 1;
            bool tabHover = Ui.Hover(tabRect);
            string label = Notes.Count > 0 ? $"NOTES {Notes.Count}" : "NOTES";
            Ui.Box(tabRect, _small, tabHover ? CTabHover : CTab);
            Ui.Label(tabRect.X, tabRect.Y + Math.Round((tabRect.H - lh) / 2), label, _small, CInk, 0, 0, 0, GameUi.Align.Center, tabRect.W);
            // Closing the panel while typing discards the typed text.
            Ui.OnClick(tabRect, () =>
            {
                _open = !_open;
                if (!_open && Typing)
                    StopTyping(false);
            });
            // Stored for HandlePointer's hit test on the next pointer event.
            _tabDrawn = tabRect;

            // The flash message sits just right of the tab until its time runs out.
            if (_flash != null && Time.realtimeSinceStartup < _flashUntil)
                Ui.Label(tabRect.X + tabRect.W + 4, tabRect.Y, _flash, _small, CInk, CTab, 2, 0);
        }

        private static void DeleteCross(double cx, double cy, Note n)
        {
            Ui.Label(cx, cy, "X", _small, uint.MaxValue, CRed, 1, 0);
            // The click area is 12 wide and one line plus 2 tall, offset slightly up and left of
            // the X; it removes that exact note object.
            Ui.OnClick(new UiRect(cx - 2, cy - 1, 12, _small.lineHeight + 2), () => Notes.Remove(n));
        }

        private static string Fit(string s, double maxW)
        {
            if (string.IsNullOrEmpty(s) || _small == null)
                return s;
            if (Ui.Measure(s, _small, 0) <= maxW)
                return s;
            // Characters are trimmed until the text plus ".." fits, always keeping at least one;
            // null or empty text comes back unchanged.
            while (s.Length > 1 && Ui.Measure(s + "..", _small, 0) > maxW)
                s = s.Substring(0, s.Length - 1);
            return s + "..";
        }

        /// <summary>
        /// A text note has Face null; a photo note carries the sprite, its size and an empty Value.
        /// </summary>
        private sealed class Note
        {
            public string Path;
            public string Label;
            public string Value;
            public app.vis.Sprite Face;
            public double FaceW;
            public double FaceH;
        }
    }
}
