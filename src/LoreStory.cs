using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using UnityEngine;
using Photon.Pun;
using HarmonyLib;

namespace NorteRix
{
    /// <summary>
    /// L'histoire : ancien orphelinat, poupées de chiffon, une entité qui rôde en robe.
    /// 12 pages : ordre de mission, couverture du registre, journal de Sœur Agathe,
    /// mot de Marthe, rapport d'équipe, dernière page.
    /// Les pages de la Société commencent par Slip ('§').
    /// </summary>
    internal static class LoreStory
    {
        internal const string Title = "Registre de Sœur Agathe";
        internal const char Slip = '\u00A7';

        /// <summary>
        /// The two Society pages start with Slip before any rich-text tag, so keep it as their very
        /// first character when editing them. The text uses Unity rich-text tags (&lt;b&gt;,
        /// &lt;i&gt;, &lt;size&gt;).
        /// </summary>
        internal static readonly string[] Pages = new string[]
        {
            // ---- 1. Ordre de mission -------------------------------------------------
            "§<b>SOCIÉTÉ DE SANCTIFICATION — ORDRE DE MISSION</b>\n\n"
            + "Site : ancien orphelinat de Sainte-Odile.\n\n"
            + "Présence constatée : poupées de chiffon animées par des âmes errantes. Une entité gardienne, en robe, rôde dans les couloirs.\n\n"
            + "Mission : capturer les poupées. Les déposer dans le Sanctificateur. Les âmes y seront apaisées et rendues à Dieu.\n\n"
            + "Consignes : ne pas écouter l'entité. Ne pas lire les documents trouvés sur place.\n\n"
            + "<i>— La Direction</i>",

            // ---- 2. Le carnet de Sœur Agathe (couverture) -----------------------------
            "<size=150%><b>REGISTRE</b></size>\n"
            + "<i>des enfants de Sainte-Odile</i>\n\n\n"
            + "tenu par Sœur Agathe\n\n\n\n"
            + "<i>« Laissez venir à moi les petits enfants. »</i>",

            // ---- 3. Le journal : les poupées ------------------------------------------
            "Ici, les enfants n'ont pas le droit de pleurer. Ni de parler à table. Ni d'avoir froid.\n\n"
            + "Le directeur dit qu'on redresse un enfant comme on redresse un arbre : en serrant.\n\n"
            + "Alors, la nuit, avec les chutes de draps, je leur couds des poupées. Une pour chacun. Pour qu'ils aient quelqu'un à qui parler quand la maison dort.\n\n"
            + "<b>Lucien</b> a la sienne sous son oreiller.\n"
            + "<b>Marthe</b> ne la lâche jamais, même en courant.\n"
            + "<b>Rose</b> la serre si fort qu'elle couine.\n"
            + "<b>Mathurin</b>, le grand, fait semblant de ne pas en vouloir. Il la cache dans sa chemise.",

            // ---- 4. Le trou ------------------------------------------------------------
            "Il y a la règle de bois. Il y a les repas qu'on retire. Il y a les heures à genoux sur le carrelage.\n\n"
            + "Et il y a la cave. Les enfants l'appellent <i>le trou</i>.\n\n"
            + "Je mens pour eux. Je cache du pain dans mes manches. Je prends les coups quand je peux me mettre devant. La Mère supérieure dit que je les gâte.\n\n"
            + "Je ne les gâte pas. Je suis la seule à les compter le soir.",

            // ---- 5. La nuit de janvier --------------------------------------------------
            "En janvier, quelqu'un a volé du pain aux cuisines.\n\n"
            + "Le directeur a pris Lucien, Marthe, Rose et Mathurin. Il n'a pas cherché lequel. Il les a descendus au trou, et il a gardé la clé dans sa poche.\n\n"
            + "Moi, on m'a enfermée dans ma cellule, pour que je ne fasse pas d'histoires.\n\n"
            + "Il a gelé trois nuits.\n\n"
            + "La première nuit, à travers le plancher, je les entendais chanter le cantique que je leur avais appris. La deuxième nuit, ils ne chantaient plus. Ils frappaient.\n\n"
            + "La troisième nuit, je n'ai rien entendu du tout.",

            // ---- 6. Quand j'ai pu descendre ----------------------------------------------
            "Quand j'ai pu descendre, la porte du trou était griffée à l'intérieur. Des petites griffures, à hauteur d'enfant.\n\n"
            + "Ils étaient serrés les uns contre les autres, dans le coin le moins froid. Le givre leur blanchissait les cils. Rose avait les doigts si fermés sur sa poupée que je n'ai pas pu les ouvrir.\n\n"
            + "Je me suis mise à genoux pour prier.\n\n"
            + "C'est là que la poupée de Rose a tourné la tête vers moi.\n\n"
            + "Puis celle de Lucien. Puis les deux autres.\n\n"
            + "Ils n'étaient pas partis. Ils s'étaient cachés, le seul endroit où personne ne les avait jamais frappés : dans ce que je leur avais cousu.",

            // ---- 7. Depuis, ils vivent dans leurs chiffons --------------------------------
            "Depuis, ils vivent dans leurs chiffons. Ils courent, ils se cachent sous les bancs, ils couinent quand on les attrape.\n\n"
            + "Ils ont peur des adultes. Ils ont peur des lampes.\n\n"
            + "J'ai compris une chose : c'est moi qui les tiens debout. Quand je suis près d'eux, ils bougent. Quand je m'éloigne trop, ils retombent, mous, comme de simples poupées.\n\n"
            + "Ce n'est pas de la magie. Je les aime, c'est tout. Ça suffit pour l'instant.",

            // ---- 8. La machine -------------------------------------------------------------
            "Le directeur a eu peur. Il a fait venir des gens de la ville : la <b>Société de Sanctification</b>.\n\n"
            + "Ils ont apporté une machine, avec une grande croix qui s'allume. Ils disent qu'elle rend les âmes à Dieu.\n\n"
            + "J'ai regardé. Ils y ont mis une poupée d'un autre dortoir. La croix s'est allumée. La poupée s'est tue.\n\n"
            + "Et c'est tout. Rien n'est monté. Il ne restait que du chiffon, et une petite tache humide au fond de la machine.\n\n"
            + "Ils appellent ça sanctifier. Ils ont été payés à la pièce.",

            // ---- 9. La promesse --------------------------------------------------------------
            "Ils reviennent demain pour les autres. Le directeur m'a dit de ne pas me mettre en travers.\n\n"
            + "Je suis vieille et je tousse du sang depuis l'automne. Je ne passerai sans doute pas l'hiver.\n\n"
            + "Alors je le promets ici, devant Dieu, ou devant ce qui écoute à sa place :\n\n"
            + "Je ne partirai pas.\n\n"
            + "Je resterai dans cette maison, même morte. Je les garderai debout. Et tant qu'il restera un enfant dans ses chiffons, personne ne l'emportera sans me trouver devant lui.",

            // ---- 10. La lettre ----------------------------------------------------------------
            "<i>La suite est écrite d'une autre main. Grosses lettres, au crayon, qui penchent :</i>\n\n\n"
            + "Seur Agate et morte.\n\n"
            + "Mé elle et encore la. Elle a changé. Elle fait peur mintenant, elle est grande et noire et elle a des mains trop longue. Mé pas a nous.\n\n"
            + "Quand elle et la on peu courir.\n\n"
            + "Les hommes avec les lampe vienne nous prendre pour nous sentifier. Je veux pas être sentifiée.\n\n"
            + "Je veux rester avec elle.\n\n"
            + "<i>— Marthe</i>",

            // ---- 11. Rapport d'équipe ---------------------------------------------------------
            "§<b>RAPPORT D'ÉQUIPE — SITE SAINTE-ODILE</b>\n\n"
            + "Âmes sanctifiées à ce jour : 31\nÂmes restantes : à recenser\n\n"
            + "L'entité gardienne (ancienne religieuse) reste active. Rappel : sans elle, les poupées sont inertes et se laissent ramasser sans difficulté.\n\n"
            + "Les cris entendus au moment de la sanctification sont normaux. Ils cessent rapidement.\n\n"
            + "Prime versée à l'équipe pour chaque âme déposée.",

            // ---- 12. Fin -----------------------------------------------------------------------
            "\n\n\n\n<i>Si tu tiens une poupée en lisant ceci, regarde-la.\n\n"
            + "Elle ne se débat pas pour s'enfuir.\n\n"
            + "Elle se débat pour rentrer.</i>\n\n\n\n"
            + "<size=85%>— S. A.</size>",
        };
    }

    /// <summary>
    /// Ajuste le comportement de la Creature à la taille de la carte du jour.
    /// Facteur = surface de la carte / surface de référence, borné par FacteurMin et FacteurMax.
    /// </summary>
    internal static class MapBalance
    {
        // facteur du jour
        internal static float Factor = 1f;
        // surface / pièces du jour (log diagnostic)
        internal static float Area;
        internal static int Rooms;
        /// <summary>Mesure la carte : somme des surfaces au sol des box colliders des RoomVolume
        /// hors camion, cachés inclus (la face retenue est celle perpendiculaire à l'axe haut
        /// du monde, vu dans le repère du collider). Renvoie la surface en m2.</summary>
        internal static float Measure()
        {
            // Inactive RoomVolumes are included, so hidden rooms count toward the map size. Only
            // sums are kept, so the search order does not matter.
            float area = 0f;
            int rooms = 0;
            foreach (RoomVolume rv in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // The truck is left out of the map size.
                if (rv == null || rv.Truck) continue;
                bool saw = false;
                // Passing true also takes inactive colliders, matching the inactive rooms above.
                foreach (BoxCollider c in rv.GetComponentsInChildren<BoxCollider>(true))
                {
                    if (c == null) continue;
                    // This is the size in world units: the local size times the accumulated scale.
                    // A negative scale gives a negative component, hence the Abs below.
                    Vector3 s = Vector3.Scale(c.size, c.transform.lossyScale);
                    // World up, seen in the collider's own axes, decides which face is the floor.
                    // A box turned so that its local x points up measures y × z.
                    Vector3 up = c.transform.InverseTransformDirection(Vector3.up);
                    float ux = Mathf.Abs(up.x), uy = Mathf.Abs(up.y), uz = Mathf.Abs(up.z);
                    float face = (uy >= ux && uy >= uz) ? Mathf.Abs(s.x * s.z)   // haut local sur y : face x x z
                               : (ux >= uz) ? Mathf.Abs(s.y * s.z)              // haut local sur x : face y x z
                               : Mathf.Abs(s.x * s.y);                          // haut local sur z : face x x y
                    area += face;
                    saw = true;
                }
                // A volume counts as a room only if it holds at least one box collider.
                if (saw) rooms++;
            }
            // Both fields are overwritten on every call. DollFactor reads Area later.
            Area = area;
            Rooms = rooms;
            return area;
        }

        /// <summary>Mesure la carte et met à l'échelle les réglages de la Creature.</summary>
        internal static void Apply()
        {
            // Measure runs first, so Area is fresh and logged even when scaling is off.
            Measure();
            // If scaling is off, or the reference or the measured area is at most 1 m2, the factor
            // stays 1 and no setting is touched. This also avoids dividing by a near-zero
            // reference.
            if (!Cfg.TailleActive.B || Cfg.SurfaceReference <= 1f || Area <= 1f)
            {
                Factor = 1f;
                Log();
                return;
            }
            // Example: 1500 m2 against a reference of 1000 gives 1.5, which is then clamped to
            // FacteurMin..FacteurMax. Settings are scaled in place, so each call multiplies their
            // current values again.
            float raw = Area / Cfg.SurfaceReference;
            float f = Mathf.Clamp(raw, Cfg.FacteurMin, Cfg.FacteurMax);
            Factor = f;
            // écoute graduée (distances en m) :
            Cfg.EcoutePas.V *= f;
            Cfg.EcouteCourse.V *= f;
            Cfg.EcouteBruit.V *= f;
            // concentration : durée max et recharge
            Cfg.ConcDureeMax.V = Mathf.Max(2f, Cfg.ConcDureeMax.V * f);
            Cfg.ConcRecharge.V /= f;
            // course : coût et vitesse
            Cfg.CoutCourse.V /= f;
            // The sprint multiplier is 0.85 + 0.15 × f, capped at 1.05. f = 0.5 gives 0.925, f = 1
            // gives 1.0, and the cap is reached at about f = 1.33.
            Cfg.VitesseCourse.V *= Mathf.Min(1.05f, 0.85f + 0.15f * f);
            // cris et respawn : en temps
            Cfg.CriIntervalleMin.V *= f;
            Cfg.CriIntervalleMax.V *= f;
            // This radius shrinks on big maps and never ends above 16. For example, 12 m at f =
            // 0.5 would become 24 and is kept at 16.
            Cfg.CourseVisibleRayon.V = Mathf.Min(16f, Cfg.CourseVisibleRayon.V / f);
            // Respawn gets shorter on large maps. For the revive duration below: at f ≥ 1 it is
            // unchanged, and on small maps it shrinks no lower than min(6 s, setting). 10 s at f =
            // 0.5 gives 7.5 s; at f = 0.2 it gives 6 s.
            Cfg.RespawnCreature.V /= f;
            // ranimation : jamais sous min(6 s, réglage)
            Cfg.ReanimDuree.V = Mathf.Max(Mathf.Min(6f, Cfg.ReanimDuree.V), Cfg.ReanimDuree.V * (0.5f + 0.5f * Mathf.Min(1f, f)));
            // orbes : écart de pose suit la carte
            Cfg.OrbesEcart.V *= f;
            Log();
        }

        /// <summary>Facteur de l'objectif : 0,6 + 0,4 x facteur de la carte.</summary>
        internal static float GoalFactor => Cfg.TailleActive.B ? 0.6f + 0.4f * Factor : 1f;

        /// <summary>Facteur des poupées. Cap asymétrique (le plus grand de FacteurMax et
        /// FacteurMaxPoupees).</summary>
        internal static float DollFactor
        {
            get
            {
                // Same guard as Apply, so the doll factor also stays 1 when scaling is off.
                if (!Cfg.TailleActive.B || Cfg.SurfaceReference <= 1f || Area <= 1f)
                {
                    return 1f;
                }
                // This is recomputed from Area, not Factor, so it can go past FacteurMax. With
                // FacteurMax 1.5 and FacteurMaxPoupees 2, a raw 1.8 gives 1.8 here while Factor
                // stays at 1.5.
                return Mathf.Clamp(Area / Cfg.SurfaceReference, Cfg.FacteurMin, Mathf.Max(Cfg.FacteurMax, Cfg.FacteurMaxPoupees));
            }
        }

        /// <summary>Facteur de pose des orbes (plancher 0,7).</summary>
        internal static float OrbFactor => Cfg.TailleActive.B ? 0.7f + 0.3f * Factor : 1f;

        private static void Log()
        {
            // A factor between 0.85 and 1.15 is logged as normal.
            string cat = Factor < 0.85f ? "PETITE" : (Factor > 1.15f ? "GRANDE" : "normale");
            Plugin.Log.LogInfo("Creature : carte " + cat + " : " + Rooms + " pieces, " + Area.ToString("0") + " m2 (reference "
                + Cfg.SurfaceReference.V.ToString("0") + ") -> facteur " + Factor.ToString("0.00")
                + " | ecoute pas " + Cfg.EcoutePas.V.ToString("0.0") + " m, course " + Cfg.EcouteCourse.V.ToString("0.0")
                + " m, concentration " + Cfg.ConcDureeMax.V.ToString("0.0") + " s / " + Cfg.ConcRecharge.V.ToString("0") + " s,"
                + " sprint " + Cfg.VitesseCourse.V.ToString("0.00") + " m/s, cri " + Cfg.CriIntervalleMin.V.ToString("0") + "-" + Cfg.CriIntervalleMax.V.ToString("0") + " s, ranimation " + Cfg.ReanimDuree.V.ToString("0.0") + " s");
        }
    }

    /// <summary>
    /// Taille des cartes : les salles en plus s'ajoutent au niveau lu par la génération
    /// de la carte, seulement dans une manche où la Creature est attendue.
    /// </summary>
    internal static class MapSize
    {
        /// <summary>
        /// Called in place of each read of levelsCompleted inside tile generation; rm is the
        /// instance that was about to be read. Any exception falls back to the real level, so
        /// generation never sees a failure from here.
        /// </summary>
        internal static int LevelsForSize(RunManager rm)
        {
            int niveau = (rm != null) ? rm.levelsCompleted : 0;
            try
            {
                // Outside an expected creature round, the map is generated at its real size.
                if (!CreatureRoundExpected()) return niveau;
                // The setting is rounded, so 2.6 gives 3. Zero or negative adds nothing.
                int extra = Mathf.RoundToInt(Cfg.SallesEnPlus.V);
                if (extra <= 0) return niveau;

                // Les tours de génération passent plusieurs fois par frame : une trace par frame.
                if (Time.frameCount != loggedFrame)
                {
                    // loggedFrame starts at -1, so the first call always logs.
                    loggedFrame = Time.frameCount;
                    Plugin.Log.LogInfo("Creature : carte agrandie : niveau " + (niveau + 1) + " genere comme le niveau " + (niveau + 1 + extra) + " (+" + extra + " pieces, 10 max au debut)");
                }
                // With niveau 2 and 4 extra, the map is sized as if niveau were 6. Only the value
                // read by generation changes; levelsCompleted itself is never written.
                return niveau + extra;
            }
            catch { return niveau; }
        }

        // Manche où l'on attend la Creature : mod actif, niveau en cours, et en solo un
        // mode solo demandé, en multijoueur le mod chez tous les joueurs.
        private static bool CreatureRoundExpected()
        {
            // Config entries can be null before binding. Any of these cases means no creature
            // round.
            if (Plugin.Broken || Cfg.Actif == null || !Cfg.Actif.Value || Cfg.SallesEnPlus == null) return false;
            if (!SemiFunc.RunIsLevel()) return false;
            // In solo, one of the two solo switches must be on.
            if (!Net.Multi) return Cfg.DebugSolo.Value || Cfg.JouerSeul.Value;
            // In multiplayer, every player must report the mod. The name given back is ignored
            // here.
            return Net.AllHaveMod(out string _);
        }

        private static int loggedFrame = -1;

        /// <summary>Remplace les lectures de RunManager.levelsCompleted dans la génération
        /// des tuiles (LevelGenerator.TileGeneration) par LevelsForSize.</summary>
        [HarmonyPatch]
        private static class P_TileGeneration
        {
            /// <summary>
            /// TileGeneration is an iterator, so the code to patch is its enumerator's MoveNext.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
            {
                var m = AccessTools.Method(typeof(LevelGenerator), "TileGeneration");
                return (m == null) ? null : AccessTools.EnumeratorMoveNext(m);
            }

            private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> code)
            {
                var fLevel = AccessTools.Field(typeof(RunManager), "levelsCompleted");
                var mCalc = AccessTools.Method(typeof(MapSize), nameof(LevelsForSize));
                int patched = 0;
                foreach (var ins in code)
                {
                    // Each ldfld levelsCompleted pops the RunManager and pushes an int. A static
                    // call to LevelsForSize(RunManager) does the same, so the stack stays
                    // balanced. The instruction is changed in place, keeping any labels and blocks
                    // attached to it.
                    if (ins.opcode == OpCodes.Ldfld && ins.operand is System.Reflection.FieldInfo f && f == fLevel)
                    {
                        patched++;
                        ins.opcode = OpCodes.Call;
                        ins.operand = mCalc;
                        yield return ins;
                        continue;
                    }
                    yield return ins;
                }
                // A count of 0 here means no read was found, and maps are not enlarged.
                Plugin.Log.LogInfo("Creature : taille des cartes : " + patched + " lecture(s) du niveau remplacee(s) dans la generation");
            }
        }
    }
}
