using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace NorteRix
{
    // Le point d'entree que BepInEx charge : reglages, patchs, reseau, puis l'objet qui porte le mod.
    [BepInPlugin("norterix.creature", "Creature", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Version = "3.10.1";
        internal static ManualLogSource Log;
        // Vrai si le demarrage a echoue : tout le mod se tient alors a l'ecart, le jeu reste normal.
        internal static bool Broken;

        private void Awake()
        {
            Log = Logger;
            try
            {
                Cfg.Init();
                // Une classe de patch a la fois : une cible absente n'empeche pas les autres.
                var harmony = new Harmony("norterix.creature");
                foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
                {
                    try { harmony.CreateClassProcessor(t).Patch(); }
                    catch (Exception e) { Log.LogWarning("Creature : patch " + t.Name + " ignore (" + e.Message + ")"); }
                }
                PhotonNetwork.NetworkingClient.EventReceived += Net.OnEvent;
                var go = new GameObject("Creature");
                DontDestroyOnLoad(go);
                go.AddComponent<CreatureManager>();
                go.AddComponent<QuickStart>();
                // Textures peintes sur un fil de fond pendant l'ecran titre.
                PyreArt.Prewarm();
                ChapelArt.Prewarm();
                Log.LogInfo("Creature " + Version + " : demarre");
            }
            catch (Exception e)
            {
                Broken = true;
                Log.LogError("Creature : demarrage impossible, le jeu reste normal\n" + e);
            }
        }

        // Le generateur de niveau : la Robe de la manche remplace les monstres choisis par le jeu.
        [HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.PickEnemies))]
        private static class P_LevelEnemies
        {
            private static void Postfix(ref List<EnemySetup> __result)
            {
                CreatureManager m = CreatureManager.I;
                if (Broken || !m || !SemiFunc.IsMasterClientOrSingleplayer()) return;
                EnemySetup[] robe = m.Host.PrepareLevel(m);
                if (robe != null) __result = new List<EnemySetup>(robe);
            }
        }

        // La Robe conduite par un joueur (ou par sa poupee possedee) : Host.Tick remplace l'IA du jeu.
        [HarmonyPatch(typeof(EnemyRobe), "Update")]
        private static class P_RobeUpdate
        {
            private static bool Prefix(EnemyRobe __instance)
            {
                CreatureManager m = CreatureManager.I;
                if (Broken || !m || !m.Active || !m.IsHost || m.CreatureActor <= 0 || m.Monster != __instance) return true;
                m.Host.Tick(__instance);
                return false;
            }
        }

        // Les bruits du jeu parviennent aussi a l'oreille de la creature.
        [HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.SetInvestigate))]
        private static class P_Noise
        {
            private static void Postfix(Vector3 position, float radius)
            {
                CreatureManager m = CreatureManager.I;
                if (!Broken && m && m.IsHost) m.Host.OnNoise(position, radius);
            }
        }

        // Secousses : celles du propre corps de la creature, ou toutes avec CameraSansSecousse.
        private static bool Shake(Vector3? at)
        {
            CreatureManager m = CreatureManager.I;
            if (Broken || !m || !m.Active) return true;
            if (m.IsLocalCreature && Cfg.CameraSansSecousse.Value) return false;
            return !(at.HasValue && m.IsSelfShake(at.Value));
        }

        [HarmonyPatch(typeof(CameraShake), nameof(CameraShake.Shake))]
        private static class P_Shake
        {
            private static bool Prefix() => Plugin.Shake(null);
        }

        [HarmonyPatch(typeof(CameraShake), nameof(CameraShake.ShakeDistance))]
        private static class P_ShakeDistance
        {
            private static bool Prefix(Vector3 position) => Plugin.Shake(position);
        }

        // Hote invincible (menu de test).
        [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
        private static class P_GodHost
        {
            private static bool Prefix(PlayerHealth __instance)
                => !(HostLogic.DebugGod && SemiFunc.IsMasterClientOrSingleplayer()
                     && PlayerAvatar.instance && __instance == PlayerAvatar.instance.playerHealth);
        }

        // Destruction d'un objet : une porte arrachee disparait sans etre detruite, un objet de
        // valeur detruit est note pour reapparaitre.
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.DestroyObject))]
        private static class P_ObjectDestroyed
        {
            private static bool Prefix(PhysGrabObjectImpactDetector __instance)
            {
                CreatureManager m = CreatureManager.I;
                if (Broken || !m || !m.Active || !m.IsHost) return true;
                PhysGrabHinge door = __instance.GetComponent<PhysGrabHinge>();
                if (door && Cfg.PortesReconstructibles.B) { DoorRepair.HostVanish(door); return false; }
                ValuableObject vo = __instance.GetComponent<ValuableObject>();
                if (vo) m.Host.Respawn.OnValuableDestroyed(vo);
                return true;
            }
        }
    }

    internal sealed class Piece
    {
        internal const int KLog = 0, KBoard = 1, KFagot = 2, KStake = 3;
        /// <summary>
        /// Holds one of the K constants above.
        /// </summary>
        public int Kind;
        public int Seed;
        public Vector3 A, B;
        public Vector3 Size;
        public float R;
        public bool Burnt;
        /// <summary>
        /// Explicit identity because a default Quaternion is all zeros, which is not a valid
        /// rotation.
        /// </summary>
        public Quaternion Rot = Quaternion.identity;
    }

    internal sealed class Debris
    {
        public Transform T;
        public Piece P;
        public Vector3 P0, P1, P2;
        public Quaternion Q0, Q1, Q2;
        public float Flight;
        public float Hump;
        public float Spin;
        public Vector3 SpinAxis;
        public Vector3 Foot0, Foot2;
        public Vector3 FallDir;
        public float Len;
        public float Landed = -1f;     // -1 while in flight
    }
}
