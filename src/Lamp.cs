/*
 * Lets each hunter toggle their own flashlight with right-click, sends that state over the
 * network, and hides the flashlights of players reported off. Update runs every frame: it reads
 * the click, turns the light back on when the hunt no longer applies, and sends the state. OnState
 * records other players' states, and Apply turns all of them into hideFlashlight. The touched set
 * remembers which avatars were hidden, so only those are restored.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix
{
    // "Lampe au clic droit" — chaque chasseur allume/eteint SA lampe torche.
    internal static class Lamp
    {
        internal static bool Enabled => Cfg.LampeClicDroit != null && Cfg.LampeClicDroit.B;

        internal static bool LocalOff;
        internal static float ChangedAt = -99f;
        internal static void DebugToggle() { LocalOff = !LocalOff; ChangedAt = Time.time; }

        internal static void OnState(int actor, bool off)
        {
            // The local player's own message is ignored because their state comes from LocalOff.
            if (actor != Net.LocalActor) remote[actor] = off; // le tien passe deja par le local (netcode)
        }

        internal static void Update(CreatureManager m)
        {
            var a = PlayerAvatar.instance;
            if (Enabled && m.Active && !m.IsLocalCreature && a && !a.isDisabled)
            {
                bool chatting = ChatManager.instance && ChatManager.instance.chatActive;
                bool menu = MenuManager.instance && MenuManager.instance.currentMenuPage;
                // The click is ignored while the chat, a menu, the debug menu or the tutorial is
                // open.
                if (!chatting && !menu && !DebugMenu.Open && !TutoPlayer.Playing && Input.GetMouseButtonDown(1))
                {
                    LocalOff = !LocalOff;
                    ChangedAt = Time.time;
                    Plugin.Log.LogInfo("Creature : [Lampe] " + (LocalOff ? "eteinte" : "rallumee"));
                }
            }
            else if (LocalOff)
            {
                // plus de chasse pour toi : la lampe se rallume
                LocalOff = false;
                ChangedAt = Time.time;
            }

            // envoi : au changement, et rappel toutes les 2 s tant qu'elle est eteinte
            sendTimer -= Time.deltaTime;
            // Sends once on every change, then repeats every 2 s for as long as the light stays
            // off; switching it back on sends only once.
            if (m.Active && (LocalOff != sent || (LocalOff && sendTimer <= 0f)))
            {
                sent = LocalOff;
                sendTimer = 2f;
                Net.Send(192, LocalOff, -1, true);
            }
            // Outside a hunt, stored remote states are dropped.
            if (!m.Active) remote.Clear();
        }

        internal static void Apply(CreatureManager m)
        {
            var gd = GameDirector.instance;
            if (!gd) return;
            foreach (var p in gd.PlayerList)
            {
                if (!p || !p.flashlightController) continue;
                int actor = Net.ActorOf(p);
                if (m.Active && m.CreatureActor > 0 && actor == m.CreatureActor) continue; // la creature a la sienne

                bool off;
                // The local avatar uses LocalOff, and other players use the dictionary; a player
                // with no entry counts as lit.
                if (m.Active && Enabled && (p == PlayerAvatar.instance ? LocalOff : remote.TryGetValue(actor, out off) && off))
                {
                    p.flashlightController.hideFlashlight = true;
                    touched.Add(p);
                }
                else if (touched.Remove(p)) p.flashlightController.hideFlashlight = false;
            }
            // Destroyed avatars compare equal to null and are removed.
            touched.RemoveWhere(p => !p); // dont le joueur a quitte
        }

        private static readonly Dictionary<int, bool> remote = new Dictionary<int, bool>();
        private static readonly HashSet<PlayerAvatar> touched = new HashSet<PlayerAvatar>();
        private static bool sent;
        private static float sendTimer;
    }
}
