using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace NorteRix
{
    // Synchronisation réseau pour NorteRix.
    //
    // Event Codes 181-199 + propriété de joueur `norteRix` pour repérer les joueurs sans mod.
    internal static class Net
    {
        // Event Codes Photon. Ne les changez pas sans prévenir les joueurs : ils doivent
        // rester cohérents entre tous les appareils d'une même partie.
        internal const byte EvSync = 181;
        internal const byte EvHidden = 182;
        internal const byte EvMsg = 183;
        internal const byte EvFx = 184;
        internal const byte EvPing = 185;
        internal const byte EvStatus = 186;
        internal const byte EvInput = 187;
        internal const byte EvAction = 188;
        internal const byte EvLobby = 189;
        internal const byte EvRepair = 190;
        internal const byte EvSmall = 191;
        internal const byte EvLamp = 192;
        internal const byte EvGen = 193;
        internal const byte EvMini = 194;
        internal const byte EvHoles = 195;
        internal const byte EvHoleReq = 196;
        internal const byte EvHoleAns = 197;
        internal const byte EvBalls = 198;
        internal const byte EvBallReq = 199;


        internal const string PropKey = "norteRix";
        internal const int ToAll = -1;   // tous, y compris soi-même
        internal const int ToHost = 0;   // l'hôte de la room

        // Échéancier de la déclaration du mod (anti-spam).
        private static float propTimer;

        /// <summary>
        /// In solo, or without a Photon player, the local and host numbers fall back to 1, the same
        /// sender number Send uses when it handles an event locally.
        /// </summary>
        internal static bool Multi => SemiFunc.IsMultiplayer();
        internal static bool Alone => !Multi || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.PlayerCount <= 1;
        internal static int LocalActor => Multi ? (PhotonNetwork.LocalPlayer?.ActorNumber ?? 1) : 1;
        internal static int MasterActor => Multi ? (PhotonNetwork.MasterClient?.ActorNumber ?? 1) : 1;

        // Clé réseau d'un objet physique. Pour les cibles PUNBase, utilisez toujours
        // le ViewID Photon : il est unique et partagé par tous les joueurs. L'instance
        // ID ne reste qu'un repère local de secours pour les objets sans PhotonView.
        internal static int KeyOf(PhysGrabObject p)
        {
            // A missing object gives 0. No real ViewID is 0, because a ViewID of 0 is never
            // returned below.
            if (!p) return 0;
            if (Multi)
            {
                PhotonView view = p.photonView ? p.photonView : p.GetComponent<PhotonView>();
                if (!view) view = p.GetComponentInParent<PhotonView>();
                // A ViewID of 0 is unassigned, so it falls through to the instance ID, which only
                // means something on this machine.
                if (view && view.ViewID != 0) return view.ViewID;
            }
            return p.GetInstanceID();
        }

        // Numéro de joueur Photon d'un avatar. Tous les joueurs voient ce numéro, même s'il est distant.
        internal static int ActorOf(PlayerAvatar p)
        {
            if (!p) return -1;
            if (!Multi) return 1;
            // -1 means no PhotonView; AvatarOf rejects negative numbers, so such an avatar is
            // never matched.
            return p.photonView ? p.photonView.OwnerActorNr : -1;
        }

        // Retrouver l'avatar visuel d'un numéro de joueur, de façon identique sur l'hôte et chez les invités.
        internal static PlayerAvatar AvatarOf(int actor)
        {
            if (actor < 0 || !GameDirector.instance) return null;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                if (p && ActorOf(p) == actor) return p;
            return null;
        }

        // Le numéro reste-t-il présent dans la room Photon ?
        internal static bool ActorPresent(int actor)
        {
            if (!Multi) return true;
            // Passing false stops actor 0 from resolving to the host.
            return PhotonNetwork.CurrentRoom != null &&
                   PhotonNetwork.CurrentRoom.GetPlayer(actor, false) != null;
        }

        // code    : Net.Ev*
        // content : objet transmis, ou null
        // target  : Net.ToAll | Net.ToHost | numéro Photon d'un joueur précis
        // reliable: true = SendReliable, false = SendUnreliable
        internal static void Send(byte code, object content, int target, bool reliable)
        {
            // Solo: the event is handled directly, with sender 1, matching LocalActor.
            if (!Multi) { CreatureManager.I?.Handle(code, content, 1); return; }
            if (!PhotonNetwork.InRoom) return;
            int me = LocalActor;
            // An event aimed at yourself skips Photon and is handled synchronously, before Send
            // returns.
            if (target > 0 && target == me) { CreatureManager.I?.Handle(code, content, me); return; }
            // The host sending to ToHost is the same case as sending to itself.
            if (target == 0 && PhotonNetwork.IsMasterClient)
                { CreatureManager.I?.Handle(code, content, me); return; }

            var opts = new RaiseEventOptions();
            // ReceiverGroup.All also echoes the event to the sender, so ToAll reaches this client
            // through OnEvent and not synchronously.
            if (target == ToAll) opts.Receivers = ReceiverGroup.All;
            else if (target == ToHost) opts.Receivers = ReceiverGroup.MasterClient;
            else opts.TargetActors = new int[] { target };

            PhotonNetwork.RaiseEvent(code, content, opts,
                reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }

        // Branché sur PhotonNetwork.NetworkingClient.EventReceived par CreatureManager.
        internal static void OnEvent(EventData ev)
        {
            // Codes outside 181-199 are ignored. A new Ev* constant outside this range needs the
            // check widened.
            if (ev.Code < EvSync || ev.Code > EvBallReq) return;
            CreatureManager.I?.Handle(ev.Code, ev.CustomData, ev.Sender);
        }

        // Déclaration du mod dans CustomProperties du joueur, renouvelée périodiquement.
        internal static void EnsureProperty()
        {
            if (!Multi || !PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
            // Unscaled time keeps the refresh running when the time scale is 0.
            propTimer -= Time.unscaledDeltaTime;
            if (propTimer > 0f) return;
            // The property is checked at most every 2 s, and written only when it is missing or
            // differs, which keeps room-property traffic low.
            propTimer = 2f;

            Hashtable now = PhotonNetwork.LocalPlayer.CustomProperties;
            object cur = null;
            // A value that is not a string, or a different version string, is overwritten.
            if (now == null || !now.TryGetValue(PropKey, out cur) || cur as string != "3.10.1")
            {
                var h = new Hashtable { { PropKey, "3.10.1" } };
                PhotonNetwork.LocalPlayer.SetCustomProperties(h);
            }
        }

        // Vrai si tout le monde de la room exhibe la clé `norteRix` avec la bonne
        // version. Faux + nom du premier joueur manquant sinon.
        internal static bool AllHaveMod(out string missing)
        {
            missing = null;
            // Solo always passes.
            if (!Multi) return true;
            foreach (Player p in PhotonNetwork.PlayerList)
            {
                object v = null;
                bool ok = p.CustomProperties != null
                       && p.CustomProperties.TryGetValue(PropKey, out v)
                       && v as string == "3.10.1";
                if (!ok)
                {
                    // The name falls back to the actor number, e.g. "joueur #3", and the other
                    // version is appended when it is a string.
                    missing = string.IsNullOrEmpty(p.NickName) ? "joueur #" + p.ActorNumber : p.NickName;
                    string got = v as string;
                    if (got != null) missing += " (version " + got + ")";
                    return false;
                }
            }
            return true;
        }
    }
}
