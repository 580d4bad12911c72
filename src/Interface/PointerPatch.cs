using HarmonyLib;
using app.ent;
using app.vis;
using BepInEx;

namespace PapersPleasePlus.Interface
{
    // Après la lecture des entrées par le jeu, le menu, le bloc-notes puis la boutique
    // de nuit reçoivent le pointeur. Un clic pris par l'un d'eux est masqué au jeu
    // jusqu'au relâchement du bouton.
    [HarmonyPatch(typeof(Input), "update")]
    internal static class InputBlockPatch
    {
        private static bool _logged;
        private static bool _blocking; // Le bouton reste avalé jusqu'à son relâchement

        private static void Postfix(Input __instance)
        {
            // Keys are polled on every input update, even when the pointer cannot be read.
            ModMenu.PollKey("jeu");
            try
            {
                var p = __instance.getMainPointer();
                var wp = p?.worldPos;
                // With no world position, nothing is masked this frame and _blocking keeps its
                // value.
                if (wp == null) return;
                var down = p.justDown;
                var held = p.down;
                var consumed = ModMenu.HandlePointer(wp.x, wp.y, down);
                // Once a panel takes the pointer, panels after it get (-1,-1,false): no hover and
                // no press.
                if (!consumed) consumed = Notepad.HandlePointer(wp.x, wp.y, down);
                else Notepad.HandlePointer(-1, -1, false);
                if (!consumed) consumed = NightShop.HandlePointer(wp.x, wp.y, down);
                else NightShop.HandlePointer(-1, -1, false);
                // Only a new press starts blocking. A hover taken by a panel alone does not.
                if (consumed && down) _blocking = true;

                if (!_blocking) return;
                p.justDown = false; p.justUp = false; p.down = false; p.justDoubleClicked = false;
                __instance.maskAllPointersDownUntilRelease();
                // held was read before the flags were cleared. The release frame is still masked,
                // then the game gets the pointer back.
                if (!held) _blocking = false; // Le relâchement libère le jeu
            }
            catch (System.Exception e)
            { if (!_logged) { _logged = true; Plugin.Logger.LogWarning($"[Interface] Lecture du pointeur impossible : {e.Message}"); } }
        }
    }

    // La boutique de nuit, le bloc-notes et le menu sont dessinés par-dessus le décor.
    [HarmonyPatch(typeof(Trunk), "draw")]
    internal static class TrunkDrawPatch
    {
        private static bool _notepadLogged;
        private static void Postfix(Trunk __instance, Drawer __0)
        {
            Res r = null;
            // A missing or unreadable trunk env leaves r null. The panels are drawn anyway.
            try { r = __instance.trunkEnv?.res; } catch (System.Exception) { }
            NightShop.Draw(__0, r);
            try { Notepad.Draw(__0, r); }
            catch (System.Exception e)
            {
                // Logged once. The menu is still drawn after a notepad failure.
                if (!_notepadLogged) { _notepadLogged = true; Plugin.Logger.LogError($"[Bloc-notes] Dessin : {e}"); }
            }
            ModMenu.DrawGame(__0, r);
        }
    }

}
