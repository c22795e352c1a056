using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace NorteRix
{
    // LE SALON — une zone (cercle rouge) posee au sol du lobby :
    //  on entre dans le cercle -> on se porte volontaire pour etre la creature a la prochaine manche
    //  (le dernier entre gagne, annonce a tous). Sans volontaire, tirage au sort.
    //  En arene, le meme cercle sert de salle d'attente (voir plus bas).

    internal static class Lobby
    {
        internal const float Radius = 0.9f; // assez grand pour tenir sur la dalle centrale du lobby

        internal static bool HasZone; internal static Vector3 Center;
        internal static int Volunteer = -1;               // le dernier entre dans la zone
        internal static float TimeLeft = -1f;             // -1 : pas de compte a rebours
        private static float startAt = -1f;

        private static string zoneLevel;
        private static readonly HashSet<int> inside = new HashSet<int>();

        // === SALLE D'ATTENTE DE L'ARENE ===
        //  Compte a rebours (Cfg.DureeSalleAttente) pose par l'hote ; dernier entre dans le cercle =
        //  la CREATURE ; fin du compte a rebours = debut de la manche suivante.
        internal static bool WaitingRoomRequested; // l'hote sait que ce retour est le retour de l'arene
        private static string clientWaitingLevel;  // cote client : ce salon est une salle d'attente

        internal static bool IsWaitingRoom => SemiFunc.RunIsArena()
            && (WaitingRoomRequested || (clientWaitingLevel == CreatureManager.CurrentLevelId()));
        internal static bool PendingChoice; private static float sendTimer;
        private static float zoneSince;                   // pas de volontaire parmi ceux deja la
        private static bool leaving;

        private static GameObject zoneGo;
        private static Material ringMat, beamMat;

        internal static bool InLobby => Generated && (SemiFunc.RunIsLobby() || IsWaitingRoom);

        private static bool Generated => LevelGenerator.Instance && LevelGenerator.Instance.Generated;

        internal static void Update(CreatureManager m)
        {
            if (!SemiFunc.RunIsArena()) WaitingRoomRequested = false; // plus en arene : la demande a ete honoree (ou annulee)
            // Clearing leaving only outside the arena means StartNextGame can fire once per arena
            // stay.
            if (!SemiFunc.RunIsArena()) leaving = false;            // (retour au salon apres une manche)
            if (Plugin.Broken || !Cfg.Actif.Value || !InLobby)
            {
                if (!InLobby) { HasZone = false; zoneLevel = null; inside.Clear(); TimeLeft = -1f; startAt = -1f; }
                ShowZone(false); return;
            }

            string level = CreatureManager.CurrentLevelId();
            bool waiting = IsWaitingRoom;
            if (m.IsHost)
            {
                // The host rebuilds the zone whenever the level id changes. This resets the
                // volunteer and arms the countdown only in the waiting room.
                if (zoneLevel != level)
                {
                    zoneLevel = level;
                    Center = FindCenter();
                    HasZone = true; Volunteer = -1;
                    inside.Clear();
                    PendingChoice = true;
                    sendTimer = 0f;
                    startAt = waiting ? (Time.time + Cfg.DureeSalleAttente) : -1f;
                    zoneSince = Time.time;
                    Plugin.Log.LogInfo("Creature : salle d'attente (" + (waiting ? "arene, " + Mathf.RoundToInt(Cfg.DureeSalleAttente) + " s max" : "camion") + "), cercle rouge en " + Center);
                }
                UpdateVolunteer();
                // startAt of -1 means no countdown, so values of 0 or less count as off.
                if (startAt > 0f)
                {
                    TimeLeft = Mathf.Max(0f, startAt - Time.time);
                    // TimeLeft stays at 0 after expiry, and leaving stops ChangeLevel from being
                    // called on every frame.
                    if (TimeLeft <= 0f && !leaving) StartNextGame();
                }
                else TimeLeft = -1f;
                sendTimer -= Time.deltaTime;
                // synchro des clients toutes les 0,5 s
                if (sendTimer <= 0f) { sendTimer = 0.5f; Net.Send(189, new object[] { level, new[] { Center.x, Center.y, Center.z }, Volunteer, TimeLeft, waiting }, -1, false); }
            }
            else if (TimeLeft > 0f) TimeLeft = Mathf.Max(0f, TimeLeft - Time.deltaTime);

            ShowZone(HasZone && zoneLevel == level); // seulement pour la zone du niveau courant
        }

        internal static void OnSync(object[] a)
        {
            // salon d'arene : la copie doit savoir que c'est une salle d'attente
            string lvl = (string)a[0];
            // The waiting flag is recorded before the level check, so it is kept even if the
            // client has not reached that level yet.
            if (a.Length > 4 && (bool)a[4]) clientWaitingLevel = lvl;
            if (lvl != CreatureManager.CurrentLevelId()) return;
            var c = (float[])a[1];
            Center = new Vector3(c[0], c[1], c[2]);
            Volunteer = (int)a[2];
            // The length checks let shorter payloads through, defaulting to no countdown.
            TimeLeft = a.Length > 3 ? (float)a[3] : -1f;
            HasZone = true;
            zoneLevel = lvl;
        }

        // Fin de l'attente : le niveau COURANT est mis au niveau "lobby" avant le changement de niveau,
        // pour que RunManager enchaine sur une nouvelle manche.
        private static void StartNextGame()
        {
            var run = RunManager.instance;
            if (!run || !run.levelLobby) return;
            leaving = true;
            Plugin.Log.LogInfo("Creature : fin de l'attente -> nouvelle manche.");
            Net.Send(183, new object[] { "C'est parti ! Nouvelle manche...", 3f }, -1, true);
            // Setting levelCurrent to the lobby level must come before ChangeLevel, which is what
            // makes the run go on to a new round.
            run.levelCurrent = run.levelLobby;
            run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        }

        internal static void DebugStartNow()
        {
            if (!IsWaitingRoom || leaving) return;
            StartNextGame();
        }

        // ± 10 s a la fin du compte a rebours (debug)
        internal static void DebugAddTime(float s) { if (startAt > 0f) startAt += s; }

        private static void UpdateVolunteer()
        {
            if (!GameDirector.instance) return;
            var now = new HashSet<int>();
            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (!p || p.isDisabled) continue;
                int actor = Net.ActorOf(p);
                if (actor <= 0) continue;
                var d = p.transform.position - Center;
                var flat = new Vector2(d.x, d.z);
                // A player is inside if their horizontal distance is at most Radius and their
                // height difference is under 2 m.
                if (flat.magnitude <= Radius && Mathf.Abs(d.y) < 2f) now.Add(actor);
            }
            // During the first 3 s nobody can volunteer. Since inside is refreshed every frame,
            // anyone already standing in the circle then must leave and re-enter to count.
            bool established = Time.time - zoneSince > 3f; // ceux deja la a l'ouverture de la zone ne comptent pas
            foreach (var actor in now)
            {
                if (established && !inside.Contains(actor) && Volunteer != actor)
                {
                    Volunteer = actor;
                    // The countdown is cut to at most 10 s. For example, 40 s left becomes 10 s,
                    // while 6 s left stays 6.
                    if (startAt > 0f) startAt = Mathf.Min(startAt, Time.time + 10f); // 10 s pour te demarquer
                    var pl = Net.AvatarOf(actor);
                    Net.Send(183, new object[] { (pl ? pl.playerName : "?") + " sera la CREATURE a la prochaine manche", 4f }, -1, true);
                    // Forces an immediate sync so clients see the new volunteer.
                    sendTimer = 0f;
                }
            }
            inside.Clear();
            foreach (var actor in now) inside.Add(actor);
        }

        // Choix de la creature : dernier volontaire encore present, sinon tirage au sort.
        internal static int TakeChoice(List<Player> players)
        {
            // The choice is consumed once per zone. Later calls return -1 until a new zone sets
            // PendingChoice.
            if (!PendingChoice) return -1;
            PendingChoice = false;
            int volunteer = Volunteer;
            Volunteer = -1;
            // The volunteer only counts if they are still in the player list. Otherwise a uniform
            // random pick is made, and an empty list gives -1.
            if (volunteer > 0 && players.Exists(p => p.ActorNumber == volunteer)) return volunteer;
            if (players.Count <= 0) return -1;
            return players[UnityEngine.Random.Range(0, players.Count)].ActorNumber;
        }

        // SOLO : se tenir dans le cercle coupe l'interrupteur "jouer en solo sans la creature"
        // (Cfg.SoloHumain) : on veut alors jouer la creature.
        internal static void TakeSoloChoice()
        {
            if (!PendingChoice) return;
            PendingChoice = false;
            if (Volunteer == Net.LocalActor && Cfg.SoloHumain.Value) Cfg.SoloHumain.Value = false;
            Volunteer = -1;
        }

        // ---- le cercle rouge, a terre ----

        private static Vector3 FindCenter()
        {
            // Salle d'attente de l'arene : le cercle est pose au sol, a la porte de sol de l'arene.
            if (IsWaitingRoom)
            {
                var arena = UnityEngine.Object.FindFirstObjectByType<Arena>();
                if (arena && arena.floorDoorTransform)
                {
                    Vector3 pos = arena.floorDoorTransform.position;
                    if (!Physics.Raycast(pos + Vector3.up * 1.0f, Vector3.down, out var sol,
                            3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                        return pos + Vector3.up * 0.02f;
                    // The 2 cm lift keeps the ring from sitting inside the floor. The ray starts 1
                    // m above the door and reaches 3 m down.
                    return sol.point + Vector3.up * 0.02f;
                }
            }

            // le lobby : la moyenne des points de depart (SpawnPoint), posee au sol
            var spawns = UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
            Vector3 sum = Vector3.zero; int n = 0;
            foreach (var s in spawns) if (s) { sum += s.transform.position; n++; }
            // With no SpawnPoint, the local avatar's position is used instead, then the origin.
            var approx = n > 0 ? sum / n : (PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : Vector3.zero);
            if (!Physics.Raycast(approx + Vector3.up * 1.5f, Vector3.down, out var hit, 100f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                return approx;
            return hit.point + Vector3.up * 0.02f;
        }

        private static void ShowZone(bool show)
        {
            if (!show)
            {
                if (zoneGo) zoneGo.SetActive(false);
                return;
            }
            // If the shader is missing, nothing is built and the build is retried on the next
            // call.
            if (!zoneGo && !Build()) return;
            zoneGo.SetActive(true);
            zoneGo.transform.position = Center;
            bool hot = Volunteer > 0;
            ringMat.SetColor("_Color", new Color(1f, 0.1f, 0.08f, hot ? 0.55f : 0.35f));
            beamMat.SetColor("_Color", new Color(1f, 0.12f, 0.1f, hot ? 0.14f : 0.08f));
        }

        private static bool Build()
        {
            var shader = Shader.Find("Hidden/Internal-Colored");
            if (!shader) return false;
            zoneGo = new GameObject("CreatureLobbyZone");
            UnityEngine.Object.DontDestroyOnLoad(zoneGo);
            ringMat = Mat(shader); beamMat = Mat(shader);
            // A Unity cylinder is 1 wide and 2 tall, so these scales give a 1.8 m disc 2 cm thick
            // and a beam from the floor up to 2.4 m.
            Part(zoneGo.transform, ringMat, new Vector3(0f, 0.01f, 0f), new Vector3(Radius * 2f, 0.01f, Radius * 2f));
            Part(zoneGo.transform, beamMat, new Vector3(0f, 1.2f, 0f), new Vector3(Radius * 2f, 1.2f, Radius * 2f));
            return true;
        }

        private static Material Mat(Shader sh)
        {
            var m = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // SrcAlpha with One gives additive blending. Cull Off keeps the beam's inside visible
            // from within the circle, and with no depth write and queue 3500 it draws after
            // ordinary transparents.
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            m.SetInt("_ZWrite", 0);
            m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            m.renderQueue = 3500;
            return m;
        }

        private static void Part(Transform parent, Material mat, Vector3 localPos, Vector3 scale)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The collider is removed so the zone never blocks players or raycasts.
            var col = go.GetComponent<Collider>(); if (col) UnityEngine.Object.Destroy(col);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }
    }
}
