/*
 * Adds an in-game settings panel and extra upgrade slots on the evening budget screen. Both are
 * drawn with the game's own drawer through the GameUi helper. ModMenu flips Visible on the
 * configured menu key, or on a typed ² unless the notepad is typing or Caps Lock was just used.
 * Each frame it lays its rows out top to bottom by moving a shared _y cursor, and its buttons
 * write straight into ModConfig entries. Drawing registers click actions with Ui.OnClick, and the
 * HandlePointer methods pass presses to Ui.HandleClick. NightShop builds its slots from the budget
 * entity that the Harmony postfix records, and it stays active only while that entity keeps being
 * drawn.
 */
using app.ent;
using app.vis;
using BepInEx.Configuration;
using HarmonyLib;
using PapersPleasePlus.Core;
using PapersPleasePlus.Gameplay;
using PapersPleasePlus.Triche;
using play;
using play.night.ent;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using Input = UnityEngine.Input;

namespace PapersPleasePlus.Interface;

// Panneau de réglages ouvert en pleine partie. La touche de menu bascule
// son affichage ; les cases à cocher modifient directement la configuration.
public class ModMenu : MonoBehaviour
{
    /// <summary>
    /// Flipped only by PollKey; while false, DrawGame calls Ui.Skip and HandlePointer reports the
    /// pointer as not over the panel.
    /// </summary>
    public static bool Visible;
    private static bool _loggedUpdate;
    private static bool _loggedDraw;
    /// <summary>
    /// Set when a draw throws, and nothing shown here clears it, so after one failure the panel
    /// stays hidden for the rest of the session.
    /// </summary>
    private static bool _broken;
    /// <summary>
    /// X and Y stay at 6,6, but Draw sets W to PanelW and recomputes H each frame, so the starting
    /// 280x60 only matters for hit-testing before the first draw.
    /// </summary>
    public static UiRect PanelRect = new UiRect(6, 6, 280, 60);

    // Couleurs (ARGB 32 bits).
    private const uint CPanel = 0xF01C1A17;   // fond sombre, légèrement translucide
    private const uint CHeader = 0xFF2B2723;
    private const uint CButton = 0xFF3A352E;
    private const uint CHover = 0xFF5A5348;
    private const uint CRed = 0xFFB0362C;
    private const uint CInk = 0xFFD9D0BC;
    private const uint CDim = 0xFF9A9282;
    private const uint CWhite = 0xFFFFFFFF;

    private static readonly GameUi Ui = new GameUi();
    /// <summary>
    /// PollKey can run more than once per frame from different callers; remembering the toggle
    /// frame stops a second call from flipping Visible straight back.
    /// </summary>
    private static int _lastToggleFrame = -1;
    private const int VK_CAPITAL = 20;
    /// <summary>
    /// -1 means no reading yet, so the first reading only sets a baseline and does not count as a
    /// change.
    /// </summary>
    private static int _capsToggle = -1;
    /// <summary>
    /// Starts far in the past so the 30-frame window in CapsLockRecentlyUsed is closed at startup.
    /// </summary>
    private static int _capsChangedFrame = -1000;
    /// <summary>
    /// Set by any exception from the user32 calls; after that, neither Caps Lock helper calls the
    /// Windows API again.
    /// </summary>
    private static bool _capsApiBroken;

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int vk);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    public ModMenu(nint ptr) : base(ptr) { }

    // Mémorise l'image où l'état de bascule de Caps Lock a changé.
    private static void TrackCapsLock()
    {
        if (_capsApiBroken)
            return;
        try
        {
            // The low bit of GetKeyState is the Caps Lock on/off toggle state, not whether the key
            // is held.
            int toggle = GetKeyState(VK_CAPITAL) & 1;
            if (_capsToggle != -1 && toggle != _capsToggle)
                _capsChangedFrame = Time.frameCount;
            _capsToggle = toggle;
        }
        catch (Exception)
        {
            _capsApiBroken = true;
        }
    }

    /// <summary>
    /// True if Unity sees Caps Lock held, if the async key state's high bit shows it held, or if
    /// its toggle changed less than 30 frames ago.
    /// </summary>
    private static bool CapsLockRecentlyUsed()
    {
        try
        {
            if (Input.GetKey(KeyCode.CapsLock))
                return true;
        }
        catch (Exception) { }

        if (!_capsApiBroken)
        {
            try
            {
                if ((GetAsyncKeyState(VK_CAPITAL) & 0x8000) != 0)
                    return true;
            }
            catch (Exception)
            {
                _capsApiBroken = true;
            }
        }
        // Example: toggle changed at frame 500; at frame 529 the difference is 29 < 30, so true;
        // at frame 530 it is false.
        return Time.frameCount - _capsChangedFrame < 30;
    }

    // Vérifie la touche de menu ; source nomme l'appelant pour le journal.
    public static void PollKey(string source)
    {
        TrackCapsLock();
        // Once the panel has toggled this frame, later calls in the same frame return at once.
        if (Time.frameCount == _lastToggleFrame)
            return;

        // Tant qu'un texte tape quelque chose sur l'ordinateur du jeu, la touche ²
        // doit écrire un ², pas cacher le panneau.
        if (Notepad.Typing)
            return;
        try
        {
            var toggleKey = ModConfig.ToucheMenu.Value;
            // Setting the key to KeyCode.None turns off only this path; a typed ² still toggles
            // below.
            bool pressed = toggleKey != KeyCode.None && Input.GetKeyDown(toggleKey);
            if (!pressed)
            {
                // inputString holds the characters typed this frame, so the ² is caught as text,
                // whatever KeyCode the config holds.
                string typed = Input.inputString;
                pressed = typed != null && typed.IndexOf('²') >= 0;
                // Un ² arrivé juste après Caps Lock ne bascule pas le panneau.
                if (pressed && CapsLockRecentlyUsed())
                    pressed = false;
            }
            if (!pressed)
                return;

            _lastToggleFrame = Time.frameCount;
            Visible = !Visible;
            Plugin.Logger.LogInfo($"[Interface] Panneau {(Visible ? "ouvert" : "fermé")} (via {source}).");
        }
        catch (Exception ex)
        {
            // A failure only logs, and Visible keeps its value.
            Plugin.Logger.LogWarning($"[Interface] Lecture de la touche impossible ({source}) : {ex.Message}");
        }
    }

    private void Update()
    {
        // Logs once that Update runs, then polls the key every frame.
        if (!_loggedUpdate)
        {
            _loggedUpdate = true;
            Plugin.Logger.LogInfo("[Interface] Update actif.");
        }
        PollKey("Update");
    }

    // Clics et molette sur le panneau : renvoie vrai si le pointeur est dessus.
    public static bool HandlePointer(double x, double y, bool justDown)
    {
        // The position is stored before the visibility check, so the Ui always has the latest
        // pointer even while the panel is hidden.
        Ui.MouseX = x;
        Ui.MouseY = y;
        if (!Visible || !PanelRect.Contains(x, y))
            return false;

        // The wheel is read only while the pointer is over the visible panel.
        float wheel = ReadWheel();
        if (wheel != 0f)
            _scroll -= wheel * 40.0;   // molette pour descendre, comme sur une liste

        if (justDown)
            Ui.HandleClick(x, y);
        return true;
    }

    /// <summary>
    /// Once both ways of reading the wheel have failed, ReadWheel returns 0 and never tries them
    /// again.
    /// </summary>
    private static bool _wheelBroken;

    // Lit la molette par mouseScrollDelta, sinon par l'axe « Mouse ScrollWheel ».
    // Si aucun ne marche, le panneau reste défilable à la barre.
    private static float ReadWheel()
    {
        if (_wheelBroken)
            return 0f;
        try
        {
            return Input.mouseScrollDelta.y;
        }
        catch (Exception)
        {
            try
            {
                // Used only when mouseScrollDelta throws.
                return Input.GetAxis("Mouse ScrollWheel") * 10f;
            }
            catch (Exception ex)
            {
                _wheelBroken = true;
                Plugin.Logger.LogWarning($"[Interface] Molette illisible ({ex.Message}) : utilise la barre de défilement.");
                return 0f;
            }
        }
    }

    // Hauteur de dessin du bureau (Layout.kDesktopPixelHeight), 320 à défaut.
    private static double ScreenHeight()
    {
        try
        {
            int h = Layout.kDesktopPixelHeight;
            // Heights of 100 or less are replaced by 320, as is any exception.
            return h > 100 ? h : 320;
        }
        catch (Exception)
        {
            return 320;
        }
    }

    // ------------------------------------------------------------------
    // Dessin : cadre, titre et lignes, avec les polices du jeu.
    // Panneau plus court que l'écran : il défile à la molette.
    // ------------------------------------------------------------------
    public static void DrawGame(Drawer drawer, Res res)
    {
        if (!Visible || _broken)
        {
            // Ui.Skip is called instead of Ui.Begin on frames with nothing to draw.
            Ui.Skip();
            return;
        }

        try
        {
            if (!_loggedDraw)
            {
                _loggedDraw = true;
                Plugin.Logger.LogInfo("[Interface] Dessin via le moteur du jeu actif.");
            }
            if (res != null)
                _res = res;

            Ui.Begin(drawer);
            Draw();
        }
        catch (Exception ex)
        {
            // Any exception during drawing turns the panel off for good and logs the full
            // exception.
            _broken = true;
            Plugin.Logger.LogError($"[Interface] Le panneau ne peut pas s'afficher : {ex}");
        }
    }

    private static Res _res;
    private static Font _font;
    private static Font _title;
    private static double _y;
    private static double _lh;
    private const double PanelW = 300;
    private const double Pad = 10;
    private const double Indent = 18;
    private const double Gap = 4;
    private const double ValueW = 40;

    /// <summary>
    /// With PanelRect.X = 6 and W = 300, Left is 16 and Right is 296.
    /// </summary>
    private static double Left => PanelRect.X + Pad;
    private static double Right => PanelRect.X + PanelRect.W - Pad;
    private static double RowH => _lh + 7;
    // Décalage vertical du contenu dans le panneau (molette/barre de défilement).
    // Plafonné à ce qui dépasse réellement ; le plafond est calculé pendant le dessin.
    private static double _scroll;
    /// <summary>
    /// Filled in at the end of each Draw, so the clamp at the start of the next Draw uses the
    /// previous frame's value; it is 0 before the first draw, which pins _scroll to 0.
    /// </summary>
    private static double _maxScroll;

    private static void Draw()
    {
        // Fonts are cached once found. The title falls back to the body font, and without a
        // "large" font nothing is drawn and the lookup is retried next frame.
        if (_font == null)
            _font = Ui.GetFont("large");
        if (_title == null)
            _title = Ui.GetFont("title_tall") ?? _font;
        if (_font == null)
            return;

        _lh = _font.lineHeight;
        PanelRect.W = PanelW;
        var panel = PanelRect;
        Ui.Box(panel, _font, CPanel);

        // Example: a title line height of 20 and a body line height of 14 give a header 30 tall.
        double headerH = Math.Max(_title.lineHeight, _lh) + Pad;
        Ui.Box(new UiRect(panel.X, panel.Y, panel.W, headerH), _font, CHeader);
        Ui.Label(Left, panel.Y + 5, "PAPERS PLEASE PLUS", _title, CRed, 0, 0, 0, GameUi.Align.Left);
        // The close hint is right-aligned and moved down by half the difference in line heights,
        // (20 - 14) / 2 = 3, to sit level with the title.
        Ui.Label(Right, panel.Y + 5 + (_title.lineHeight - _lh) / 2,
            Lang.T(ModConfig.ToucheMenu.Value + " : FERMER", ModConfig.ToucheMenu.Value + ": CLOSE"),
            _font, CDim, 0, 0, 0, GameUi.Align.Right);

        // Hauteur maximale du panneau (un peu de marge bas) et zone visible sous l'en-tête.
        double maxH = Math.Max(headerH + ValueW, ScreenHeight() - panel.Y - 6);
        // maxH is at least the header plus 40 even on a short screen; with a height of 320 and Y =
        // 6 it is 308.
        double viewTop = panel.Y + headerH;
        double viewBottom = panel.Y + maxH;
        _scroll = Math.Max(0, Math.Min(_scroll, _maxScroll));
        // Rows drawn between the clip lines are visible; the +2 and -3 keep them just inside the
        // header and the bottom edge.
        Ui.ClipTop = viewTop + 2;
        Ui.ClipBottom = viewBottom - 3;
        // Every row helper draws at _y and then moves it down; starting 8 below the header, less
        // the scroll, moves all rows up together.
        _y = viewTop + 8 - _scroll;

        Section(Lang.T("TRICHE", "CHEATS"));
        Toggle(ModConfig.FamilleJamaisMalade, Lang.T("Famille jamais malade", "Family never sick"));
        // The option at index i is cast to CitationMode, so the order of these labels must match
        // the enum's values.
        Choice("Citations", (int)ModConfig.ModeCitations.Value,
            new[] { Lang.T("Normal", "Normal"), Lang.T("Sans amende", "No fine"), Lang.T("Aucune", "None") },
            i => ModConfig.ModeCitations.Value = (CitationMode)i);
        Note(ModConfig.ModeCitations.Value switch
        {
            CitationMode.SansAmende => Lang.T("Imprimées et comptées, mais gratuites.", "Printed and counted, but free."),
            CitationMode.Aucune => Lang.T("Retirées du bureau et jamais comptées.", "Removed from the desk, never counted."),
            _ => Lang.T("Comme dans le jeu d'origine.", "As in the original game."),
        });
        // En mode « Aucune », un bouton efface les citations déjà comptées.
        if (ModConfig.ModeCitations.Value == CitationMode.Aucune)
        {
            // The clear button appears only when the counter is above zero.
            int printed = GameState.CitationCounter();
            if (printed > 0)
                WideButton(Lang.T(
                    $"Effacer les {printed} citations déjà comptées",
                    $"Clear the {printed} citations already counted"),
                    GameState.ResetCitationCounter);
        }
        Toggle(ModConfig.JournalCitations, Lang.T("Journal des citations", "Citation journal"));
        Note(Lang.T("BepInEx/PapersPleasePlus-journal.log", "BepInEx/PapersPleasePlus-journal.log"));

        Toggle(ModConfig.GelHorlogeInspection, Lang.T("Gel de l'horloge à l'inspection", "Freeze clock while inspecting"));
        if (ModConfig.GelHorlogeInspection.Value)
        {
            float slow = ModConfig.VitesseHorlogeInspection.Value;
            // Maps the stored speed to the nearest option: 0.01 or less is Stop, up to 0.3 is
            // x0.25, anything more is x0.5. A stored 0.4 therefore shows as x0.5, and choosing it
            // writes 0.5.
            int current = slow <= 0.01f ? 0 : slow <= 0.3f ? 1 : 2;
            Choice(Lang.T("Vitesse", "Speed"), current,
                new[] { Lang.T("Arrêt", "Stop"), Lang.T("x0,25", "x0.25"), Lang.T("x0,5", "x0.5") },
                i => ModConfig.VitesseHorlogeInspection.Value = i == 1 ? 0.25f : i == 0 ? 0f : 0.5f,
                Indent);
        }

        // Steps of 1 between 0 and 200, with 0 shown as "none".
        Stepper(Lang.T("Limite d'entrants", "Entrant limit"), ModConfig.LimiteEntrants, 1, 0, 200,
            v => v == 0 ? Lang.T("aucune", "none") : v.ToString());
        DayStatus();

        Section("GAMEPLAY");
        Toggle(ModConfig.AmeliorationsAToutMoment, Lang.T("Améliorations à tout moment", "Upgrades at any time"));
        if (ModConfig.AmeliorationsAToutMoment.Value)
        {
            // Each upgrade price moves in steps of 5 between 0 and 500 credits.
            Stepper(Lang.T("Inspection", "Inspect"), ModConfig.PrixInspection, 5, 0, 500, v => $"{v} cr");
            Stepper(Lang.T("Tampons", "Stamps"), ModConfig.PrixTampons, 5, 0, 500, v => $"{v} cr");
            Stepper(Lang.T("Règlement", "Rulebook"), ModConfig.PrixReglement, 5, 0, 500, v => $"{v} cr");
            Stepper(Lang.T("Double-clic", "Double-click"), ModConfig.PrixDoubleClic, 5, 0, 500, v => $"{v} cr");
            Stepper(Lang.T("Bloc-notes", "Notepad"), ModConfig.PrixBlocNotes, 5, 0, 500, v => $"{v} cr");
        }
        Toggle(ModConfig.HistoireJorji, Lang.T("Histoire : le pacte de Jorji", "Story: Jorji's pact"));
        Note(Lang.T("Pris en compte au prochain lancement.", "Applies on next game launch."));

        _y += 6;
        // Clipping is lifted before the scrollbar so the bar itself is never cut.
        Ui.NoClip();
        // Adding _scroll back gives a height that does not depend on scrolling. Example: _y = 400,
        // _scroll = 50, viewTop = 36 gives contentH = 414. With viewH = 278, _maxScroll is 136 and
        // the panel is 308 tall.
        double contentH = _y + _scroll - viewTop;           // hauteur réelle du contenu
        double viewH = maxH - headerH;
        _maxScroll = Math.Max(0, contentH - viewH);
        PanelRect.H = headerH + Math.Min(contentH, viewH);

        // The bar is drawn only when content overflows, which also keeps _maxScroll above zero for
        // the division in ScrollBar.
        if (_maxScroll > 0)
            ScrollBar(viewTop, viewH, contentH);
    }

    // Barre de défilement à droite du panneau.
    private static void ScrollBar(double top, double viewH, double contentH)
    {
        // The track is 5 wide and 7 in from the panel's right edge, inset 3 at top and bottom.
        var track = new UiRect(PanelRect.X + PanelRect.W - 7, top + 3, 5, viewH - 6);
        // The thumb is sized by the visible share of the content, but never shorter than a line.
        // Example: a track of 272 with 278 of 414 visible gives round(182.6) = 183.
        double thumbH = Math.Max(_lh, Math.Round(track.H * viewH / contentH));
        // Moves the thumb down the free part of the track in proportion to _scroll / _maxScroll.
        double thumbY = track.Y + Math.Round((track.H - thumbH) * _scroll / _maxScroll);

        Ui.Box(track, _font, CButton);
        Ui.Box(new UiRect(track.X, thumbY, track.W, thumbH), _font, Ui.Hover(track) ? CRed : CDim);

        // Cliquer sur la piste amène le contenu à cet endroit.
        var grab = new UiRect(track.X - 3, track.Y, track.W + 6, track.H);
        Ui.OnClick(grab, () =>
        {
            // Centres the thumb on the pointer. The ratio is clamped to 0..1, and Math.Max(1, …)
            // avoids dividing by zero when the thumb fills the track.
            double ratio = (Ui.MouseY - track.Y - thumbH / 2) / Math.Max(1, track.H - thumbH);
            _scroll = Math.Max(0, Math.Min(1, ratio)) * _maxScroll;
        });
    }

    // ------------------------------------------------------------------
    // Avancement du jour en cours, pour décider quand terminer la journée.
    private static void DayStatus()
    {
        // A null result means there is no day in progress, and the whole block is left out.
        var progress = GameState.DayProgress();
        if (!progress.HasValue)
            return;
        var (served, minimum) = progress.Value;
        Separator();
        // The count turns from dim to ink once the minimum is reached.
        Pair(Lang.T("Entrants", "Entrants"), $"{served} / {minimum} min.", served >= minimum ? CInk : CDim);
        string clock = !ModConfig.GelHorlogeInspection.Value ? Lang.T("normale", "normal")
            : Horloge.Frozen ? Lang.T("GELÉE", "FROZEN") : Lang.T("en marche", "running");
        Pair(Lang.T("Horloge", "Clock"), clock, Horloge.Frozen ? CRed : CInk);
        // The label has three states: cancel a scheduled end, schedule one while still short of
        // the minimum, or end now. The last argument highlights the button while an end is
        // requested.
        WideButton(GameState.EndDayRequested ? Lang.T("Fin programmée - annuler", "End scheduled - cancel")
            : served < minimum ? Lang.T("Programmer la fin de journée", "Schedule end of day")
            : Lang.T("Terminer la journée", "End the day"),
            GameState.ToggleEndDay, GameState.EndDayRequested);
    }

    private static void Section(string title)
    {
        _y += Gap;
        Ui.Label(Left, _y, title, _font, CRed, 0, 0, 0, GameUi.Align.Left);
        _y += _lh + 6;
    }

    private static void Separator() => _y += Gap;

    private static void Note(string text)
    {
        // Notes sit 2 above the cursor and take one unit less than a row, so they hug the row
        // above them.
        Ui.Label(Left + Indent, _y - 2, text, _font, CDim, 0, 0, 0, GameUi.Align.Left);
        _y += RowH - 1;
    }

    // Ligne « libellé : valeur », pour l'avancement du jour.
    private static void Pair(string label, string value, uint valueColor)
    {
        Ui.Label(Left + Indent, _y, label, _font, CInk, 0, 0, 0, GameUi.Align.Left);
        Ui.Label(Right, _y, value, _font, valueColor, 0, 0, 0, GameUi.Align.Right);
        // Pair rows are 2 shorter than a full row, so the day-status lines stay compact.
        _y += RowH - 2;
    }

    /// <summary>
    /// A No/Yes choice where Yes is index 1. The indent of 0 lines toggles up with the section
    /// titles.
    /// </summary>
    private static void Toggle(ConfigEntry<bool> entry, string title)
    {
        Choice(title, entry.Value ? 1 : 0,
            new[] { Lang.T("Non", "No"), Lang.T("Oui", "Yes") },
            i => entry.Value = i == 1, 0);
    }

    /// <summary>
    /// Width is the larger of minW and the text width. The box starts 1 above y and is two units
    /// taller than a line. On wins over hover for the colour, and the rectangle is returned so
    /// callers can place the next button.
    /// </summary>
    private static UiRect ButtonAt(double x, double y, string text, Action action, bool on, double minW = 0)
    {
        double w = Math.Max(minW, Ui.Measure(text, _font));
        var r = new UiRect(x, y - 1, w, _lh + 2);
        bool hot = Ui.Hover(r);
        uint color = on ? CRed : hot ? CHover : CButton;
        Ui.Box(r, _font, color);
        Ui.Label(x, y, text, _font, on || hot ? CWhite : CInk, 0, 0, 0, GameUi.Align.Center, w);
        Ui.OnClick(r, action);
        return r;
    }

    // Bouton large, pour les actions hors options.
    private static void WideButton(string text, Action action, bool on = false)
    {
        _y += 1;
        // minW stretches the button from the indented left edge to Right.
        ButtonAt(Left + Indent, _y, text, action, on, Right - Left - Indent);
        _y += RowH + 2;
    }

    // Une ligne « libellé ... [ Non ] [ Oui ] ».
    private static void Choice(string label, int current, string[] options, Action<int> set, double indent = Indent)
    {
        Ui.Label(Left + indent, _y, label, _font, CInk, 0, 0, 0, GameUi.Align.Left);
        double total = 0;
        foreach (var o in options)
            total += Ui.Measure(o, _font) + 4;
        double x = Right - total + 4;
        for (int i = 0; i < options.Length; i++)
        {
            // The for variable is shared by all iterations, so each click action needs its own
            // copy of the index.
            int index = i;
            // Clicking the option already chosen does nothing.
            var b = ButtonAt(x, _y, options[i], () => { if (index != current) set(index); }, i == current);
            x += b.W + Gap;
        }
        _y += RowH + 1;
    }

    // Une ligne « libellé ... [ - ] 12 [ + ] », réglée entre min et max.
    private static void Stepper(string label, ConfigEntry<int> entry, int step, int min, int max, Func<int, string> format)
    {
        Ui.Label(Left + Indent, _y, label, _font, CInk, 0, 0, 0, GameUi.Align.Left);
        double plusW = Ui.Measure("+", _font), minusW = Ui.Measure("-", _font);
        // Laid out from the right: [+] ends at Right, then a 40-wide value box, then [-], each
        // separated by Gap.
        double plusX = Right - plusW;
        double valueX = plusX - Gap - ValueW;
        // Clamped, so with step 5, min 0 and value 3, minus gives 0.
        ButtonAt(valueX - Gap - minusW, _y, "-", () => entry.Value = Math.Max(min, entry.Value - step), false);
        Ui.Label(valueX, _y, format(entry.Value), _font, CInk, 0, 0, 0, GameUi.Align.Center, ValueW);
        ButtonAt(plusX, _y, "+", () => entry.Value = Math.Min(max, entry.Value + step), false);
        _y += RowH + 1;
    }
}

// Cases d'améliorations supplémentaires sur l'écran du budget du soir.
internal static class NightShop
{
    // Budget du soir en cours, pour connaître son numéro et l'argent disponible.
    public static BudgetEnt CurrentBudget;
    /// <summary>
    /// Starts far in the past so Active is false until the budget has been drawn.
    /// </summary>
    public static int LastBudgetFrame = -1000;
    /// <summary>
    /// The native pointer of the last budget seen; a different one means another evening has begun.
    /// </summary>
    private static IntPtr _budgetPtr = IntPtr.Zero;

    // Améliorations cochées pour ce soir, par tag.
    public static readonly HashSet<string> Selected = new HashSet<string>();

    /// <summary>
    /// Sums prices for the current night over offers in AllOffers whose tag is selected; a selected
    /// tag matching no offer adds nothing.
    /// </summary>
    public static int SelectedCost()
    {
        int night = Night;
        int cost = 0;
        foreach (var o in Ameliorations.AllOffers)
            if (Selected.Contains(o.Tag))
                cost += Ameliorations.PriceFor(o, night);
        return cost;
    }

    private static play.night.Family Family => CurrentBudget?.family;
    /// <summary>
    /// 0 when there is no budget, family or day summary.
    /// </summary>
    private static int Night => Family?.daySummary?.id ?? 0;

    private static int BudgetLeft()
    {
        // Reads 0 when anything on the chain is null or throws.
        try { return Family?.budget?.total ?? 0; } catch (Exception) { return 0; }
    }

    private static readonly GameUi Ui = new GameUi();
    private static readonly List<Slot> _slots = new List<Slot>();
    public static bool HaveLayout;           // position des cases repérée au moins une fois
    public static bool SizeFromGame;         // taille mesurée en lisant l'image du jeu
    /// <summary>
    /// Slot i is placed at the budget origin plus (PosX + i*StepX, PosY + i*StepY), with size SlotW
    /// x SlotH.
    /// </summary>
    public static double PosX, PosY, StepX, StepY, SlotW, SlotH;
    private static double _bottom;            // bas de la planche du soir (cases existantes + ajouts)
    private static bool _sizeLogged;
    private static string _message;
    private static float _messageUntil;
    private const uint COwned = 0xFF4E6A4E;
    private const uint CSlot = 0xE02B2723;
    private const uint CHover = 0xF05A5348;
    private const uint CRed = 0xFFB0362C, CInk = 0xFFD9D0BC, CDim = 0xFF9A9282, CWhite = 0xFFFFFFFF;

    private static Font _font, _small;

    /// <summary>
    /// True only while upgrades at any time are on, a layout is known and the budget was drawn
    /// within the last 3 frames; if it was last drawn at frame 100, this holds through frame 102.
    /// </summary>
    public static bool Active =>
        ModConfig.AmeliorationsAToutMoment.Value && HaveLayout
        && CurrentBudget != null && Time.frameCount - LastBudgetFrame < 3;

    // Calcul des cases : celles du jeu (kValidUpgradesDesktop), puis les ajouts du mod.
    private static void ComputeSlots()
    {
        // Rebuilt on every Draw, because the budget's position and owned upgrades can change.
        _slots.Clear();
        _bottom = 0;
        var ss = Family?.storyState;
        var provided = StoryState.kValidUpgradesDesktop;
        if (ss == null || provided == null)
            return;
        var origin = CurrentBudget.worldPos();

        for (int i = 0; i < provided.length; i++)
        {
            // _bottom grows for every game index, including skipped ones, so mod slots and the
            // total always land below the game's own slots.
            _bottom = Math.Max(_bottom, origin.y + PosY + i * StepY + SlotH);
            var up = provided.__get(i)?.TryCast<Upgrade>();
            if (up == null)
                continue;
            var offer = Ameliorations.Find(up);
            // Game upgrades get a slot only when the mod knows them, they are not owned and the
            // first allowed night is reached; owned ones vanish instead of showing as owned.
            if (offer == null || ss.hasUpgrade(up) || Night < ModConfig.AmeliorationsPremierSoir.Value)
                continue;                 // inconnue du mod, déjà achetée, ou trop tôt
            _slots.Add(new Slot
            {
                Offer = offer,
                Rect = new UiRect(origin.x + PosX + i * StepX, origin.y + PosY + i * StepY, SlotW, SlotH),
            });
        }

        if (Night < ModConfig.AmeliorationsPremierSoir.Value)
            return;                       // avant le premier soir, aucun ajout de mod

        // Mod offers carry on the same grid after the game's entries; with 5 game upgrades the
        // first mod offer uses index 5. Unlike game upgrades, owned mod offers still show, marked
        // Owned.
        int added = provided.length;
        foreach (var offer in Ameliorations.ModOffers)
        {
            var r = new UiRect(origin.x + PosX + added * StepX, origin.y + PosY + added * StepY, SlotW, SlotH);
            _slots.Add(new Slot { Offer = offer, Rect = r, Owned = offer.Owned(ss) });
            _bottom = Math.Max(_bottom, r.Y + r.H);
            added++;
        }
    }

    // Case affichée : amélioration, rectangle à l'écran, déjà possédée ou non.
    private struct Slot
    {
        public Ameliorations.Offer Offer;
        public UiRect Rect;
        public bool Owned;
    }

    private static void ReadSlotSizeFromImage(Res res)
    {
        // Runs until a size is read once. A missing image or an exception leaves SizeFromGame
        // false, so it is tried again on the next draw.
        if (SizeFromGame || res == null)
            return;
        try
        {
            var image = res.getImage("assets/Upgrades.png");
            if (image == null || image.width <= 0 || image.height <= 0)
                return;
            // Image en largeur : cinq icônes côte à côte ; en hauteur : empilées.
            if (image.width >= image.height)
            { SlotW = image.width / 5.0; SlotH = image.height; }
            else
            { SlotW = image.width; SlotH = image.height / 5.0; }
            SizeFromGame = true;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"[Améliorations] Image des icônes : {ex.Message}");
        }
    }

    // Coche ou décoche une amélioration ; refuse si l'argent du soir ne suffit pas.
    private static void Toggle(Ameliorations.Offer offer, int night)
    {
        // Remove returns true if the tag was checked, so unchecking needs no money check.
        if (Selected.Remove(offer.Tag))
            return;
        int price = Ameliorations.PriceFor(offer, night);
        // Example: budget 50, already checked 30 and price 25 gives -5, so the check is refused
        // and the message shows for 2 seconds.
        if (BudgetLeft() - SelectedCost() - price < 0)
        {
            _message = Lang.T("Pas assez d'argent", "Not enough money");
            // Real time, so the message expires even when game time is slowed or frozen.
            _messageUntil = Time.realtimeSinceStartup + 2f;
            return;
        }
        Selected.Add(offer.Tag);
    }

    // Cases du mod dessinées sur la planche du soir, puis le total coché et le message.
    public static void Draw(Drawer drawer, Res res)
    {
        if (!Active)
        {
            Ui.Skip();
            return;
        }
        // Un budget jamais vu ouvre un nouveau soir : les coches d'un autre soir sont oubliées.
        if (CurrentBudget.Pointer != _budgetPtr)
        {
            _budgetPtr = CurrentBudget.Pointer;
            Selected.Clear();
        }

        // The size must be read before ComputeSlots, which builds slot rectangles from SlotW and
        // SlotH.
        ReadSlotSizeFromImage(res);
        ComputeSlots();
        if (!_sizeLogged)
        {
            _sizeLogged = true;
            Plugin.Logger.LogInfo($"[Améliorations] Cases du soir : {SlotW}x{SlotH} ({(SizeFromGame ? "jeu" : "repli")}).");
        }

        if (_font == null)
            _font = Ui.GetFont("large");
        if (_small == null)
            _small = Ui.GetFont("regular") ?? _font;
        if (_small == null)
        {
            Ui.Skip();
            return;
        }

        Ui.Begin(drawer);
        int night = Night;
        double lh = _small.lineHeight;
        foreach (var s in _slots)
        {
            var r = s.Rect;
            Ui.Box(r, _small, s.Owned ? COwned : Ui.Hover(r) ? CHover : CSlot);
            // A 12-unit checkbox sits at the slot's top left, and the texts start 20 in to clear
            // it.
            Ui.Check(r.X + 4, r.Y + 4, 12, Selected.Contains(s.Offer.Tag), CInk, CRed, CSlot);
            Ui.Label(r.X + 20, r.Y + 3, s.Offer.ShortText, _small, s.Owned ? CDim : CWhite);
            // The price depends on the night, so it is recomputed every frame.
            Ui.Label(r.X + 20, r.Y + 3 + lh, $"{Ameliorations.PriceFor(s.Offer, night)} cr", _small, CInk);
            // Owned slots take no click, as in HandlePointer.
            if (!s.Owned)
            {
                var offer = s.Offer;
                Ui.OnClick(r, () => Toggle(offer, night));
            }
        }

        // Sous la planche : total des cases cochées, puis le message bref.
        var big = _font ?? _small;
        // The total lines up with the first slot column, 4 below the lowest slot.
        double x = CurrentBudget.worldPos().x + PosX;
        double y = _bottom + 4;
        if (Selected.Count > 0)
        {
            int cost = SelectedCost();
            Ui.Label(x, y, Lang.T($"Améliorations : {cost} crédits", $"Upgrades: {cost} credits"), big, CInk, CSlot, 2, 1);
            y += big.lineHeight + 4;
        }
        // _message is never cleared; only the time check hides it.
        if (_message != null && Time.realtimeSinceStartup < _messageUntil)
            Ui.Label(x, y, _message, big, CWhite, CRed, 2, 1);
    }

    /// <summary>
    /// Uses the slots from the last Draw. It claims the pointer only over slots not owned, and
    /// presses on those go to Ui.HandleClick.
    /// </summary>
    public static bool HandlePointer(double x, double y, bool justDown)
    {
        Ui.MouseX = x; Ui.MouseY = y;
        if (!Active)
            return false;
        foreach (var s in _slots)
        {
            if (s.Owned)
                continue;
            if (s.Rect.Contains(x, y))
            {
                if (justDown)
                    Ui.HandleClick(x, y);
                return true;
            }
        }
        return false;
    }
}

// Mémorise le budget affiché et l'image de son dernier dessin.
[HarmonyPatch(typeof(play.night.ent.BudgetEnt), "draw")]
internal static class BudgetEntDrawPatch
{
    /// <summary>
    /// Runs after each game draw of the budget, so NightShop.Active stays true only while the game
    /// keeps drawing this screen.
    /// </summary>
    private static void Postfix(BudgetEnt __instance)
    {
        NightShop.CurrentBudget = __instance;
        NightShop.LastBudgetFrame = Time.frameCount;
    }
}
