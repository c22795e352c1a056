/*
 * Builds one BepInEx ConfigFile named Creature.cfg in BepInEx's config folder and binds every
 * setting into static fields. Some settings are bound directly as ConfigEntry with cfg.Bind; the
 * rest are created through S.F and S.Bo. Init also runs three one-time migrations, each guarded by
 * a memo flag stored in the same file. ReloadLocal re-reads the file, while Pack and Unpack move
 * the values held in S.All to and from a float array by position. Init must run first, because it
 * is the only place that assigns File and the fields.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace NorteRix
{
    // Toute la configuration est regroupee ici. Le fichier Creature.cfg est lu au demarrage ;
    // ReloadLocal le relit sans relancer le jeu.
    internal static class Cfg
    {
        // --- general ---
        internal static ConfigFile File;
        /// <summary>
        /// These flags are plain ConfigEntry values bound with cfg.Bind, so they are not part of
        /// S.All and Pack never includes them. Actif is bound in section "1. Partie"; JouerSeul,
        /// SoloHumain and DebugSolo (key TouchesDeTest) are bound in section "9. Seul et tests".
        /// </summary>
        internal static ConfigEntry<bool> Actif, JouerSeul, DebugSolo, SoloHumain;
        /// <summary>
        /// Each of these is bound through Plage, so its range is clamped: RepereDecalageX to ±1500
        /// px and RepereDecalageY to ±1000 px, both defaulting to 0. VolumeMusiqueMenu is clamped
        /// to 0–1 and defaults to 0.3.
        /// </summary>
        internal static ConfigEntry<float> RepereDecalageX, RepereDecalageY, VolumeMusiqueMenu;
        /// <summary>
        /// Free text with no list of accepted values. Any string in the file is kept as written,
        /// including a player name that does not exist. The description lists 'Hote', 'Aleatoire'
        /// and 'Rotation' as the keywords, and the default is "Rotation".
        /// </summary>
        internal static ConfigEntry<string> JoueurCreature;
        /// <summary>
        /// Integer kept within 0–12 by an AcceptableValueRange&lt;int&gt; built inline, because
        /// Plage only builds float ranges. The default is 4 bots.
        /// </summary>
        internal static ConfigEntry<int> BotsNombre;
        internal static ConfigEntry<bool> BotsAttrapentPoupee;
        /// <summary>
        /// Probability bound through Plage, so it is clamped to 0–1 and defaults to 0.5.
        /// </summary>
        internal static ConfigEntry<float> BotsCourage;
        /// <summary>
        /// All six are bound through Plage. Every volume is clamped to 0–1, while GenPortee is a
        /// distance clamped to 1–30 m with a default of 5 m. Because they are ConfigEntry rather
        /// than S, each machine keeps its own values.
        /// </summary>
        internal static ConfigEntry<float> VolumeRetourCoup, GenVolume, GenPortee, SourisVolume, ChuchotVolume, ChuchotCreature; // reglages PERSONNELS
        /// <summary>
        /// All of these default to true. CameraSansSecousse is bound in section "2. Creature"; the
        /// others are in "0b. Interface".
        /// </summary>
        internal static ConfigEntry<bool> CameraSansSecousse, StyleArcade, EcranChargement, MenuCreature, SalonCreature, ContourCreature, MasquerConsignes, PubTwitch, FenetreTwitch;
        /// <summary>
        /// TutoVuChasseur and TutoVuCreature are memo flags stored in the file with a default of
        /// false. TutoUneSeuleFois defaults to false, and the other three default to true.
        /// </summary>
        internal static ConfigEntry<bool> TutoAuto, TutoUneSeuleFois, TutoVuChasseur, TutoVuCreature, CinematiqueFin;
        /// <summary>
        /// Tutorial volume, bound through Plage: clamped to 0–1, default 0.6.
        /// </summary>
        internal static ConfigEntry<float> TutoVolume;

        // --- tutoriel video (leges par manche) ---
        internal static S TutoAttente, TutoAttenteMax;

        // --- voix et yeux de la creature joueur (legers) ---
        internal static S VoixPortee;                                            // distance a laquelle les explorateurs entendent sortir sa voix
        /// <summary>
        /// Bound in section "1c. Voix et yeux" under the keys VoixCreatureGrave (0.72, range
        /// 0.4–1.2), VoixCreatureEcho (true) and VoixCreatureDistordue (false).
        /// </summary>
        internal static S VoixGrave, VoixEcho, VoixDistordue;                    // hauteur / echo de couloir / distorsion de la voix passee au monstre
        /// <summary>
        /// Bound under the key YeuxRouges with a default of true.
        /// </summary>
        internal static S YeuxRouges;                                            // teinte de rougeur des yeux des joueurs selon la jauge

        // --- camion des exorcistes + ecran terminal (leges par manche) ---
        internal static S CamionExorciste, CamionEcran;
        /// <summary>
        /// Bound in section "1d" with X and Z limited to ±60 m, Y to ±20 m and the angle to ±360°.
        /// VitrinePoseActive (key VitrineChoisie, default true) picks between this placement and
        /// the position near the chalk circle.
        /// </summary>
        internal static S VitrinePoseActive, VitrineX, VitrineY, VitrineZ, VitrineAngle; // position choisie de la vitrine poupee (avec le menu F11)
        /// <summary>
        /// Bound through Plage under the key VolumeChant: clamped to 0–1, default 0.35.
        /// </summary>
        internal static ConfigEntry<float> CamionVolume;                         // volume du chant du camion (perso)

        // --- YEUX DES MURS (cruaute haute) ---
        internal static S YeuxMursActifs, YeuxMursSeuil, YeuxMursIntervalleMin, YeuxMursIntervalleMax, YeuxMursMax, YeuxMursRevele, YeuxMursPortee;

        // --- general ---
        internal static S DelaiDepart, RespawnCreature, VoixDepuisMonstre, CoeurActif, CoeurDistance, DureeSalleAttente;
        /// <summary>
        /// Bound in section "1. Partie" with a default of true.
        /// </summary>
        internal static S MasquerArgent;                                         // pendant une manche Creature : plus d'argent visible (HUD + objets)

        // --- taille de la carte ---
        internal static S TailleActive, SurfaceReference, FacteurMin, FacteurMax, SallesEnPlus, FacteurMaxPoupees;

        // --- creature ---
        internal static S VitesseMarche, VitesseCourse, DegatsAttaque, PorteeAttaque, AngleAttaque, DureeAttaque, DelaiImpact, RecuperationAttaque, ForceProjection, Lueur, CoupMortel, SkinAgathe;

        // --- endurance ---
        internal static S FatigueActive, EnduranceMax, CoutCourse, RecupEndurance, DureeEpuisement, VitesseEpuise;

        // --- bruit ---
        internal static S ConcActive, ConcPreavis, ConcDureeMax, ConcRecharge, ConcRechargeMin, EcoutePas, EcouteCourse, EcouteBruit, MarcheSilencieuse;
        /// <summary>
        /// Defaults are 14 m for grabbing (key RayonAttraperObjet), 10 m for carrying
        /// (RayonPorterObjet) and one noise every 3 s of carrying (IntervallePorterObjet, range
        /// 0.5–30 s).
        /// </summary>
        internal static S BruitPriseActif, BruitPrise, BruitPort, BruitPortIntervalle;     // attraper / porter un objet
        /// <summary>
        /// BruitPorteVitesse is a rotation speed in rad/s (key VitessePorteBruyante, default 2.2,
        /// range 0.3–20). A lower value makes more door pushes count as noisy. The radius
        /// BruitPorte defaults to 12 m.
        /// </summary>
        internal static S BruitPorteActif, BruitPorte, BruitPorteVitesse;                  // porte poussee d'un coup (taille pour l'entrebailler)
        /// <summary>
        /// The defaults space the screams 35 to 70 s apart (ranges 5–600 and 5–900), and each
        /// scream gives away the creature's position for 3.5 s.
        /// </summary>
        internal static S CriActif, CriIntervalleMin, CriIntervalleMax, CriDuree;          // cris impromptus de la creature

        // --- reanimation ---
        internal static S ReanimActive, ReanimDuree, ReanimRayon, DernierActif, DernierDuree, DernierAntiCamp, DernierCampRayon;
        /// <summary>
        /// DernierVeilleur is stored under the key VeilleurBloqueChrono in section "6c" with a
        /// default of true.
        /// </summary>
        internal static S DernierVeilleur, DernierVeilleurPouls;            // chrono suspendu tant qu'un mort vit dans un Veilleur
        /// <summary>
        /// Worked speed: AmeVitesse is 3.2 m/s, and with the ×1.6 run factor from its description a
        /// running soul moves at 5.12 m/s. AmeVueCreature defaults to 10 m, against 22 m for
        /// AmeVue.
        /// </summary>
        internal static S AmesActives, AmeVitesse, AmeVue, AmeVueCreature;  // ames des explorateurs morts
        /// <summary>
        /// The keys are NombreVeilleurs (3), VitesseVeilleur (1.3 m/s), DelaiReprise (50 s),
        /// DelaiApresMort (40 s), FestinDuree (10 s) and FestinSprintDuree (5 s). A value of 0 on
        /// either festin duration turns that part off.
        /// </summary>
        internal static S VeilleurNombre, VeilleurVitesse, VeilleurDelaiReprise, VeilleurDelaiMort, VeilleurFestin, VeilleurFestinSprint;       // pantins habites (durees de repit FIXES)
        /// <summary>
        /// The keys are RechargeLeurre (11 s, range 2–120) and RayonLeurre (22 m, range 3–200).
        /// </summary>
        internal static S VeilleurRechargeLeurre, VeilleurBruitLeurre;      // clic gauche du Veilleur : bruit volontaire
        /// <summary>
        /// The keys are PorteeYeux (12 m), AngleYeux (50°, a half-angle), RalentitMinis (×0.5),
        /// PorteeVoix (16 m) and Ecrasement (true). VeilleurPorteeAppel is stored under the key
        /// PorteePossession (3 m, range 1–10).
        /// </summary>
        internal static S VeilleurYeuxPortee, VeilleurYeuxAngle, VeilleurRalentitMinis, VeilleurVoixPortee, VeilleurEcrasement, VeilleurPorteeAppel;
        /// <summary>
        /// "ReparationDuree" in the description of ReparationLenteur means the key in section 8d,
        /// whose field is GenReparation, not the field named ReparationDuree. With the defaults, a
        /// Veilleur working alone needs 6 × 10 = 60 s.
        /// </summary>
        internal static S VeilleurRepare, VeilleurRepareLenteur, VeilleurRepareAlerte, VeilleurReparePerte;          // aide a reparer le generateur
        /// <summary>
        /// The keys are ReconstruireSonCorps (true) and ReconstruireSonCorpsDuree (45 s, range
        /// 5–300).
        /// </summary>
        internal static S VeilleurSoigneCorps, VeilleurSoinDuree;                                                     // reconstruit son propre corps
        /// <summary>
        /// Stored under the key BruleAuxBarrieres with a default of true.
        /// </summary>
        internal static S VeilleurBrule;                                    // prend feu dans un sanctuaire (teleporteur)
        /// <summary>
        /// Plain ConfigEntry flags in section 9, both defaulting to true. Being outside S.All, they
        /// stay local to each machine.
        /// </summary>
        internal static ConfigEntry<bool> IaConcentration, IaSprint;        // comportement de la Robe pilotee par l'IA
        /// <summary>
        /// Mixed sections: DistanceVision, CameraDistance, CameraHauteur, DureeFantome (key
        /// FantomeDuree), FumeeDeSon, FantomeRayon (key FantomeRayonAttribution) and
        /// SeuilVitesseCourse are all bound in "5. Perception". A CameraDistance of 0 means first
        /// person.
        /// </summary>
        internal static S DistanceVision, CameraDistance, CameraHauteur, DureeFantome, FumeeDeSon, FantomeRayon, SeuilVitesseCourse;
        /// <summary>
        /// The keys are Active, DelaiEntree (0.3 s), DistanceFlair (0 = never), RayonBruitRevele
        /// (2.5 m) and DureeRevele (3 s), all in section "6. Cachette".
        /// </summary>
        internal static S CachetteActive, DelaiEntreeCachette, DistanceFlair, RayonBruitRevele, DureeRevele;

        // --- lampe torche ---
        internal static S LumiereActive, LumiereDistance, LumiereAngle, LumiereTempsExposition, LumiereDureeAveuglement, LumiereRalentissement, LumiereImmunite;

        // --- portes ---
        internal static S PortesActives, CoupsPourCasser, RayonVerrouPorte, PortesReconstructibles;
        /// <summary>
        /// These belong to rebuilding a door in section "8. Portes": ReparationDuree is stored
        /// under the key DureeReconstruction (10 s), with 3.5 m and 25° as its limits. Generator
        /// repair uses GenReparation instead.
        /// </summary>
        internal static S ReparationDuree, ReparationDistance, ReparationAngle;
        /// <summary>
        /// CourseVisibleRayon is bound in section "4" (9 m), while AssistanceVisee (15°) and
        /// FenetreCoup (0.3 s) are in section "2. Creature".
        /// </summary>
        internal static S CourseVisibleRayon, AssistanceVisee, FenetreCoup;     // course visible a travers les murs - visee assistee - fenetre de coup
        /// <summary>
        /// These are spread over sections: SansChariot is in "1. Partie", and the others are in
        /// "8b. Objets de valeur". DistanceReapparition is stored under the key DistanceMinJoueurs
        /// (12 m).
        /// </summary>
        internal static S ObjetsCassables, DegatsObjet, ProtectionExtraction, ReapparitionObjets, DelaiReapparition, DistanceReapparition, SalleExtractionInterdite, Sanctuaire, SansChariot;
        /// <summary>
        /// TeleCharge is stored under the key TempsDansLeCercle (2 s). TeleSurfaceMax is
        /// SurfaceMaxSalle (70 m²), and TeleBloquerSalle is BloquerLaSalle (default false).
        /// </summary>
        internal static S TeleActif, TeleRecharge, TeleCharge, TeleSurfaceMax, TeleBloquerSalle;    // teleporteur a deux machines
        /// <summary>
        /// The keys are PositionCamionChoisie, PositionCamionX/Y/Z and PositionCamionAngle. X and Z
        /// are limited to ±60 m, Y to ±20 m and the yaw to ±360°.
        /// </summary>
        internal static S TelePoseActive, TelePoseX, TelePoseY, TelePoseZ, TelePoseYaw;             // position choisie de la machine du camion
        /// <summary>
        /// ObjectifObjets is stored under the key ObjetsAExtraire (10 points, range 1–100).
        /// DelaiFinVictoire is DelaiAvantNiveauSuivant (8 s).
        /// </summary>
        internal static S ObjectifActif, ObjectifObjets, DelaiFinVictoire;
        /// <summary>
        /// Bound in section "8i" but after the Poss entries of "8j" in Init, with a default of
        /// false.
        /// </summary>
        internal static S TelsarixAutonome;   // false = seule la poupee possedee a un couteau
        /// <summary>
        /// All are in section "8j". The walk and run speeds are 3.2 and 5 m/s, and hits that land
        /// are at least 4 s apart. The post-exit recharges are 3 s after leaving, 20 s when
        /// disarmed, 40 s when locked in a chest and 15 s when destroyed.
        /// </summary>
        internal static S PossActive, PossMarche, PossCourse, PossRecharge, PossRechargeDesarmee, PossRechargeCoffre, PossRechargeDetruite, PossDelaiCoup, PossPortee, PossRalenti, PossRalentiDuree;   // creature possede une poupee

        // --- telsarix : poupee au couteau ---
        internal static S TelsarixActive, TelsarixCouteaux, TelsarixMax, TelsarixDelaiCoup, TelsarixSaignement, TelsarixEnergie;   // frapper : cri (creature) + ralenti/saignement
        /// <summary>
        /// Stored under the key CruauteParCoup (range 0–5).
        /// </summary>
        internal static S TelsarixCruauteChoc;     // cogner contre un mur : cruaute a chaque fois
        /// <summary>
        /// Stored under the key CoupsPourLacher (range 1–10). The 3 hits in the worked cost above
        /// come from this default.
        /// </summary>
        internal static S TelsarixCoups;           // fois a cogner avant qu'elle lache son couteau
        /// <summary>
        /// Stored under the key CruauteCoffre (default 0.08, range 0–5).
        /// </summary>
        internal static S TelsarixCruauteCoffre;   // l'enfermer dans un coffre : cruaute (un peu)
        /// <summary>
        /// Stored under the key Coffres (range 0–8).
        /// </summary>
        internal static S TelsarixCoffres;         // coffres a jouets sur le niveau
        /// <summary>
        /// Stored under the key CoffreDuree (70 s, range 10–600).
        /// </summary>
        internal static S TelsarixCoffreDuree;     // secondes avant qu'elle se libere du coffre
        /// <summary>
        /// Stored under the key FurieDuree (15 s, range 0–60).
        /// </summary>
        internal static S TelsarixFurie;           // secondes de furie a sa sortie du coffre
        /// <summary>
        /// Stored under the key LiberationCreature (3 s, range 0.5–20).
        /// </summary>
        internal static S TelsarixLiberation;      // secondes que la creature met a l'ouvrir
        /// <summary>
        /// Stored under the key LiberationDelai (60 s, range 0–300).
        /// </summary>
        internal static S TelsarixLiberationDelai; // secondes entre deux liberations par la creature
        /// <summary>
        /// Stored under the key ArriveeArmee (0.15, range 0–1). Per its description the chance
        /// rises to 0.25 at 60 % cruelty and to 0.35 at 80 %.
        /// </summary>
        internal static S TelsarixArriveeArmee;    // chance qu'une poupee qui nait soit deja armee (a partir de 40 % de cruaute)

        // --- gore : dechirures, cruaute et rituel ---
        internal static S GoreActif, GoreSangPremiereManche, GoreChocTache, GoreChocDechirure, GoreTeteApres, GorePortMorsure, GoreMorsureEnergie, GoreSecousseSeuil, GoreSecousseQuantite;
        /// <summary>
        /// The keys are CreatureRecoud (true), RecoudreDuree (3 s) and RecoudreRayon (1.8 m).
        /// </summary>
        internal static S GoreRecoudre, GoreRecoudreDuree, GoreRecoudreRayon;
        /// <summary>
        /// The keys are PetrifieRayon (7 m) and PetrifieDuree (6 s). A 0 on either is allowed by
        /// the range.
        /// </summary>
        internal static S GorePetrifieRayon, GorePetrifieDuree;
        /// <summary>
        /// GoreCruaute is stored under the key CruauteMultiplicateur (0 = never rises).
        /// GoreCruauteMax is CruauteMax (60), GoreRituel is RituelDuree (25 s), and
        /// GoreColereEcoute is ColereEcoute (×1.25).
        /// </summary>
        internal static S GoreCruaute, GoreColereEcoute, GoreCruauteMax, GoreRituel;
        /// <summary>
        /// DepartSeuil is a fraction of the gauge limited to 0.05–0.99. With the default 0.75 and
        /// CruauteMax 60, the departure comes at 45 points.
        /// </summary>
        internal static S DepartExorcistes, DepartSeuil;        // les PNJ quittent la carte a partir d'un seuil de cruaute
        /// <summary>
        /// Bound through Plage in section "0c. Gore (perso)": clamped to 0–1, default 0.7.
        /// </summary>
        internal static ConfigEntry<float> TelsarixMusiqueVolume;  // volume de la boite a musique de la poupee (reglage perso)
        /// <summary>
        /// Integer limited to 20–600 with an inline AcceptableValueRange&lt;int&gt;, default 250.
        /// </summary>
        internal static ConfigEntry<int> GoreSangMax;             // nombre max de taches/gouttes (reglage perso)

        // --- objectif et renforts ---
        internal static S RenfortsActifs, RenfortsMax, RenfortPerdu;
        /// <summary>
        /// ObjectifAuto is stored under the key AdapterAuNombreDeJoueurs. With the defaults and 3
        /// explorers, the formula in its description gives an objective of 2 + 2 × 3 = 8 points and
        /// 6 + 3 × 3 = 15 orbs.
        /// </summary>
        internal static S ObjectifAuto, ObjectifBase, ObjectifParExplorateur, OrbesBase, OrbesParExplorateur;
        /// <summary>
        /// Bound in section "6b. Reanimation" under the key Protection (3 s).
        /// </summary>
        internal static S ProtectionRanimation;   // invincible juste apres une ranimation
        /// <summary>
        /// Bound in section "5b. Discretion" with a default of true.
        /// </summary>
        internal static S VuEmpecheCachette;       // on ne se cache pas sous les yeux de la creature
        /// <summary>
        /// Half-angle, so the default 55° covers a 110° cone in front of the creature.
        /// </summary>
        internal static S AngleVue;                // demi-angle du regard de la creature (degres)
        /// <summary>
        /// The keys are Leurres (true) and LeurreDistanceMax (25 m, range 3–80).
        /// </summary>
        internal static S LeurresActifs, LeurreDistanceMax;   // objets lances comme appats bruyants
        /// <summary>
        /// OmbreActive, OmbreRallumage (key DelaiRallumage, 3 s) and OmbreAmbiance (key
        /// NoirComplet) are in "5c". SalleCommuneSansAura (key MemeSalleSansAura) is in "5b", and
        /// PortesSolides (key Solides) is in "8. Portes".
        /// </summary>
        internal static S OmbreActive, OmbreRallumage, OmbreAmbiance, SalleCommuneSansAura, PortesSolides;   // portes solides (creature + bots)
        /// <summary>
        /// The keys are Active, DelaiImmobile (3 s) and RegarderAutourPermis (true), in section
        /// "5d".
        /// </summary>
        internal static S InvisActive, InvisDelai, InvisRegarder;   // invisibilite apres immobilite prolongee

        // --- mini-monstres ---
        internal static S MiniTaille, MiniVitesse, MiniVitesseChasse, MiniVue, MiniOuie, MiniCapture, MiniVitessePossession;
        /// <summary>
        /// The keys are TrajetMin (15 m), TrajetMax (40 m), DureeMaxPossession (20 s),
        /// RetourApresPossession (10 s), RetourApresLampe (15 s), LampeTemps (0.15 s),
        /// ImmuniteApres (8 s) and DistanceApparition (18 m).
        /// </summary>
        internal static S MiniTrajetMin, MiniTrajetMax, MiniDureeMax, MiniRetour, MiniRetourLampe, MiniLampeTemps, MiniImmunite, MiniApparitionDistance;

        // --- explorateur minuscule ---
        internal static S PetitActif, PetitTaille, PetitConso, PetitEnergieMin, PetitVitesse;
        /// <summary>
        /// Stored under the key BotsAussi in section "5e" with a default of true.
        /// </summary>
        internal static S PetitBots;                 // les bots retrecissent aussi
        /// <summary>
        /// The keys are RemplaceAccroupi (true), ConsoSeulementEnBougeant (true), SeuilImmobile
        /// (0.25 m/s) and AttendreLaPlace (true).
        /// </summary>
        internal static S PetitRemplaceAccroupi, PetitConsoEnBougeant, PetitSeuilImmobile, PetitAttendrePlace;
        /// <summary>
        /// Bound in section "5i. Repos". Multiplicateur 2.5 means 2.5 times the normal recharge,
        /// and 1 means no bonus. DelaiImmobile is 1 s.
        /// </summary>
        internal static S ReposActif, ReposMultiplicateur, ReposDelai;      // bonus de recharge quand on ne fait rien (explorateurs)
        /// <summary>
        /// The keys are Paillettes and PaillettesVuesParCreature, both defaulting to true.
        /// </summary>
        internal static S PaillettesActives, PaillettesCreature;
        /// <summary>
        /// CriSourisPortee defaults to 18 m (range 3–60). The volume of those cries is the personal
        /// SourisVolume entry, not this one.
        /// </summary>
        internal static S SkinSouris, CriSouris, CriSourisPortee;           // apparence et cris de souris
        /// <summary>
        /// The keys are OrbesTropGrosses, AucunObjet and CourseSilencieuse, all defaulting to true.
        /// </summary>
        internal static S PetitSansOrbes, PetitMainsVides, PetitCourseSilencieuse;

        // --- trous de rat et boules a rat (leges par manche) ---
        internal static S TrousActifs, TrousNombre, TrousBouchage, TrousChoix;
        /// <summary>
        /// All are in section "5h". The defaults are 5 balls, a ×2.4 speed, breaking above 2.6 m/s
        /// on impact or 7 m/s when thrown, reappearing after 30 s, an 18 m break noise and a 10 m
        /// rolling noise every 1.5 s.
        /// </summary>
        internal static S BoulesActives, BoulesNombre, BoulesVitesse, BoulesVitesseChoc, BoulesCasseLancer, BoulesReapparition, BoulesBruit, BoulesRoulement, BoulesRoulementIntervalle;
        /// <summary>
        /// Bound in section "5f. Lampe" under the key ClicDroit with a default of true.
        /// </summary>
        internal static S LampeClicDroit;      // explorateurs : clic droit sur la lampe

        // --- generateurs ---
        internal static S GenActifs, GenNombre, GenCoups;
        /// <summary>
        /// The keys are ReparationDuree (10 s), ReparationRayon (2.2 m), PerteParSeconde (0.01) and
        /// DelaiAvantRecasser (20 s). Worked decay: at 0.01 per second, half-done progress left
        /// alone drains to zero in 50 s.
        /// </summary>
        internal static S GenReparation, GenRayon, GenOubli, GenDelai;      // reparation independante du sprint
        /// <summary>
        /// GenNoirceur is limited to 0–1. GenVisibilite (key VisibiliteFantomes) goes up to 3, and
        /// 0 hides the outlines.
        /// </summary>
        internal static S GenNoirceur, GenVisibilite;
        // --- poupees vivantes ---
        internal static S PoupeesEnLiberteBase, PoupeesEnLiberteParExplorateur, PoupeesEnLiberteMax, PoupeeDelaiNouvelle;
        /// <summary>
        /// The keys are PauseMin (6 s, range 0–120) and PauseMax (18 s, range 0–240).
        /// </summary>
        internal static S PoupeePauseMin, PoupeePauseMax;
        // --- orbes a poupee ---
        internal static S OrbesActives, OrbesNombre, OrbesEcart, OrbesMoyennes, OrbesGrosses, OrbesDistanceExtraction;
        internal static S PoupeePointsEntiere, PoupeePointsAbimee, PointsPetite, PointsMoyenne, PointsGrosse, PoidsMoyenne, PoidsGrosseSeul, PriseGrosseSeul, PoidsGrosseDuo;
        internal static S PoupeesActives, PoupeeVitessePetite, PoupeeVitesseMoyenne, PoupeePromenade;
        internal static S PoupeeEndurancePetite, PoupeeEnduranceMoyenne, PoupeeEssoufflement;
        internal static S PoupeePeurVue, PoupeePeurProche, PoupeeDistanceExtracteur, PoupeeEloignementExtracteur;
        internal static S PoupeeCouine, PoupeeBruitCouine, PoupeeIntervalleCouine, PoupeeDebattement;
        internal static S PoupeesSeulementPetites;
        internal static S Cinematique, CinematiqueDistance, CinematiqueDuree;   // scene d'ouverture
        /// <summary>
        /// A ConfigEntry stored in the file, so once set to true the doll migration in Init is
        /// skipped on every later launch.
        /// </summary>
        internal static ConfigEntry<bool> HantiseMigree;          // memo : migration des poupees en liberte deja faite

        internal static S HantiseActive, HantisePart, HantiseDuree, HantiseVitesse;    // poupee possedante : ame qui s'empare du porteur
        internal static S HantiseDureeAnge;                                            // chasseur seul : un ange le libere
        internal static S HantiseCroixSalle, HantiseCroixAilleurs, HantiseCroixRayon;  // crucifix au sol dans le bucher : l'ame y fuit
        internal static S HantiseDelaiNouvelle;                                        // delai avant une nouvelle poupee des que la pourrie est brulee

        /// <summary>
        /// Builds a description that carries an AcceptableValueRange&lt;float&gt;. BepInEx clamps
        /// entries bound with it, so a VolumeChant of 1.5 written in the file is read back as 1.
        /// Only the directly bound float ConfigEntry fields use this helper.
        /// </summary>
        private static ConfigDescription Plage(string texte, float min, float max)
        {
            return new ConfigDescription(texte, new AcceptableValueRange<float>(min, max));
        }

        /// <summary>
        /// Must run once before anything reads a field, ReloadLocal, Pack or Unpack. Every field
        /// stays null until its bind line here has executed.
        /// </summary>
        internal static void Init()
        {
            // The second argument asks BepInEx to save on creation, so a fresh install ends up
            // with a Creature.cfg listing every bound key. Values already in the file win over the
            // defaults given to Bind.
            ConfigFile cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, "Creature.cfg"), true);
            // Kept in the static field because ReloadLocal needs the same ConfigFile instance
            // later.
            File = cfg;

            // --- partie ---
            Actif = cfg.Bind("1. Partie", "Actif", true, "Active le mode Creature (seul le reglage de l'HOTE compte).");
            // The default "Rotation" is used only when the file has no value for this key.
            JoueurCreature = cfg.Bind("1. Partie", "JoueurCreature", "Rotation", "Qui joue la creature : 'Hote', 'Aleatoire', 'Rotation' (chacun son tour) ou le pseudo exact d'un joueur.");
            // The explorers' head start, from 0 to 300 s with a default of 30 s.
            DelaiDepart = S.F(cfg, "1. Partie", "DelaiDepart", 30f, 0f, 300f, "Secondes d'avance des explorateurs avant l'arrivee de la creature.");
            // Stored under the key RetourApresMort rather than the field name, with a minimum of 3
            // s.
            RespawnCreature = S.F(cfg, "1. Partie", "RetourApresMort", 25f, 3f, 300f, "Secondes avant le retour de la creature si les explorateurs la tuent.");
            // Default 40 s, range 5–300. The 10 s cap after a volunteer enters the circle appears
            // only in the description, not as a separate setting.
            DureeSalleAttente = S.F(cfg, "1. Partie", "DureeSalleAttente", 40f, 5f, 300f, "Apres une victoire : temps maximum dans la salle d'attente avant la manche suivante (s). Des qu'un volontaire entre dans le cercle rouge, il reste au plus 10 s.");
            // Bound in section "1. Partie", although its companion settings for loot live in the 8
            // sections.
            SansChariot = S.Bo(cfg, "1. Partie", "SansChariot", true, "Pendant une manche Creature, les chariots (C.A.R.T.) sont retires : on porte les poupees a la main.");
            MasquerArgent = S.Bo(cfg, "1. Partie", "MasquerArgent", true, "Pendant une manche Creature, plus aucun argent a l'ecran : compteurs en haut, montants sur les objets, objectif en $ de l'extraction (remplace par le compteur d'orbes).");
            VoixDepuisMonstre = S.Bo(cfg, "1. Partie", "VoixDepuisMonstre", true, "La voix du joueur creature sort du monstre.");
            // The key is BattementCoeur, and its distance companion on the next line is
            // BattementCoeurDistance (12 m).
            CoeurActif = S.Bo(cfg, "1. Partie", "BattementCoeur", true, "L'ecran des explorateurs pulse doucement quand la creature approche.");
            CoeurDistance = S.F(cfg, "1. Partie", "BattementCoeurDistance", 12f, 2f, 60f, "Distance a partir de laquelle le coeur s'emballe (m).");

            // --- voix et yeux ---
            VoixPortee = S.F(cfg, "1c. Voix et yeux", "VoixCreaturePortee", 10f, 2f, 60f, "Le joueur creature parle dans son micro : les explorateurs a moins de X m l'entendent sortir du monstre (au-dela, rien). Parler la trahit.");
            VoixGrave = S.F(cfg, "1c. Voix et yeux", "VoixCreatureGrave", 0.72f, 0.4f, 1.2f, "Hauteur de la voix de la creature (1 = normale, plus petit = plus grave et plus lente, meconnaissable).");
            VoixEcho = S.Bo(cfg, "1c. Voix et yeux", "VoixCreatureEcho", true, "Echo de couloir de pierre sur la voix de la creature.");
            VoixDistordue = S.Bo(cfg, "1c. Voix et yeux", "VoixCreatureDistordue", false, "Ajoute la distorsion 'radio abimee' du jeu sur la voix de la creature.");
            // This opens the wall-eye group in section "1c", so the whole group sits next to the
            // voice settings in the file.
            YeuxMursActifs = S.Bo(cfg, "1c. Voix et yeux", "YeuxDesMurs", true, "Cruaute haute : des yeux de chair s'ouvrent dans les murs et au plafond. Un explorateur qui croise leur regard est trahi : la creature apprend ou il est. La lampe n'y peut rien, il faut detourner le regard. La creature ne voit pas les yeux.");
            // A fraction of the gauge: 0.7 with CruauteMax 60 means the eyes start at 42 points.
            YeuxMursSeuil = S.F(cfg, "1c. Voix et yeux", "YeuxDesMursSeuil", 0.7f, 0.05f, 1f, "Cruaute a partir de laquelle les yeux apparaissent (0.7 = 70 % de la jauge).");
            // The field named Max is stored under the key YeuxDesMursIntervalleDebut and holds the
            // longer gap, 50 s, used just above the threshold.
            YeuxMursIntervalleMax = S.F(cfg, "1c. Voix et yeux", "YeuxDesMursIntervalleDebut", 50f, 5f, 300f, "Secondes entre deux yeux juste au-dessus du seuil.");
            // The field named Min is stored under the key YeuxDesMursIntervalleMax and holds the
            // shorter gap, 22 s, used with a full gauge. The field names and key names are
            // therefore crossed.
            YeuxMursIntervalleMin = S.F(cfg, "1c. Voix et yeux", "YeuxDesMursIntervalleMax", 22f, 5f, 300f, "Secondes entre deux yeux quand la jauge est pleine.");
            // Float range 1–12 even though it is a count, because S.F is the only numeric binder
            // used for shared settings here.
            YeuxMursMax = S.F(cfg, "1c. Voix et yeux", "YeuxDesMursSimultanes", 4f, 1f, 12f, "Nombre maximum d'yeux ouverts en meme temps (jauge pleine ; 2 juste au-dessus du seuil).");
            YeuxMursRevele = S.F(cfg, "1c. Voix et yeux", "YeuxDesMursRevele", 3f, 0.5f, 20f, "Secondes pendant lesquelles la creature suit la position de celui qui a croise un regard.");
            // Sight distance for the eyes, 12 m by default (range 2–40).
            YeuxMursPortee = S.F(cfg, "1c. Voix et yeux", "YeuxDesMursPortee", 12f, 2f, 40f, "Distance maximale (m) a laquelle croiser le regard d'un oeil compte.");
            YeuxRouges = S.Bo(cfg, "1c. Voix et yeux", "YeuxRouges", true, "Plus la cruaute monte, plus les yeux des joueurs rougissent ; vers 50 % les pupilles deviennent rouges, et au-dela les yeux luisent dans le noir.");

            // --- camion des exorcistes ---
            CamionExorciste = S.Bo(cfg, "1d. Camion des exorcistes", "Actif", true, "Pendant une manche Creature, le camion de depart devient l'unite mobile de la Societe de Sanctification : boiseries, crucifix, bougies, cercle de craie, sel, chapelets, encensoir, tableau d'enquete, lumiere ambree, chant grave.");
            CamionEcran = S.Bo(cfg, "1d. Camion des exorcistes", "Ecran", true, "L'ecran du camion devient le terminal de la Societe : ordre de mission, ames sanctifiees, presence, profanation, equipe, prieres.");
            // Chooses between the X/Y/Z/Angle placement below and the spot near the chalk circle.
            VitrinePoseActive = S.Bo(cfg, "1d. Camion des exorcistes", "VitrineChoisie", true, "true = la vitrine de la poupee (et Frere Ignace) est posee a l'endroit choisi avec le menu de test (F11 : Placer la vitrine devant moi), par rapport au camion. false = pres du cercle de craie.");
            // The placement values are relative to the truck, so they stay valid wherever the
            // truck ends up.
            VitrineX = S.F(cfg, "1d. Camion des exorcistes", "VitrineX", -15.6966f, -60f, 60f, "Position choisie de la vitrine, par rapport au camion (m).");
            VitrineY = S.F(cfg, "1d. Camion des exorcistes", "VitrineY", 1.65f, -20f, 20f, "Position choisie de la vitrine, par rapport au camion (m).");
            VitrineZ = S.F(cfg, "1d. Camion des exorcistes", "VitrineZ", -2.262183f, -60f, 60f, "Position choisie de la vitrine, par rapport au camion (m).");
            VitrineAngle = S.F(cfg, "1d. Camion des exorcistes", "VitrineAngle", 359.9223f, -360f, 360f, "Orientation choisie de la vitrine, par rapport au camion (degres).");
            // Personal volume: a ConfigEntry through Plage, clamped to 0–1.
            CamionVolume = cfg.Bind("1d. Camion des exorcistes", "VolumeChant", 0.35f, Plage("Reglage PERSONNEL : volume du chant grave dans le camion (0 = coupe).", 0f, 1f));

            // --- taille de la carte ---
            TailleActive = S.Bo(cfg, "1b. Taille de la carte", "Adapter", true, "Equilibrage selon la taille de la carte : sur une PETITE carte la creature entend moins loin, se concentre moins, sprinte moins, crie plus souvent, revient plus lentement, et l'objectif demande moins de points (et l'inverse, plus doux, sur une grande).");
            // Per the size descriptions, factor = surface / SurfaceReference, clamped to
            // FacteurMin–FacteurMax. A 650 m² map gives 650 / 1300 = 0.5, raised to 0.6, and a
            // 2600 m² map gives 2.0, lowered to 1.3.
            SurfaceReference = S.F(cfg, "1b. Taille de la carte", "SurfaceReference", 1300f, 50f, 10000f, "Surface au sol (m2) d'une carte 'normale' (facteur 1). Le journal indique la surface de chaque carte.");
            FacteurMin = S.F(cfg, "1b. Taille de la carte", "FacteurMin", 0.6f, 0.2f, 1f, "Facteur minimum (toute petite carte).");
            FacteurMax = S.F(cfg, "1b. Taille de la carte", "FacteurMax", 1.3f, 1f, 3f, "Facteur maximum (tres grande carte).");
            // Worked count from its description: the game's 5 rooms at level 1 plus the default 3
            // gives 8, and the game's own cap is 10 rooms.
            SallesEnPlus = S.F(cfg, "1b. Taille de la carte", "SallesEnPlus", 3f, 0f, 10f, "Cartes plus GRANDES des le premier niveau : le jeu genere 5 pieces au niveau 1 (+1 par niveau, 10 max) ; on ajoute ce nombre de pieces (niveau 1 : 8 pieces). 0 = taille normale du jeu.");
            // The same surface ratio, but capped at 2 instead of FacteurMax, so a 2600 m² map
            // keeps its factor of 2.0 for the doll count.
            FacteurMaxPoupees = S.F(cfg, "1b. Taille de la carte", "FacteurMaxPoupees", 2f, 1f, 4f, "Nombre de poupees en liberte selon la surface de la carte : facteur = surface / SurfaceReference, borne a ce maximum (grande carte = plus de poupees).");

            // --- creature ---
            VitesseMarche = S.F(cfg, "2. Creature", "VitesseMarche", 2.6f, 0.5f, 15f, "Vitesse normale (m/s).");
            // The run speed of 5 m/s is nearly twice the walk speed of 2.6 m/s. VitesseEpuise, at
            // 1.5 m/s, is slower than both.
            VitesseCourse = S.F(cfg, "2. Creature", "VitesseCourse", 5f, 0.5f, 20f, "Vitesse en traque (m/s).");
            // When true, DegatsAttaque below is not the damage source.
            CoupMortel = S.Bo(cfg, "2. Creature", "UnCoupMortel", true, "Un seul coup de griffes met un explorateur a terre (ses allies peuvent le ranimer). false = degats de DegatsAttaque.");
            // Worked: 35 damage against 100 HP leaves 65, then 30, and the third hit goes below
            // zero, which is the "3 coups" in the description.
            DegatsAttaque = S.F(cfg, "2. Creature", "DegatsAttaque", 35f, 1f, 200f, "Degats d'un coup si UnCoupMortel = false (un joueur a 100 PV de base : 3 coups).");
            PorteeAttaque = S.F(cfg, "2. Creature", "PorteeAttaque", 2.2f, 0.5f, 6f, "Portee du coup (m).");
            // The range reaches 270°, so the arc can be wider than a half circle.
            AngleAttaque = S.F(cfg, "2. Creature", "AngleAttaque", 160f, 10f, 270f, "Ouverture du coup devant la creature (degres) : un large ARC DE CERCLE, pas besoin de viser exactement. Tout pres (moins d'1 m) le coup prend encore plus large.");
            // Memo entry stored in the file itself, default false. It makes the conversion below
            // run once per file, not once per launch.
            ConfigEntry<bool> migrationArc = cfg.Bind("2. Creature", "MigrationArc", false, "Memo (automatique) : angle d'attaque deja passe a la nouvelle valeur.");
            // Skipped entirely once the memo is true, so a player who sets 80 afterwards keeps 80.
            if (!migrationArc.Value)
            {
                // Mathf.Approximately avoids an exact float comparison on a value read back from
                // text. Only an angle still equal to the old 80 is changed; any other value is
                // left as the player set it.
                if (Mathf.Approximately(AngleAttaque.V, 80f))
                    AngleAttaque.Save(160f);
                // Set even when the angle was not 80, so the check is not repeated on files that
                // already had a custom value.
                migrationArc.Value = true;
            }
            // The description ties the 1.5 s default to the game's 1.57 s attack animation.
            DureeAttaque = S.F(cfg, "2. Creature", "DureeAttaque", 1.5f, 0.3f, 4f, "Duree de l'attaque : la creature est ralentie pendant ce temps (animation du jeu : 1.57 s).");
            // The 0.5 s between click and impact is the explorers' dodge window. A 0 (allowed)
            // removes the window.
            DelaiImpact = S.F(cfg, "2. Creature", "DelaiImpact", 0.5f, 0f, 3f, "Temps entre le clic et l'impact : la fenetre d'esquive des explorateurs.");
            // Minimum 0.3 s between two attacks, default 2.6 s.
            RecuperationAttaque = S.F(cfg, "2. Creature", "RecuperationAttaque", 2.6f, 0.3f, 10f, "Delai entre deux attaques (s).");
            ForceProjection = S.F(cfg, "2. Creature", "ForceProjection", 9f, 0f, 60f, "Force avec laquelle un joueur touche est projete.");
            AssistanceVisee = S.F(cfg, "2. Creature", "AssistanceVisee", 15f, 0f, 90f, "Au moment de frapper, la creature se tourne vers la cible la plus proche dans ce cone (degres, 0 = aucune aide).");
            // With FenetreCoup 0.3 and DelaiImpact 0.5, the hit can land from 0.5 s to 0.8 s after
            // the click.
            FenetreCoup = S.F(cfg, "2. Creature", "FenetreCoup", 0.3f, 0f, 1.5f, "Duree pendant laquelle le coup touche, apres l'impact (s) : un coup 'balaye' au lieu d'un seul instant.");
            // Personal hit-feedback volume, through Plage (0–1).
            VolumeRetourCoup = cfg.Bind("2. Creature", "VolumeRetourCoup", 0.8f, Plage("Reglage PERSONNEL : volume des sons qui disent a la creature si son coup a touche un explorateur (0 = muet).", 0f, 1f));
            // Personal flag, so it is a plain ConfigEntry outside S.All.
            CameraSansSecousse = cfg.Bind("2. Creature", "CameraSansSecousse", true, "Reglage PERSONNEL : la camera de la creature ne tremble jamais (aucune secousse du jeu ni du mod).");
            Lueur = S.Bo(cfg, "2. Creature", "Lueur", true, "La creature emet une faible lueur rouge (les explorateurs la voient venir dans le noir).");
            // Stored under the key SkinSoeurAgathe; false keeps the game's own look.
            SkinAgathe = S.Bo(cfg, "2. Creature", "SkinSoeurAgathe", true, "Apparence Soeur Agathe pour la Robe : habit de nonne pourri et givre, petites mains givrees agrippees, guimpe, chapelet, masque de porcelaine fendu aux larmes noires, bouche cousue, braise au fond des orbites. false = apparence d'origine du jeu.");

            // --- endurance ---
            FatigueActive = S.Bo(cfg, "3. Endurance", "Active", true, "La creature ne peut pas traquer indefiniment.");
            // Range 10–1000, so the gauge can never be configured to zero.
            EnduranceMax = S.F(cfg, "3. Endurance", "EnduranceMax", 100f, 10f, 1000f, "Endurance maximale.");
            // Worked: 100 / 28 ≈ 3.6 s of sprint from a full gauge with the defaults.
            CoutCourse = S.F(cfg, "3. Endurance", "CoutCourse", 28f, 0f, 200f, "Endurance perdue par seconde de traque (100/28 = environ 3,5 s).");
            // Second memo entry, same pattern as MigrationArc: once true, the conversion is never
            // run again for this file.
            ConfigEntry<bool> migrationSprint = cfg.Bind("3. Endurance", "MigrationSprint", false, "Memo (automatique) : cout du sprint deja passe a la nouvelle valeur.");
            if (!migrationSprint.Value)
            {
                // Only a file still holding the old 14 goes to 28, which halves the sprint from
                // about 7.1 s to about 3.6 s at 100 endurance.
                if (Mathf.Approximately(CoutCourse.V, 14f))
                    CoutCourse.Save(28f);
                // Marked done whether or not a value changed, so a custom cost is not inspected
                // again.
                migrationSprint.Value = true;
            }
            // Worked: at 12 per second, refilling from 0 to 100 takes about 8.3 s, plus the
            // DureeEpuisement lock of 3 s when it hit 0.
            RecupEndurance = S.F(cfg, "3. Endurance", "Recuperation", 12f, 0f, 200f, "Endurance recuperee par seconde sans courir.");
            DureeEpuisement = S.F(cfg, "3. Endurance", "DureeEpuisement", 3f, 0f, 30f, "A 0, la creature est epuisee X secondes : lente, sans attaque.");
            // Exhausted speed, default 1.5 m/s.
            VitesseEpuise = S.F(cfg, "3. Endurance", "VitesseEpuise", 1.5f, 0.1f, 10f, "Vitesse quand elle est epuisee (m/s).");

            // --- ecoute et concentration ---
            MarcheSilencieuse = S.Bo(cfg, "4. Ecoute et concentration", "MarcheSilencieuse", true, "OBSOLETE (ignore) : marcher ne s'entend JAMAIS hors concentration. Sans concentration, la creature n'entend que la COURSE et les ACTIONS (attraper un objet, courir avec, pousser une porte, chocs, voix...). Concentree, elle entend tout ce qui bouge.");
            EcoutePas = S.F(cfg, "4. Ecoute et concentration", "RayonPas", 9f, 0f, 60f, "OBSOLETE (ignore) : marcher ne s'entend jamais hors concentration.");
            // On/off switch for the two object radii and the carrying interval bound just after
            // it.
            BruitPriseActif = S.Bo(cfg, "4. Ecoute et concentration", "BruitObjetsActif", true, "Attraper un objet (n'importe lequel) fait du bruit, et le porter en se deplacant aussi.");
            BruitPrise = S.F(cfg, "4. Ecoute et concentration", "RayonAttraperObjet", 14f, 0f, 80f, "Sans se concentrer, la creature entend un explorateur ATTRAPER un objet a moins de X m.");
            BruitPort = S.F(cfg, "4. Ecoute et concentration", "RayonPorterObjet", 10f, 0f, 80f, "Sans se concentrer, elle entend un explorateur qui se DEPLACE avec un objet a moins de X m.");
            BruitPortIntervalle = S.F(cfg, "4. Ecoute et concentration", "IntervallePorterObjet", 3f, 0.5f, 30f, "Un bruit toutes les X secondes de deplacement avec un objet en main (immobile = silencieux).");
            // On/off switch for RayonPorte and VitessePorteBruyante.
            BruitPorteActif = S.Bo(cfg, "4. Ecoute et concentration", "BruitPortesActif", true, "Pousser une porte d'un coup fait du bruit (l'ouvrir doucement reste silencieux).");
            BruitPorte = S.F(cfg, "4. Ecoute et concentration", "RayonPorte", 12f, 0f, 80f, "Sans se concentrer, elle entend une porte poussee d'un coup a moins de X m.");
            BruitPorteVitesse = S.F(cfg, "4. Ecoute et concentration", "VitessePorteBruyante", 2.2f, 0.3f, 20f, "Vitesse de rotation (rad/s) a partir de laquelle une porte poussee fait du bruit (plus bas = plus sensible).");
            // The run radius (16 m) is larger than the carry radius (10 m) and smaller than the
            // generic noise radius (20 m).
            EcouteCourse = S.F(cfg, "4. Ecoute et concentration", "RayonCourse", 16f, 0f, 80f, "Sans se concentrer, elle entend un explorateur qui COURT a moins de X m.");
            CourseVisibleRayon = S.F(cfg, "4. Ecoute et concentration", "CourseVisibleRayon", 9f, 0f, 60f, "Quand la creature SPRINTE, les explorateurs a moins de X m la voient en rouge a travers les murs (meme portee que la creature entend marcher ; 0 = jamais).");
            EcouteBruit = S.F(cfg, "4. Ecoute et concentration", "RayonBruits", 20f, 0f, 120f, "Sans se concentrer, elle entend les autres bruits (voix, objets...) a moins de X m.");
            // Concentration settings follow: warning, maximum length, recharge and its floor.
            ConcActive = S.Bo(cfg, "4. Ecoute et concentration", "ConcentrationActive", true, "Clic droit MAINTENU : la creature se fige et entend TOUTE la carte (tout explorateur qui bouge laisse son fantome)... mais les explorateurs la voient a travers les murs.");
            // The 2 s warning is part of the concentration's limit: with ConcDureeMax 6, full-map
            // hearing lasts at most the remaining time, if the warning counts toward the 6 s.
            ConcPreavis = S.F(cfg, "4. Ecoute et concentration", "ConcentrationPreavis", 2f, 0f, 10f, "Preavis (s) : des le clic droit la creature se fige et les chasseurs sont prevenus (\"ELLE VA ECOUTER\"), mais elle n'entend toute la carte qu'apres ce delai. Le temps pour eux de s'arreter de bouger.");
            ConcDureeMax = S.F(cfg, "4. Ecoute et concentration", "ConcentrationDureeMax", 6f, 1f, 30f, "Duree maximale d'une concentration (s).");
            // Worked from its description: a 3 s concentration out of 6 gives 25 × 3 / 6 = 12.5 s.
            // A 0.5 s one would give about 2.1 s, which ConcRechargeMin raises to 4 s.
            ConcRecharge = S.F(cfg, "4. Ecoute et concentration", "ConcentrationRecharge", 25f, 0f, 300f, "Recharge apres une concentration COMPLETE (s) ; une concentration courte recharge proportionnellement.");
            ConcRechargeMin = S.F(cfg, "4. Ecoute et concentration", "ConcentrationRechargeMin", 4f, 0f, 60f, "Recharge minimale, meme pour une concentration tres courte (s).");
            // Personal whisper volume for hunters, through Plage (0–1).
            ChuchotVolume = cfg.Bind("4. Ecoute et concentration", "VolumeChuchotements", 0.7f, Plage("Reglage PERSONNEL (chasseur) : volume des voix qui chuchotent pendant la concentration de la creature (0 = coupe).", 0f, 1f));
            // Personal echo volume for the creature player, separate from ChuchotVolume.
            ChuchotCreature = cfg.Bind("4. Ecoute et concentration", "ChuchotementsCreature", 0.3f, Plage("Reglage PERSONNEL (creature) : volume de l'echo des chuchotements que la creature entend pendant sa propre concentration (0 = coupe).", 0f, 1f));
            // Spontaneous screams; the three settings below set their spacing and how long each
            // one gives the creature away.
            CriActif = S.Bo(cfg, "4. Ecoute et concentration", "CriActif", true, "La creature hurle d'elle-meme de temps en temps : les explorateurs la voient alors a travers les murs, comme pendant une concentration.");
            CriIntervalleMin = S.F(cfg, "4. Ecoute et concentration", "CriIntervalleMin", 35f, 5f, 600f, "Temps minimum entre deux cris (s).");
            CriIntervalleMax = S.F(cfg, "4. Ecoute et concentration", "CriIntervalleMax", 70f, 5f, 900f, "Temps maximum entre deux cris (s).");
            CriDuree = S.F(cfg, "4. Ecoute et concentration", "CriDuree", 3.5f, 0.5f, 20f, "Pendant combien de temps un cri trahit sa position (s).");

            // --- perception ---
            DistanceVision = S.F(cfg, "5. Perception", "DistanceVision", 9f, 2f, 60f, "La creature voit dans la penombre jusqu'a X m ; au-dela, c'est la nuit.");
            // 0 means first person with the body hidden; 3 gives a view from behind.
            CameraDistance = S.F(cfg, "5. Perception", "CameraDistance", 0f, 0f, 8f, "Recul de la camera derriere la creature. 0 = PREMIERE PERSONNE (aux yeux de la Robe, son corps est masque pour toi) ; 3 = vue de dos.");
            // Used only when CameraDistance is above 0, per its description.
            CameraHauteur = S.F(cfg, "5. Perception", "CameraHauteur", 0.3f, -1f, 3f, "Vue de dos seulement : hauteur de la camera au-dessus des yeux.");
            // Mark lifetime from 1 to 120 s, default 8 s.
            DureeFantome = S.F(cfg, "5. Perception", "FantomeDuree", 8f, 1f, 120f, "Un son entendu laisse sa marque (fumee ou silhouette) X secondes a l'endroit du bruit.");
            FumeeDeSon = S.Bo(cfg, "5. Perception", "FumeeDeSon", true, "Ce que la creature voit d'un son : true = petite fumee floue a l'endroit exact du bruit (a travers les murs), qui s'efface en FantomeDuree ; false = silhouette figee de l'explorateur (ancienne regle).");
            // A noise within 3 m of a player is attributed to that player.
            FantomeRayon = S.F(cfg, "5. Perception", "FantomeRayonAttribution", 3f, 0.5f, 15f, "Un bruit a moins de X m d'un joueur est 'son' bruit.");
            // Applies only to bots: above 3.6 m/s a bot counts as running.
            SeuilVitesseCourse = S.F(cfg, "5. Perception", "SeuilVitesseCourse", 3.6f, 0.5f, 15f, "BOTS seulement : au-dessus de cette vitesse (m/s), un bot court. Les joueurs, eux, courent quand le jeu les met en sprint.");

            // --- cachette ---
            CachetteActive = S.Bo(cfg, "6. Cachette", "Active", true, "Silencieux (immobile, ou minuscule en mouvement) = la creature ne recoit aucun fantome de ce joueur. Seul le son compte : etre vu ne change rien.");
            // 0.3 s without noise before the green bar shows the player as silent.
            DelaiEntreeCachette = S.F(cfg, "6. Cachette", "DelaiEntree", 0.3f, 0f, 10f, "Secondes sans bruit avant d'etre silencieux (barre verte).");
            // Default 0, so by default only sound gives a silent player away.
            DistanceFlair = S.F(cfg, "6. Cachette", "DistanceFlair", 0f, 0f, 10f, "Si la creature passe a moins de X m, elle sent le joueur silencieux (0 = jamais : seul le son trahit).");
            RayonBruitRevele = S.F(cfg, "6. Cachette", "RayonBruitRevele", 2.5f, 0f, 30f, "Un bruit fait PAR un joueur (objet qu'il tient ou vient de lacher) a moins de X m le revele. Les bruits des autres ne trahissent pas un joueur silencieux.");
            // A revealed player cannot hide again for 3 s.
            DureeRevele = S.F(cfg, "6. Cachette", "DureeRevele", 3f, 0f, 60f, "Un joueur revele ne peut pas se recacher pendant X secondes.");

            // --- reanimation et dernier chasseur ---
            ReanimActive = S.Bo(cfg, "6b. Reanimation", "Active", true, "Un explorateur a terre laisse une aura visible par ses allies sur toute la carte (pas par la creature) ; rester pres de son corps le ranime.");
            // 10 s of presence near the body, range 1–120.
            ReanimDuree = S.F(cfg, "6b. Reanimation", "Duree", 10f, 1f, 120f, "Secondes a passer pres du corps pour ranimer (la progression redescend doucement si on s'eloigne).");
            ReanimRayon = S.F(cfg, "6b. Reanimation", "Rayon", 1.8f, 0.5f, 6f, "Distance au corps pour que la ranimation avance (m).");
            // Last-hunter timer group in "6c".
            DernierActif = S.Bo(cfg, "6c. Dernier chasseur", "Actif", true, "Quand il ne reste qu'UN explorateur debout (la manche en comptait au moins 2), un chrono se lance : il doit ranimer un allie ou finir l'objectif, sinon la creature gagne. Un explorateur seul des le depart joue sans chrono.");
            // 120 s by default, range 10–900.
            DernierDuree = S.F(cfg, "6c. Dernier chasseur", "Duree", 120f, 10f, 900f, "Duree du chrono en secondes (un peu plus longue sur une grande carte, un peu plus courte sur une petite). Repart a fond a chaque fois qu'on redevient le dernier.");
            DernierVeilleur = S.Bo(cfg, "6c. Dernier chasseur", "VeilleurBloqueChrono", true, "Tant qu'au moins un mort habite un Veilleur, le chrono du dernier chasseur est BLOQUE : la creature doit aller detruire le pantin pour que le temps s'ecoule. Camper le corps ne sert donc plus a rien.");
            DernierVeilleurPouls = S.F(cfg, "6c. Dernier chasseur", "VeilleurPouls", 6f, 0f, 60f, "(Plus utilise : quand il ne reste qu'un seul survivant, la creature voit les Veilleurs habites briller en orange EN PERMANENCE a travers les murs, silhouette debout et animee.)");
            // Default false, unlike the other switches in this group.
            DernierAntiCamp = S.Bo(cfg, "6c. Dernier chasseur", "AntiCamping", false, "Anti-camping : tant que la creature reste pres d'un corps a terre, le chrono du dernier chasseur est SUSPENDU. Camper le corps ne fait donc plus gagner : pendant ce temps, le dernier chasseur a toute la carte pour finir l'objectif.");
            // Suspension radius, default 10 m, range 2–40.
            DernierCampRayon = S.F(cfg, "6c. Dernier chasseur", "AntiCampingRayon", 10f, 2f, 40f, "Distance creature - corps (m) en dessous de laquelle le chrono est suspendu.");

            // --- ames et Veilleurs ---
            AmesActives = S.Bo(cfg, "6d. Ames et Veilleurs", "Actives", true, "Un explorateur mort devient une AME : il se promene librement (invisible pour les vivants, les morts se voient entre eux) et peut habiter un VEILLEUR (pantin de bois aux yeux lumineux) jusqu'a ce qu'on le reconstruise.");
            AmeVitesse = S.F(cfg, "6d. Ames et Veilleurs", "VitesseAme", 3.2f, 1f, 10f, "Vitesse de marche d'une ame (m/s ; course = x1.6).");
            AmeVue = S.F(cfg, "6d. Ames et Veilleurs", "VueAme", 22f, 6f, 200f, "Distance de vue d'une ame (monde gris et brumeux au-dela).");
            AmeVueCreature = S.F(cfg, "6d. Ames et Veilleurs", "AmeVoitCreature", 10f, 0f, 200f, "Une ame (hors Veilleur) ne voit la creature qu'a moins de X m : elle ne sert pas de radar.");
            // Float range 1–10, default 3.
            VeilleurNombre = S.F(cfg, "6d. Ames et Veilleurs", "NombreVeilleurs", 3f, 1f, 10f, "Veilleurs inanimes sur la carte (au moins nombre de morts + 1 ; un peu plus sur une grande carte).");
            VeilleurVitesse = S.F(cfg, "6d. Ames et Veilleurs", "VitesseVeilleur", 1.3f, 0.3f, 5f, "Vitesse d'un Veilleur habite (m/s) : il est LENT.");
            VeilleurDelaiReprise = S.F(cfg, "6d. Ames et Veilleurs", "DelaiReprise", 50f, 0f, 300f, "Apres la destruction de son Veilleur, un mort attend X s avant d'en habiter un autre (compte a partir du moment ou il est relache).");
            VeilleurDelaiMort = S.F(cfg, "6d. Ames et Veilleurs", "DelaiApresMort", 40f, 0f, 300f, "Un chasseur qui vient de mourir (griffes ou autre) attend X s avant de pouvoir habiter un Veilleur.");
            // 0 turns the sprint feast off.
            VeilleurFestinSprint = S.F(cfg, "6d. Ames et Veilleurs", "FestinSprintDuree", 5f, 0f, 30f, "Festin d'ame : pendant X s la creature sprinte (vitesse normale) SANS depenser d'endurance ; sa jauge est figee (pas de recharge non plus). Un bruit d'absorption s'entend sur toute la carte (0 = desactive).");
            // 0 turns the listening feast off.
            VeilleurFestin = S.F(cfg, "6d. Ames et Veilleurs", "FestinDuree", 10f, 0f, 60f, "Festin d'ame : la creature qui detruit un Veilleur habite entend toute la carte pendant X s (meme en bougeant). Le mort est enferme en elle et voit par ses yeux pendant ce temps (0 = pas de festin).");
            VeilleurRechargeLeurre = S.F(cfg, "6d. Ames et Veilleurs", "RechargeLeurre", 11f, 2f, 120f, "Clic gauche du Veilleur (bruit volontaire pour attirer la creature) : recharge en secondes.");
            VeilleurBruitLeurre = S.F(cfg, "6d. Ames et Veilleurs", "RayonLeurre", 22f, 3f, 200f, "La creature entend le leurre a moins de X m (toute la carte si elle se concentre).");
            VeilleurYeuxPortee = S.F(cfg, "6d. Ames et Veilleurs", "PorteeYeux", 12f, 2f, 40f, "Les yeux allumes du Veilleur reperent les mini-monstres jusqu'a X m (dans son regard, sans mur entre les deux).");
            VeilleurYeuxAngle = S.F(cfg, "6d. Ames et Veilleurs", "AngleYeux", 50f, 10f, 180f, "Demi-angle du regard du Veilleur (degres).");
            // A multiplier between 0.1 and 1, so it can only slow a mini-monster, never stop it.
            VeilleurRalentitMinis = S.F(cfg, "6d. Ames et Veilleurs", "RalentitMinis", 0.5f, 0.1f, 1f, "Mini-monstre dans le regard d'un Veilleur aux yeux allumes : vitesse x X, et les vivants le voient a travers les murs.");
            VeilleurVoixPortee = S.F(cfg, "6d. Ames et Veilleurs", "PorteeVoix", 16f, 2f, 100f, "Un mort dans un Veilleur parle aux vivants a moins de X m du Veilleur (sinon les morts ne parlent qu'entre eux).");
            // Crushing rule for an inhabited Veilleur, default true.
            VeilleurEcrasement = S.Bo(cfg, "6d. Ames et Veilleurs", "Ecrasement", true, "Un Veilleur habite est detruit si la creature lui passe dessus, ou si un chasseur lui saute / tombe dessus ou le percute en courant.");
            VeilleurBrule = S.Bo(cfg, "6d. Ames et Veilleurs", "BruleAuxBarrieres", true, "Un Veilleur habite qui se retrouve dans un sanctuaire (derriere le voile bleu : salle du bucher, chapelle) ou dans le cercle d un teleporteur prend feu et meurt aussitot (porte, lance ou teleporte, peu importe). Le mort doit attendre avant d en reprendre un.");
            // Stored under the key PorteePossession even though the field is named
            // VeilleurPorteeAppel.
            VeilleurPorteeAppel = S.F(cfg, "6d. Ames et Veilleurs", "PorteePossession", 3f, 1f, 10f, "Distance (m) a laquelle une ame peut habiter un Veilleur en le regardant.");
            VeilleurRepare = S.Bo(cfg, "6d. Ames et Veilleurs", "ReparerGenerateur", true, "Un Veilleur habite peut aider a reparer le generateur casse (en restant a cote, comme un chasseur).");
            // A Veilleur repairs at one sixth of a hunter's rate by default.
            VeilleurRepareLenteur = S.F(cfg, "6d. Ames et Veilleurs", "ReparationLenteur", 6f, 1f, 20f, "Un Veilleur repare X fois moins vite qu'un chasseur (6 = seul il lui faut 6 x ReparationDuree ; avec un chasseur il ne compte que pour 1/X).");
            VeilleurRepareAlerte = S.Bo(cfg, "6d. Ames et Veilleurs", "ReparationAlerte", true, "La creature est prevenue quand un Veilleur repare : le generateur casse devient orange (doucement pulse) sur son ecran + message.");
            // When true, a destroyed Veilleur loses the repair share it had added.
            VeilleurReparePerte = S.Bo(cfg, "6d. Ames et Veilleurs", "ReparationPerdue", true, "Un Veilleur detruit avant la fin de la reparation fait perdre toute la part qu'il avait ajoutee.");
            VeilleurSoigneCorps = S.Bo(cfg, "6d. Ames et Veilleurs", "ReconstruireSonCorps", true, "Un mort dans un Veilleur, pres de SON PROPRE corps, le reconstruit lui-meme (lentement, sans limite de fois). La creature est prevenue (corps en orange + message). Un allie vivant qui aide additionne sa vitesse. Veilleur detruit = sa part est perdue.");
            // Range 5–300 s.
            VeilleurSoinDuree = S.F(cfg, "6d. Ames et Veilleurs", "ReconstruireSonCorpsDuree", 45f, 5f, 300f, "Secondes pour qu'un Veilleur seul reconstruise son propre corps.");
            // Bound here but stored under section "6b. Reanimation"; entries are grouped by their
            // section string, not by the order of these calls.
            ProtectionRanimation = S.F(cfg, "6b. Reanimation", "Protection", 3f, 0f, 30f, "Un joueur qui vient d'etre ranime est intouchable par les griffes pendant X s (evite de le refaucher aussitot).");

            // --- lampe torche ---
            LumiereActive = S.Bo(cfg, "7. Lampe torche", "Active", true, "Une lampe braquee sur la tete de la creature l'aveugle.");
            LumiereDistance = S.F(cfg, "7. Lampe torche", "Distance", 7f, 1f, 30f, "Portee efficace (m).");
            // Required aim precision in degrees, default 16°.
            LumiereAngle = S.F(cfg, "7. Lampe torche", "Angle", 16f, 2f, 60f, "Precision requise (degres).");
            LumiereTempsExposition = S.F(cfg, "7. Lampe torche", "TempsExposition", 1f, 0.1f, 10f, "Secondes d'exposition pour aveugler.");
            LumiereDureeAveuglement = S.F(cfg, "7. Lampe torche", "DureeAveuglement", 3f, 0.5f, 20f, "Duree de l'aveuglement (s).");
            // A multiplier: 0.5 halves speed while blinded, and 0 is allowed by the range.
            LumiereRalentissement = S.F(cfg, "7. Lampe torche", "Ralentissement", 0.5f, 0f, 1f, "Ralentissement pendant l'aveuglement (0.5 = moitie).");
            // 12 s of immunity after each blinding.
            LumiereImmunite = S.F(cfg, "7. Lampe torche", "Immunite", 12f, 0f, 120f, "Immunite apres un aveuglement (s).");

            // --- portes ---
            PortesActives = S.Bo(cfg, "8. Portes", "Actives", true, "Les portes fermees bloquent la creature : elle doit les arracher a coups de griffe.");
            // Hits to break a door, default 2.
            CoupsPourCasser = S.F(cfg, "8. Portes", "CoupsPourCasser", 2f, 1f, 20f, "Nombre de coups pour arracher une porte (chaque coup s'entend de loin).");
            // Blocking distance, default 2.4 m.
            RayonVerrouPorte = S.F(cfg, "8. Portes", "RayonBlocage", 2.4f, 0.5f, 6f, "Distance a laquelle une porte fermee lui resiste (m).");
            // Stored under the key Solides in section "8. Portes".
            PortesSolides = S.Bo(cfg, "8. Portes", "Solides", true, "La creature (et les bots explorateurs) ne traversent plus les portes : une porte fermee arrete la creature net (il faut la frapper), une porte entrouverte est poussee.");
            // When true, a destroyed door can be rebuilt by looking at its frame.
            PortesReconstructibles = S.Bo(cfg, "8. Portes", "Reconstructibles", true, "Un explorateur qui garde les yeux sur l'encadrement d'une porte detruite la reconstruit.");
            ReparationDuree = S.F(cfg, "8. Portes", "DureeReconstruction", 10f, 1f, 120f, "Secondes a fixer l'encadrement pour reconstruire (detourner le regard remet a zero).");
            ReparationDistance = S.F(cfg, "8. Portes", "DistanceReconstruction", 3.5f, 1f, 10f, "Distance maximale a l'encadrement (m).");
            ReparationAngle = S.F(cfg, "8. Portes", "AngleReconstruction", 25f, 5f, 90f, "Precision du regard sur l'encadrement (degres).");

            // --- objets de valeur et teleporteur ---
            ObjetsCassables = S.Bo(cfg, "8b. Objets de valeur", "CreatureCasseLesObjets", true, "Les griffes de la creature abiment les objets de valeur. Jamais les poupees : ce sont ses enfants, elle ne peut pas leur faire de mal.");
            // Worked from its description: after two hits 1 − 0.35 × 2 = 0.30 of the value
            // remains, and the third hit drops it below the game's 15 % threshold.
            DegatsObjet = S.F(cfg, "8b. Objets de valeur", "DegatsParCoup", 0.35f, 0.05f, 1f, "Part de la valeur d'origine perdue a chaque coup (0.35 = 3 coups pour detruire un objet ; le jeu le detruit sous 15 %).");
            ProtectionExtraction = S.Bo(cfg, "8b. Objets de valeur", "ProtectionExtraction", true, "Un objet pose sur la plateforme d'extraction est encaisse : plus rien ne peut l'abimer.");
            // Bars the creature from the extractor room.
            SalleExtractionInterdite = S.Bo(cfg, "8b. Objets de valeur", "SalleExtractionInterdite", true, "Mur invisible : la creature ne peut pas entrer dans la salle de l'extracteur, et ses griffes n'y abiment aucune orbe.");
            // Teleporter group in section "8e".
            TeleActif = S.Bo(cfg, "8e. Teleporteur", "Actif", true, "Une 2e salle sanctuaire (petite salle en cul-de-sac, loin de l'extracteur, interdite a la creature) avec une machine reliee a une machine dans la salle de l'extracteur : on s'y teleporte dans les deux sens, AVEC la poupee qu'on porte.");
            // Both machines share one 30 s recharge after each trip.
            TeleRecharge = S.F(cfg, "8e. Teleporteur", "Recharge", 30f, 0f, 300f, "Apres chaque passage, les deux machines se rechargent pendant ce temps (s). Ceux qui etaient dans le cercle en meme temps partent ensemble.");
            // 2 s in the circle before leaving.
            TeleCharge = S.F(cfg, "8e. Teleporteur", "TempsDansLeCercle", 2f, 0.3f, 10f, "Temps a rester dans le cercle de la machine avant de partir (s).");
            // Picks between the chosen truck position and the default placement.
            TelePoseActive = S.Bo(cfg, "8e. Teleporteur", "PositionCamionChoisie", true, "true = la machine du camion est posee a l'endroit choisi avec le menu de test (F11 : Placer la machine du camion ICI), par rapport au camion.");
            TelePoseX = S.F(cfg, "8e. Teleporteur", "PositionCamionX", 0.8085182f, -60f, 60f, "Position choisie, par rapport au camion (m).");
            TelePoseY = S.F(cfg, "8e. Teleporteur", "PositionCamionY", 0.02467684f, -20f, 20f, "Position choisie, par rapport au camion (m).");
            TelePoseZ = S.F(cfg, "8e. Teleporteur", "PositionCamionZ", 0.9053017f, -60f, 60f, "Position choisie, par rapport au camion (m).");
            TelePoseYaw = S.F(cfg, "8e. Teleporteur", "PositionCamionAngle", 269.8947f, -360f, 360f, "Orientation choisie, par rapport au camion (degres).");
            // Surface cap of 70 m² for the chosen room.
            TeleSurfaceMax = S.F(cfg, "8e. Teleporteur", "SurfaceMaxSalle", 70f, 20f, 300f, "Surface au sol maximale (m2) de la salle choisie : petite salle pour ne pas trop reduire la zone de chasse.");
            // Default false: the far placement with only the circle forbidden.
            TeleBloquerSalle = S.Bo(cfg, "8e. Teleporteur", "BloquerLaSalle", false, "false = la 2e machine est posee le plus loin possible (a pied) de la machine du camion, dans une piece qui reste ouverte a la creature (seul le cercle de la machine lui est interdit). true = ancien systeme : petite salle en cul-de-sac interdite a la creature (souvent proche).");
            // Belongs to section "8b" even though it sits among the teleporter binds.
            Sanctuaire = S.Bo(cfg, "8b. Objets de valeur", "Sanctuaire", true, "Decor : un voile bleu translucide, ou flottent quelques croix, a chaque entree des zones interdites a la creature (salle de l'extracteur, camion, teleporteur).");
            ReapparitionObjets = S.Bo(cfg, "8b. Objets de valeur", "Reapparition", true, "Un objet de valeur detruit reapparait ailleurs sur la carte, au hasard.");
            // Delay from 1 to 600 s.
            DelaiReapparition = S.F(cfg, "8b. Objets de valeur", "DelaiReapparition", 20f, 1f, 600f, "Secondes avant qu'un objet detruit reapparaisse.");
            // Distance from players and the creature, 12 m by default.
            DistanceReapparition = S.F(cfg, "8b. Objets de valeur", "DistanceMinJoueurs", 12f, 0f, 60f, "Un objet reapparait a au moins X m de tous les joueurs et de la creature.");

            // --- butin : orbes fragiles ---
            OrbesActives = S.Bo(cfg, "8a. Butin - orbes fragiles", "Actives", true, "Le seul butin de la carte : des orbes fragiles (celles que lachent les monstres), dispersees au hasard. Les objets de valeur normaux n'apparaissent plus.");
            // Default 16 orbs. When ObjectifAuto is on, the description points to OrbesBase and
            // OrbesParExplorateur for the count instead.
            OrbesNombre = S.F(cfg, "8a. Butin - orbes fragiles", "Nombre", 16f, 1f, 80f, "Nombre d'orbes sur la carte en debut de manche (il en faut ObjetsAExtraire a l'extraction ; une orbe cassee reapparait ailleurs).");
            // Minimum spacing between orbs, default 7 m.
            OrbesEcart = S.F(cfg, "8a. Butin - orbes fragiles", "EcartMin", 7f, 0f, 40f, "Distance minimale entre deux orbes (m) : plus c'est grand, plus il faut fouiller toute la carte.");
            // Default 25 m on foot, with a separate floor of 40 % of the map's longest distance
            // from its description.
            OrbesDistanceExtraction = S.F(cfg, "8a. Butin - orbes fragiles", "DistanceMinExtracteur", 25f, 0f, 150f, "Distance minimale A PIED entre une orbe et l'extracteur (m). En plus, jamais moins de 40 % de la plus grande distance de la carte.");
            OrbesMoyennes = S.F(cfg, "8a. Butin - orbes fragiles", "PartMoyennes", 0.3f, 0f, 1f, "Proportion d'orbes moyennes.");
            // Worked shares: with 0.3 medium and 0.15 large, the remaining 0.55 are small. The two
            // ranges allow a sum above 1.
            OrbesGrosses = S.F(cfg, "8a. Butin - orbes fragiles", "PartGrosses", 0.15f, 0f, 1f, "Proportion de grosses orbes (le reste : petites).");
            // Points for a small doll, default 2.
            PointsPetite = S.F(cfg, "8a. Butin - orbes fragiles", "PointsPetite", 2f, 0f, 20f, "Points rapportes par une petite poupee (rapide, court longtemps : la plus dure a attraper).");
            PointsMoyenne = S.F(cfg, "8a. Butin - orbes fragiles", "PointsMoyenne", 1f, 0f, 20f, "Points rapportes par une poupee moyenne (plus lente, s'essouffle vite).");
            PointsGrosse = S.F(cfg, "8a. Butin - orbes fragiles", "PointsGrosse", 2f, 0f, 40f, "Points rapportes par une grosse poupee (comme la moyenne, mais a porter a deux).");
            PoidsMoyenne = S.F(cfg, "8a. Butin - orbes fragiles", "PoidsMoyenne", 1f, 1f, 20f, "Une poupee (orbe) moyenne pese X fois son poids normal (1 = normale).");
            // Weight multiplier 30 when held alone, 3 with two or more holders (PoidsGrosseDuo).
            PoidsGrosseSeul = S.F(cfg, "8a. Butin - orbes fragiles", "PoidsGrosseSeul", 30f, 1f, 200f, "Grosse orbe tenue par UN seul joueur : X fois son poids (impossible a soulever).");
            // Grip force reduced to 0.1 for a lone holder.
            PriseGrosseSeul = S.F(cfg, "8a. Butin - orbes fragiles", "PriseGrosseSeul", 0.1f, 0f, 1f, "Grosse orbe tenue par un seul joueur : force de prise reduite a X (1 = normale).");
            // Pyre points: a whole doll gives 2, a damaged one 1, and a fully dismembered one 0
            // per the next description.
            PoupeePointsEntiere = S.F(cfg, "8a. Butin - orbes fragiles", "PoupeePointsEntiere", 2f, 0f, 20f, "Points d'une poupee ENTIERE brulee sur le bucher.");
            PoupeePointsAbimee = S.F(cfg, "8a. Butin - orbes fragiles", "PoupeePointsAbimee", 1f, 0f, 20f, "Points d'une poupee ABIMEE (au moins un membre ou la tete arrache, mais pas completement demembree). Completement demembree : 0 point.");
            // Shared-carry weight, range 1–50.
            PoidsGrosseDuo = S.F(cfg, "8a. Butin - orbes fragiles", "PoidsGrosseDuo", 3f, 1f, 50f, "Grosse orbe tenue par 2 joueurs ou plus : X fois son poids (lourde mais portable).");

            // --- poupees vivantes ---
            PoupeesActives = S.Bo(cfg, "8f. Poupees vivantes", "Actives", true, "Le butin (orbes) prend la forme de POUPEES DE CHIFFON vivantes : elles se promenent, fuient les chasseurs, s'essoufflent, couinent quand on les porte. Deposees dans la salle de l'extracteur, elles s'endorment. Maintenues sous l'eau du BENITIER (pres de l'extracteur) pendant qu'elles se debattent, elles perdent leur ame : simple objet inerte, plus aucun couinement. Posees sans ame sur le BUCHER (l'extracteur), elles brulent et sont capturees ; encore vivantes, elles prennent feu et s'enfuient. false = orbes immobiles.");
            // The small doll's 3.3 m/s flight speed is above the medium/large 2.5 m/s.
            PoupeeVitessePetite = S.F(cfg, "8f. Poupees vivantes", "VitesseFuitePetite", 3.3f, 0.5f, 8f, "Vitesse de fuite d'une petite poupee (m/s). Un chasseur qui marche va un peu plus vite, en courant beaucoup plus vite.");
            PoupeeVitesseMoyenne = S.F(cfg, "8f. Poupees vivantes", "VitesseFuiteMoyenne", 2.5f, 0.5f, 8f, "Vitesse de fuite d'une poupee moyenne ou grosse (m/s).");
            // Walking speed, 0.9 m/s.
            PoupeePromenade = S.F(cfg, "8f. Poupees vivantes", "VitessePromenade", 0.9f, 0f, 4f, "Vitesse quand elle se promene sans danger (m/s).");
            // Worked endurance: a small doll flees 7 s, covering about 3.3 × 7 ≈ 23 m at default
            // speed before sitting down.
            PoupeeEndurancePetite = S.F(cfg, "8f. Poupees vivantes", "EndurancePetite", 7f, 0.5f, 60f, "Une petite poupee fuit X secondes avant d'etre essoufflee.");
            PoupeeEnduranceMoyenne = S.F(cfg, "8f. Poupees vivantes", "EnduranceMoyenne", 3.5f, 0.5f, 60f, "Une poupee moyenne ou grosse fuit X secondes avant d'etre essoufflee.");
            // 4 s sitting down, range 0–30.
            PoupeeEssoufflement = S.F(cfg, "8f. Poupees vivantes", "DureeEssoufflement", 4f, 0f, 30f, "Essoufflee, elle reste assise X secondes : c'est le moment de l'attraper.");
            // Sight distance 9 m, proximity distance 3.5 m.
            PoupeePeurVue = S.F(cfg, "8f. Poupees vivantes", "DistancePeurVue", 9f, 0f, 40f, "Elle fuit un chasseur qu'elle VOIT a moins de X m.");
            PoupeePeurProche = S.F(cfg, "8f. Poupees vivantes", "DistancePeurProche", 3.5f, 0f, 20f, "Elle fuit un chasseur a moins de X m, meme sans le voir (derriere elle, derriere un meuble).");
            // Hard distance limit of 4 m from the extractor room.
            PoupeeDistanceExtracteur = S.F(cfg, "8f. Poupees vivantes", "DistanceExtracteur", 4f, 0f, 30f, "Seule, elle ne s'approche jamais a moins de X m de la salle de l'extracteur (limite dure).");
            // Spawn and goal distance of 15 m.
            PoupeeEloignementExtracteur = S.F(cfg, "8f. Poupees vivantes", "EloignementExtracteur", 15f, 0f, 60f, "Une poupee ne CHERCHE jamais a aller vers l'extracteur, ni vers le teleporteur eloigne : ses buts de promenade et de fuite sont a plus de X m de la salle de l'extracteur ET du cercle des teleporteurs (si elle est deja plus pres, elle s'en eloigne), et une nouvelle poupee apparait toujours a plus de X m (assoupli sur les toutes petites cartes).");
            // Opening scene switch.
            Cinematique = S.Bo(cfg, "8f. Poupees vivantes", "Cinematique", true, "Scene d'ouverture : au debut de la manche, 5 ou 6 poupees attendent autour du bucher le plus proche de l'arrivee ; quand un chasseur approche, elles s'enfuient par la porte (ecran gris, vision brouillee pour les chasseurs proches).");
            // Trigger distance of 5 m.
            CinematiqueDistance = S.F(cfg, "8f. Poupees vivantes", "CinematiqueDistance", 5f, 1f, 15f, "Scene d'ouverture : distance (m) a laquelle un chasseur la declenche.");
            // Duration of 5.5 s, range 2–12.
            CinematiqueDuree = S.F(cfg, "8f. Poupees vivantes", "CinematiqueDuree", 5.5f, 2f, 12f, "Scene d'ouverture : duree (s) de l'ecran gris et des bandes noires.");
            // Squeak switch.
            PoupeeCouine = S.Bo(cfg, "8f. Poupees vivantes", "CouineQuandPortee", true, "Portee, elle se debat et COUINE regulierement : la creature voit alors son AURA ORANGE a travers les murs. Libre, une poupee ne fait AUCUN bruit.");
            // Squeak radius of 12 m.
            PoupeeBruitCouine = S.F(cfg, "8f. Poupees vivantes", "RayonCouine", 12f, 0f, 60f, "La creature entend une poupee qui couine a moins de X m.");
            // Squeak interval of 3.5 s.
            PoupeeIntervalleCouine = S.F(cfg, "8f. Poupees vivantes", "IntervalleCouine", 3.5f, 0.5f, 30f, "Une poupee portee couine toutes les X secondes environ.");
            // Worked from its description on a normal map: 3 + 1.1 × 1 = 4.1 gives 4 dolls for one
            // explorer, and 3 + 1.1 × 4 = 7.4 gives 7 for four. That count is then scaled by the
            // map factor and capped by EnLiberteMax.
            PoupeesEnLiberteBase = S.F(cfg, "8f. Poupees vivantes", "EnLiberteBase", 3f, 1f, 30f, "Peu de poupees a la fois pour garder la tension : nombre de poupees EN LIBERTE en meme temps = Base + ParExplorateur x E, multiplie par la taille de la carte (petite carte x0.6, grande x1.3). Une sur deux est possedante (8g) : il en faut donc un peu plus.");
            PoupeesEnLiberteParExplorateur = S.F(cfg, "8f. Poupees vivantes", "EnLiberteParExplorateur", 1.1f, 0f, 10f, "Poupees en liberte en plus par explorateur (1 explorateur : 4, 4 explorateurs : 7, sur une carte normale).");
            // Cap of 14 by default. A file migrated from the old value 7 holds 10 instead, because
            // the migration below writes 10.
            PoupeesEnLiberteMax = S.F(cfg, "8f. Poupees vivantes", "EnLiberteMax", 14f, 1f, 40f, "Jamais plus de X poupees en liberte en meme temps.");
            // When true, only small dolls appear and the 8a proportions are not applied.
            PoupeesSeulementPetites = S.Bo(cfg, "8f. Poupees vivantes", "SeulementPetites", true, "Uniquement des PETITES poupees (rapides, agiles). false = petites, moyennes et grosses (proportions de la section 8a).");
            // Replacement delay of 25 s. A rotten possessing doll uses HantiseDelaiNouvelle (12 s)
            // instead.
            PoupeeDelaiNouvelle = S.F(cfg, "8f. Poupees vivantes", "DelaiNouvellePoupee", 25f, 1f, 300f, "Quand une poupee est capturee (extracteur), brulee (bucher) ou dechiree, une nouvelle se reveille ailleurs apres X secondes, loin de tout le monde.");
            PoupeePauseMin = S.F(cfg, "8f. Poupees vivantes", "PauseMin", 6f, 0f, 120f, "Seule, une poupee reste immobile (tapie) au moins X secondes entre deux petites promenades.");
            // The range of PauseMax (0–240) is wider than that of PauseMin (0–120).
            PoupeePauseMax = S.F(cfg, "8f. Poupees vivantes", "PauseMax", 18f, 0f, 240f, "... et au plus X secondes. Plus c'est long, plus les croiser est rare (et surprenant).");
            // Struggle strength, 0–3.
            PoupeeDebattement = S.F(cfg, "8f. Poupees vivantes", "Debattement", 1f, 0f, 3f, "Force avec laquelle elle gigote quand on la porte (0 = aucune).");

            // --- poupees possedantes ---
            HantiseActive = S.Bo(cfg, "8g. Poupees possedantes", "Active", true, "Certaines poupees cachent une ame qui refuse l'eau benite. Rien ne les distingue. Quand on finit de la noyer, son ame sort et POSSEDE celui qui la tient : il est emmene vers la creature. Son corps pourrit aussitot (inutilisable pour l'objectif). Un allie qui tient un CRUCIFIX (il s'allume en main) et l'approche du possede le libere.");
            // 0.5 means one doll in two, per the description.
            HantisePart = S.F(cfg, "8g. Poupees possedantes", "Part", 0.5f, 0f, 1f, "Proportion de poupees possedantes (0.5 = une sur deux, tirees par paires : jamais de longue serie).");
            // Possession lasts 20 s.
            HantiseDuree = S.F(cfg, "8g. Poupees possedantes", "DureePossession", 20f, 2f, 120f, "Le possede est emmene vers la creature pendant X secondes (sauf crucifix).");
            // The possessed player is led away at 2 m/s.
            HantiseVitesse = S.F(cfg, "8g. Poupees possedantes", "VitessePossession", 2f, 0.5f, 6f, "Vitesse a laquelle le possede est emmene (m/s) : lent, pour que les allies le rattrapent.");
            // An angel frees a lone hunter after 3 s.
            HantiseDureeAnge = S.F(cfg, "8g. Poupees possedantes", "DureeAvantAnge", 3f, 0.5f, 20f, "Chasseur SEUL (seul des le debut, ou dernier chasseur debout) : un ange le libere au bout de X secondes.");
            // Crucifix counts: 5 in the pyre room, 3 elsewhere.
            HantiseCroixSalle = S.F(cfg, "8g. Poupees possedantes", "CrucifixSalleBucher", 5f, 0f, 12f, "Crucifix poses par terre dans la salle du bucher.");
            HantiseCroixAilleurs = S.F(cfg, "8g. Poupees possedantes", "CrucifixAilleurs", 3f, 0f, 12f, "Crucifix poses par terre ailleurs sur la carte (pour rattraper un possede deja loin).");
            // Release radius of 2.2 m.
            HantiseCroixRayon = S.F(cfg, "8g. Poupees possedantes", "CrucifixRayon", 2.2f, 0.5f, 6f, "Un crucifix allume (tenu en main) a moins de X m du possede le libere.");
            HantiseDelaiNouvelle = S.F(cfg, "8g. Poupees possedantes", "DelaiNouvellePoupee", 12f, 1f, 300f, "Une poupee possedante pourrie est remplacee apres X secondes (plus vite qu'une poupee capturee).");
            // Third memo, kept as a static field because it is declared with the other doll
            // settings.
            HantiseMigree = cfg.Bind("8g. Poupees possedantes", "MigrationFaite", false, "Memo (automatique) : nombre de poupees en liberte deja passe aux nouvelles valeurs.");
            // Runs only on files whose memo is still false.
            if (!HantiseMigree.Value)
            {
                // Old 2 becomes 3; any other base is left alone.
                if (Mathf.Approximately(PoupeesEnLiberteBase.V, 2f))
                    PoupeesEnLiberteBase.Save(3f);
                // Old 0.75 becomes 1.1.
                if (Mathf.Approximately(PoupeesEnLiberteParExplorateur.V, 0.75f))
                    PoupeesEnLiberteParExplorateur.Save(1.1f);
                // Old 7 becomes 10 (not the current default of 14).
                if (Mathf.Approximately(PoupeesEnLiberteMax.V, 7f))
                    PoupeesEnLiberteMax.Save(10f);
                // Marked done after the three checks, so later edits to these values survive.
                HantiseMigree.Value = true;
            }

            // --- gore ---
            GoreActif = S.Bo(cfg, "8h. Gore", "Actif", true, "Les poupees se DECHIRENT : un choc violent (lancee contre un mur, chute) arrache un bras ou une jambe, puis la tete. Sang, trainees, morsures, murmures, poupees petrifiees, la creature recoud ses enfants, et un compteur de cruaute cache qui degrade la carte. false = aucun gore.");
            GoreSangPremiereManche = S.Bo(cfg, "8h. Gore", "SangDesLaPremiereManche", false, "true = du sang des le premier choc. false (conseille) = d'abord seulement du rembourrage ; le sang apparait avec les blessures, les manches qui passent et la cruaute.");
            // Wound threshold of 6 m/s of velocity change; 9 m/s (next line) tears a limb at once.
            GoreChocTache = S.F(cfg, "8h. Gore", "ChocTache", 6f, 2f, 30f, "Choc (variation de vitesse en m/s) a partir duquel la poupee est blessee : tache de sang (ou bourre) a l'impact. 3 blessures = un membre arrache.");
            GoreChocDechirure = S.F(cfg, "8h. Gore", "ChocDechirure", 9f, 3f, 40f, "Choc a partir duquel un membre est arrache d'un coup.");
            // Range 0–4 limbs; 0 lets the head go on the first tear.
            GoreTeteApres = S.F(cfg, "8h. Gore", "TeteApresMembres", 3f, 0f, 4f, "La tete ne peut etre arrachee qu'une fois X membres perdus. Tete arrachee = la poupee meurt (son ame s'en va : elle peut alors etre brulee).");
            // A doll carried without pause for 30 s bites.
            GorePortMorsure = S.F(cfg, "8h. Gore", "TempsAvantMorsure", 30f, 5f, 300f, "Portee sans arret pendant X secondes, elle est a bout : elle MORD (le porteur la lache et perd de l'energie), la fois suivante elle s'arrache un bras pour s'enfuir.");
            GoreMorsureEnergie = S.F(cfg, "8h. Gore", "MorsureEnergie", 12f, 0f, 100f, "Energie perdue par le chasseur mordu.");
            // Shake threshold: acceleration above 35 m/s² counts.
            GoreSecousseSeuil = S.F(cfg, "8h. Gore", "SecousseSeuil", 35f, 5f, 300f, "Secouer une poupee portee (acceleration au-dessus de X m/s2) l'affole tres vite ; trop secouee, un membre se dechire.");
            // Worked from its description: held 10 m/s² over the 35 m/s² threshold, it takes 12 s
            // to reach the 120 default.
            GoreSecousseQuantite = S.F(cfg, "8h. Gore", "SecousseQuantite", 120f, 10f, 2000f, "Quantite de secousse (somme de l'exces d'acceleration x temps) qui la pousse a bout. Plus petit = plus fragile.");
            GoreRecoudre = S.Bo(cfg, "8h. Gore", "CreatureRecoud", true, "La creature qui reste immobile tout pres d'une poupee mutilee lui recoud un membre.");
            GoreRecoudreDuree = S.F(cfg, "8h. Gore", "RecoudreDuree", 3f, 0.5f, 30f, "Secondes immobile pres d'elle pour recoudre un membre.");
            GoreRecoudreRayon = S.F(cfg, "8h. Gore", "RecoudreRayon", 1.8f, 0.5f, 5f, "Distance maximale (m) entre la creature et la poupee a recoudre.");
            GorePetrifieRayon = S.F(cfg, "8h. Gore", "PetrifieRayon", 7f, 0f, 30f, "Une poupee qui voit (a moins de X m) le lieu ou une autre vient d'etre dechiree se fige et tremble au lieu de fuir.");
            GorePetrifieDuree = S.F(cfg, "8h. Gore", "PetrifieDuree", 6f, 0f, 60f, "Duree (s) pendant laquelle elle reste petrifiee.");
            // Multiplier on cruelty gain, 0–5; 0 means the gauge never rises.
            GoreCruaute = S.F(cfg, "8h. Gore", "CruauteMultiplicateur", 1f, 0f, 5f, "Vitesse a laquelle monte le compteur de cruaute cache, PROPRE A CHAQUE NIVEAU (il repart de zero a chaque niveau) : membres arraches, tetes, noyades, poupees brulees vives. Plus il monte, plus le niveau se degrade : lumieres, brouillard et ambiance qui rougissent, lampes qui vacillent et s'eteignent, petites mains sur les murs, murs qui suintent, creature plus forte, fin differente. 0 = jamais.");
            // Worked from its description: a doll that loses four limbs and then its head gives 4
            // × 1 + 4 = 8 points, so 60 / 8 = 7.5 dolls, the "7 a 8" of the text.
            GoreCruauteMax = S.F(cfg, "8h. Gore", "CruauteMax", 60f, 5f, 400f, "Points de cruaute pour remplir la jauge (membre 1, tete 4, poupee brulee vive 2 ; la noyade ne compte pas). 60 = environ 7 a 8 poupees massacrees. Paliers tous les 20 % : 20 % les poupees ont plus peur ; 40 % ta lampe vacille ; 80 % la creature entend plus loin, court plus vite et voit le sang frais a travers les murs ; 100 % le RITUEL du cercle impie peut bannir la creature.");
            // Ritual duration, 25 s by default.
            GoreRituel = S.F(cfg, "8h. Gore", "RituelDuree", 25f, 3f, 180f, "Secondes a rester dans le cercle impie (jauge pleine) pour bannir la creature : les chasseurs gagnent. Un coup de la creature fait perdre la moitie.");
            // Exorcists' departure switch.
            DepartExorcistes = S.Bo(cfg, "8h. Gore", "DepartExorcistes", true, "Cruaute elevee : les exorcistes PNJ abandonnent la mission (\"Ca degenere ici, on n'a pas signe pour ca\") et quittent la carte. Le bucher s'eteint (plus aucun point), le benitier se vide, le voile bleu tombe : la creature passe partout (salle du bucher, chapelle, cercles des teleporteurs, sans jamais pouvoir s'y teleporter). Jauge pleine : le bucher s'effondre et un SECOND cercle impie s'ouvre a sa place. Il ne reste que le rituel.");
            DepartSeuil = S.F(cfg, "8h. Gore", "DepartSeuil", 0.75f, 0.05f, 0.99f, "Part de la jauge de cruaute (0..1) a laquelle les exorcistes s'en vont (0.75 = aux trois quarts).");

            // --- telsarix et possession de poupee ---
            TelsarixActive = S.Bo(cfg, "8i. Telsarix (poupee au couteau)", "Actif", true, "La TELSARIX : une poupee arme d'un couteau de l'ombre. Elle traque les chasseurs et les poignarde dans le dos (cri entendu par la creature + saignement : une trainee de sang qu'elle voit luire), puis s'enfuit. Jamais une souris, jamais le dernier chasseur, jamais un chasseur a terre ni celui qui le ranime, jamais derriere le voile bleu. Pour lui faire lacher le couteau : la cogner 3 fois contre un mur (la cruaute monte a chaque coup). Sinon : l'enfermer dans un coffre a jouets (un peu de cruaute ; elle s'en libere seule, ou la creature vient l'ouvrir, toujours avec son couteau). Portee, elle ne frappe pas et garde son couteau.");
            // Doll possession group in section "8j".
            PossActive = S.Bo(cfg, "8j. Possession de poupee", "Actif", true, "La creature joueur, PENDANT SA CONCENTRATION (clic droit maintenu), voit toutes les poupees libres a travers les murs : elle en vise une et clic gauche = elle saute dedans, n'importe ou sur la carte. Sa Robe reste figee a sa place, INVISIBLE, et l'attend sans rien faire. La poupee a un couteau : clic gauche = coup de couteau, MAJ = courir, ESPACE = sauter, clic droit = retourner dans la Robe. Aucune limite de duree.");
            PossMarche = S.F(cfg, "8j. Possession de poupee", "VitesseMarche", 3.2f, 0.5f, 8f, "Vitesse de la poupee possedee qui marche (m/s).");
            PossCourse = S.F(cfg, "8j. Possession de poupee", "VitesseCourse", 5f, 0.5f, 10f, "Vitesse de la poupee possedee qui court (MAJ) (m/s).");
            PossPortee = S.F(cfg, "8j. Possession de poupee", "PorteeCouteau", 1.9f, 0.5f, 5f, "Portee du coup de couteau de la poupee possedee (m), dans un large arc devant elle. Une souris est touchee d'un peu plus loin (x1,15).");
            // Minimum time between two hits that land.
            PossDelaiCoup = S.F(cfg, "8j. Possession de poupee", "DelaiEntreDeuxCoups", 4f, 0.5f, 60f, "Secondes minimum entre deux coups de couteau qui TOUCHENT (un coup dans le vide : 0,7 s).");
            // Worked: 0.6 makes a stabbed hunter 40 % slower, so a 5 m/s run becomes 3 m/s for 10
            // s by default.
            PossRalenti = S.F(cfg, "8j. Possession de poupee", "Ralentissement", 0.6f, 0.1f, 1f, "Chasseur poignarde : sa vitesse est multipliee par X (0.6 = 40 % plus lent). Aucun degat. Une SOURIS poignardee, elle, est a terre sur le coup (corps normal, ranimable).");
            PossRalentiDuree = S.F(cfg, "8j. Possession de poupee", "RalentissementDuree", 10f, 0f, 60f, "Secondes pendant lesquelles le chasseur poignarde est ralenti (il saigne aussi, voir 8i/Saignement).");
            PossRecharge = S.F(cfg, "8j. Possession de poupee", "RechargeSortie", 3f, 0f, 300f, "Secondes avant de pouvoir posseder une poupee apres en etre sortie (clic droit).");
            PossRechargeDesarmee = S.F(cfg, "8j. Possession de poupee", "RechargeDesarmee", 20f, 0f, 300f, "Secondes de recharge quand les chasseurs lui ont arrache son couteau (cognee 3 fois contre un mur, voir 8i/CoupsPourLacher).");
            PossRechargeCoffre = S.F(cfg, "8j. Possession de poupee", "RechargeCoffre", 40f, 0f, 300f, "Secondes de recharge quand les chasseurs l'ont enfermee dans un coffre a jouets.");
            PossRechargeDetruite = S.F(cfg, "8j. Possession de poupee", "RechargeDetruite", 15f, 0f, 300f, "Secondes de recharge quand la poupee est brulee, NOYEE dans l'eau benite (son ame est rejetee dans la Robe), demembree, ou entre dans la salle de l'extracteur. Tenue par un chasseur, la creature ne peut RIEN faire (ni frapper, ni sortir) : c'est lui qui decide.");
            // Switch between the possessed-doll-only knife and the older self-arming mode.
            TelsarixAutonome = S.Bo(cfg, "8i. Telsarix (poupee au couteau)", "TelsarixAutonome", false, "false (conseille) = seule la poupee POSSEDEE par la creature a un couteau (voir 8j). true = ancien mode : des poupees s'arment toutes seules (couteaux de l'ombre au sol) et traquent les chasseurs.");
            TelsarixCouteaux = S.F(cfg, "8i. Telsarix (poupee au couteau)", "CouteauxAuSol", 3f, 0f, 8f, "Couteaux de l'ombre poses au sol au debut du niveau (intouchables : seules les poupees peuvent les prendre). Une poupee qui passe dessus peut s'armer.");
            // Worked from its description: 1 armed doll at 0 %, 2 at 40 %, 3 at 80 %, plus one
            // from 40 % with four or more hunters.
            TelsarixMax = S.F(cfg, "8i. Telsarix (poupee au couteau)", "ArmeesMax", 1f, 0f, 4f, "Poupees armees en meme temps a 0 % de cruaute. +1 a 40 %, +1 a 80 % (et +1 des 40 % a 4 chasseurs ou plus).");
            TelsarixArriveeArmee = S.F(cfg, "8i. Telsarix (poupee au couteau)", "ArriveeArmee", 0.15f, 0f, 1f, "A partir de 40 % de cruaute : chance qu'une poupee qui se reveille arrive DEJA armee (+10 % a 60 %, +20 % a 80 %).");
            // Worked: 30 s between stabs, a quarter less from 60 % cruelty, giving 22.5 s.
            TelsarixDelaiCoup = S.F(cfg, "8i. Telsarix (poupee au couteau)", "DelaiEntreDeuxCoups", 30f, 5f, 180f, "Secondes minimum entre deux coups de couteau d'une meme poupee (un quart de moins a partir de 60 % de cruaute).");
            TelsarixSaignement = S.F(cfg, "8i. Telsarix (poupee au couteau)", "Saignement", 12f, 0f, 60f, "Secondes pendant lesquelles le chasseur poignarde saigne (gouttes que la creature voit luire).");
            // Energy lost per stab, 8.
            TelsarixEnergie = S.F(cfg, "8i. Telsarix (poupee au couteau)", "EnergiePerdue", 8f, 0f, 100f, "Energie perdue par le chasseur poignarde (jamais de degats de vie, jamais a terre).");
            // With the default of 3 hits to disarm, one Telsarix costs 3 x 0.25 = 0.75 points, less
            // than one torn limb.
            TelsarixCruauteChoc = S.F(cfg, "8i. Telsarix (poupee au couteau)", "CruauteParCoup", 0.25f, 0f, 5f, "Cruaute ajoutee A CHAQUE FOIS qu'on la cogne contre un mur pour lui faire lacher son couteau (1 = un membre arrache).");
            TelsarixCoups = S.F(cfg, "8i. Telsarix (poupee au couteau)", "CoupsPourLacher", 3f, 1f, 10f, "Nombre de fois qu'il faut la cogner contre un mur (ou la projeter) avant qu'elle lache son couteau.");
            // Worked: 0.08 per chest against 0.25 per wall hit, so one chest costs about a third
            // of a single hit.
            TelsarixCruauteCoffre = S.F(cfg, "8i. Telsarix (poupee au couteau)", "CruauteCoffre", 0.08f, 0f, 5f, "Cruaute ajoutee quand on l'enferme dans un coffre (bien moins que la cogner). Elle en ressort avec son couteau.");
            TelsarixCoffres = S.F(cfg, "8i. Telsarix (poupee au couteau)", "Coffres", 3f, 0f, 8f, "Coffres a jouets poses contre les murs des pieces (un peu plus sur une grande carte). Une poupee armee lachee dedans y est enfermee.");
            TelsarixCoffreDuree = S.F(cfg, "8i. Telsarix (poupee au couteau)", "CoffreDuree", 70f, 10f, 600f, "Secondes avant qu'elle se libere toute seule du coffre (elle sort furieuse et file vers celui qui l'a enfermee).");
            TelsarixFurie = S.F(cfg, "8i. Telsarix (poupee au couteau)", "FurieDuree", 15f, 0f, 60f, "A sa sortie du coffre : X s de furie (impossible a attraper, plus rapide, frappe meme de face celui qui l'a enfermee).");
            TelsarixLiberation = S.F(cfg, "8i. Telsarix (poupee au couteau)", "LiberationCreature", 3f, 0.5f, 20f, "La creature immobile contre un coffre ferme pendant X s l'ouvre et libere son enfant (fracas, et les chasseurs la voient a travers les murs 3 s).");
            TelsarixLiberationDelai = S.F(cfg, "8i. Telsarix (poupee au couteau)", "LiberationDelai", 60f, 0f, 300f, "Secondes entre deux liberations par la creature.");
            // Stored in section "8h. Gore" despite its place among the Telsarix binds. With default
            // ranges at full cruelty, the run radius of 16 m becomes 16 x 1.25 = 20 m.
            GoreColereEcoute = S.F(cfg, "8h. Gore", "ColereEcoute", 1.25f, 1f, 3f, "Cruaute au maximum : les portees d'ecoute de la creature sont multipliees par X (sa colere).");
            // Personal, so it is bound through Plage rather than S.F; clamped to 0–1.
            TelsarixMusiqueVolume = cfg.Bind("0c. Gore (perso)", "BoiteAMusiqueVolume", 0.7f, Plage("Reglage PERSONNEL : volume de la boite a musique qui joue quand tu regardes une poupee au couteau (0 = muette).", 0f, 1f));
            // Personal integer, not bound through Plage; the 20–600 limit is its own
            // AcceptableValueRange<int>.
            GoreSangMax = cfg.Bind("0c. Gore (perso)", "LimiteTaches", 250, new ConfigDescription("Reglage PERSONNEL : nombre maximum de taches et gouttes de sang gardees a la fois (les plus vieilles disparaissent). Baisse-le si ton PC rame.", new AcceptableValueRange<int>(20, 600)));

            // --- objectif et renforts ---
            ObjectifActif = S.Bo(cfg, "8c. Objectif et renforts", "Actif", true, "Les explorateurs gagnent la manche en deposant assez d'objets de valeur sur une plateforme d'extraction.");
            // Fixed objective used when AdapterAuNombreDeJoueurs is false.
            ObjectifObjets = S.F(cfg, "8c. Objectif et renforts", "ObjetsAExtraire", 10f, 1f, 100f, "POINTS a rapporter a l'extraction pour gagner (petite 2, moyenne 1, grosse 2 ; chaque poupee/orbe ne compte qu'une fois).");
            // Switch to player-count based objective and orb count.
            ObjectifAuto = S.Bo(cfg, "8c. Objectif et renforts", "AdapterAuNombreDeJoueurs", true, "Objectif et nombre d'orbes calcules selon le nombre d'explorateurs (E) : objectif = Base + ParExplorateur x E, orbes = OrbesBase + OrbesParExplorateur x E. false = ObjetsAExtraire et Nombre fixes.");
            // Base of 2 points.
            ObjectifBase = S.F(cfg, "8c. Objectif et renforts", "ObjectifBase", 2f, 0f, 50f, "Points d'objectif de base (mode adapte). Une poupee entiere vaut 2, abimee 1 : objectif pair = un nombre rond de poupees entieres.");
            // Worked per its description: 1 explorer needs 4 points, 4 explorers need 10.
            ObjectifParExplorateur = S.F(cfg, "8c. Objectif et renforts", "ObjectifParExplorateur", 2f, 0f, 20f, "Points d'objectif en plus par explorateur (1 explorateur : 4 pts, 2 : 6, 3 : 8, 4 : 10 ; soit 2 a 5 poupees entieres, le double si elles sont abimees).");
            OrbesBase = S.F(cfg, "8c. Objectif et renforts", "OrbesBase", 6f, 0f, 60f, "Orbes sur la carte, base (mode adapte).");
            // 3 extra orbs per explorer.
            OrbesParExplorateur = S.F(cfg, "8c. Objectif et renforts", "OrbesParExplorateur", 3f, 0f, 20f, "Orbes en plus par explorateur (environ 2 fois plus de points sur la carte que l'objectif).");
            // Delay of 8 s after a win.
            DelaiFinVictoire = S.F(cfg, "8c. Objectif et renforts", "DelaiAvantNiveauSuivant", 8f, 2f, 60f, "Apres la victoire des explorateurs, secondes avant de passer au niveau suivant.");
            // Reinforcements switch.
            RenfortsActifs = S.Bo(cfg, "8c. Objectif et renforts", "RenfortsActifs", true, "Chaque victoire des explorateurs ajoute un MINI-MONSTRE (voir section 8e) qui rodera pendant les manches suivantes.");
            // Up to 6 mini-monsters (range 0–10).
            RenfortsMax = S.F(cfg, "8c. Objectif et renforts", "RenfortsMax", 6f, 0f, 10f, "Nombre maximum de mini-monstres.");
            // Losing one reinforcement when the creature wins.
            RenfortPerdu = S.Bo(cfg, "8c. Objectif et renforts", "RenfortPerduSiCreatureGagne", true, "Quand la creature gagne, un mini-monstre disparait (garde la partie equilibree). false = ils ne font que s'accumuler.");

            // --- mini-monstres ---
            MiniTaille = S.F(cfg, "8e. Mini-monstres", "Taille", 1.45f, 0.4f, 3f, "Hauteur d'un mini-monstre (m). Un joueur fait environ 1.6 m.");
            // Wandering speed 1.7 m/s.
            MiniVitesse = S.F(cfg, "8e. Mini-monstres", "VitesseBalade", 1.7f, 0.2f, 8f, "Vitesse quand il se balade (m/s).");
            // The 3.6 m/s chase speed is meant to be outrun by a sprinting player.
            MiniVitesseChasse = S.F(cfg, "8e. Mini-monstres", "VitesseChasse", 3.6f, 0.2f, 10f, "Vitesse quand il a repere un explorateur (m/s). Un joueur qui sprinte le distance.");
            // Sight 14 m, hearing 7 m.
            MiniVue = S.F(cfg, "8e. Mini-monstres", "DistanceVue", 14f, 1f, 60f, "Il voit un explorateur jusqu'a X m (devant lui, rien entre les deux).");
            MiniOuie = S.F(cfg, "8e. Mini-monstres", "DistanceOuie", 7f, 0f, 40f, "Il entend un explorateur bruyant (pas silencieux) jusqu'a X m, meme dans son dos.");
            // Capture range of 1.2 m.
            MiniCapture = S.F(cfg, "8e. Mini-monstres", "PorteeCapture", 1.2f, 0.3f, 4f, "Distance a laquelle il attrape (possede) un explorateur (m).");
            // Carry speed 2.6 m/s.
            MiniVitessePossession = S.F(cfg, "8e. Mini-monstres", "VitessePossession", 2.6f, 0.3f, 8f, "Vitesse a laquelle l'explorateur possede est emmene (m/s).");
            // Carry distance from 15 to 40 m.
            MiniTrajetMin = S.F(cfg, "8e. Mini-monstres", "TrajetMin", 15f, 2f, 100f, "L'explorateur possede est emmene a au moins X m de l'endroit ou il a ete attrape.");
            MiniTrajetMax = S.F(cfg, "8e. Mini-monstres", "TrajetMax", 40f, 5f, 200f, "... et au plus a X m.");
            // Maximum possession of 20 s.
            MiniDureeMax = S.F(cfg, "8e. Mini-monstres", "DureeMaxPossession", 20f, 2f, 120f, "Duree maximale d'une possession (s), au cas ou le trajet coince.");
            // Return delays of 10 s after a possession and 15 s after a flashlight.
            MiniRetour = S.F(cfg, "8e. Mini-monstres", "RetourApresPossession", 10f, 0f, 300f, "Apres avoir relache sa victime, il disparait et reapparait ailleurs au bout de X s.");
            MiniRetourLampe = S.F(cfg, "8e. Mini-monstres", "RetourApresLampe", 15f, 0f, 300f, "Dissipe par une lampe torche : il reapparait ailleurs au bout de X s.");
            // Beam time of 0.15 s before it vanishes.
            MiniLampeTemps = S.F(cfg, "8e. Mini-monstres", "LampeTemps", 0.15f, 0f, 3f, "Temps dans le faisceau d'une lampe avant qu'il disparaisse (s).");
            // Immunity 8 s.
            MiniImmunite = S.F(cfg, "8e. Mini-monstres", "ImmuniteApres", 8f, 0f, 120f, "Un explorateur relache ne peut pas etre repossede pendant X s.");
            // Spawn distance of 18 m.
            MiniApparitionDistance = S.F(cfg, "8e. Mini-monstres", "DistanceApparition", 18f, 0f, 100f, "Il apparait a au moins X m de tout explorateur.");

            // --- discretion, ombre et invisibilite ---
            VuEmpecheCachette = S.Bo(cfg, "5b. Discretion", "VuEmpecheCachette", true, "On ne peut pas se cacher sous les yeux de la creature : s'accroupir devant elle ne cache pas.");
            AngleVue = S.F(cfg, "5b. Discretion", "AngleVue", 55f, 10f, 180f, "Demi-angle du regard de la creature (degres) pour 'elle te voit'.");
            LeurresActifs = S.Bo(cfg, "5b. Discretion", "Leurres", true, "Un objet lance loin de soi fait du bruit en atterrissant : la creature y voit la silhouette du lanceur. Ideal pour l'attirer ailleurs.");
            // The thrower must be within 25 m of where the object lands.
            LeurreDistanceMax = S.F(cfg, "5b. Discretion", "LeurreDistanceMax", 25f, 3f, 80f, "Le lanceur doit etre a moins de X m de l'endroit ou l'objet tombe.");
            SalleCommuneSansAura = S.Bo(cfg, "5b. Discretion", "MemeSalleSansAura", true, "Quand un explorateur est dans la meme salle que la creature, elle ne voit plus AUCUNE silhouette (aura) : elle doit le trouver a l'oeil, dans le noir.");
            // Shadow group in section "5c".
            OmbreActive = S.Bo(cfg, "5c. Ombre", "Active", true, "Ombre malefique : quand la creature entre dans une salle eclairee, ses lampes gresillent puis s'eteignent.");
            OmbreRallumage = S.F(cfg, "5c. Ombre", "DelaiRallumage", 3f, 0f, 300f, "Secondes apres le depart de la creature avant que les lampes de la salle se rallument.");
            OmbreAmbiance = S.Bo(cfg, "5c. Ombre", "NoirComplet", true, "Dans une salle eteinte, l'eclairage d'ambiance s'eteint aussi chez les explorateurs : seule la lampe torche eclaire.");
            // Invisibility group in section "5d".
            InvisActive = S.Bo(cfg, "5d. Invisibilite", "Active", true, "Immobile assez longtemps (sans concentration), la creature devient totalement invisible pour les explorateurs et les lumieres de la salle se rallument comme si elle etait partie. Le moindre mouvement la fait reapparaitre (et la salle s'eteint de nouveau).");
            // Stillness delay of 3 s.
            InvisDelai = S.F(cfg, "5d. Invisibilite", "DelaiImmobile", 3f, 0.5f, 30f, "Secondes sans bouger avant de devenir invisible.");
            InvisRegarder = S.Bo(cfg, "5d. Invisibilite", "RegarderAutourPermis", true, "true = tourner la tete (la souris) ne casse pas l'invisibilite ; false = il faut aussi garder le regard fixe.");

            // --- explorateur minuscule ---
            PetitActif = S.Bo(cfg, "5e. Explorateur minuscule", "Actif", true, "Explorateurs : touche ACCROUPI (CTRL) MAINTENUE = devenir minuscule (corps, collision et camera). Consomme l'energie (celle du sprint), qui ne se recharge pas pendant ce temps ; a 0 tu regrandis.");
            // Scale factor: 1 is normal size, 0.07 is roughly a coffee cup.
            PetitTaille = S.F(cfg, "5e. Explorateur minuscule", "Taille", 0.07f, 0.03f, 0.95f, "Taille une fois retreci (1 = normal ; 0.07 = environ une tasse de cafe).");
            // Worked: at 2 energy per second and the game's roughly 40 starting energy, about 20 s
            // of moving while tiny.
            PetitConso = S.F(cfg, "5e. Explorateur minuscule", "EnergieParSeconde", 2f, 0.1f, 50f, "Energie consommee par seconde quand on est petit (l'energie de depart du jeu vaut environ 40).");
            // At least 3 energy needed to start shrinking.
            PetitEnergieMin = S.F(cfg, "5e. Explorateur minuscule", "EnergieMinPourRetrecir", 3f, 0f, 100f, "Energie minimum pour pouvoir COMMENCER a retrecir.");
            // Speed 3 means about 0.2 s per change.
            PetitVitesse = S.F(cfg, "5e. Explorateur minuscule", "VitesseTransformation", 3f, 0.2f, 20f, "Vitesse du changement de taille (3 = environ 0.2 s).");
            // Shrinking replaces crouching when true.
            PetitRemplaceAccroupi = S.Bo(cfg, "5e. Explorateur minuscule", "RemplaceAccroupi", true, "true = pendant les manches on ne peut plus s'accroupir : la touche accroupi sert a devenir minuscule, et seul un explorateur minuscule se deplace en silence. false = accroupi fonctionne comme avant (et reste silencieux).");
            PetitConsoEnBougeant = S.Bo(cfg, "5e. Explorateur minuscule", "ConsoSeulementEnBougeant", true, "true = l'energie ne baisse que si l'explorateur minuscule se deplace (immobile = pas de consommation, mais toujours pas de recharge).");
            // Horizontal speed under 0.25 m/s counts as standing still.
            PetitSeuilImmobile = S.F(cfg, "5e. Explorateur minuscule", "SeuilImmobile", 0.25f, 0.01f, 3f, "Vitesse horizontale (m/s) en dessous de laquelle on est considere immobile (regarder autour est permis).");
            PetitAttendrePlace = S.Bo(cfg, "5e. Explorateur minuscule", "AttendreLaPlace", true, "true = sous une table ou un objet, on ne regrandit pas tant qu'il n'y a pas la place (meme test que le jeu pour se relever) : on reste minuscule et on regrandit tout seul en sortant. Evite d'etre coince ou teleporte.");
            // Rest bonus switch.
            ReposActif = S.Bo(cfg, "5i. Repos", "Actif", true, "Explorateur a taille normale, immobile, les mains vides (pas de poupee) : son energie se recharge plus vite que celle du jeu. Jamais en souris.");
            // Multiplier on the game's recharge.
            ReposMultiplicateur = S.F(cfg, "5i. Repos", "Multiplicateur", 2.5f, 1f, 10f, "Vitesse de recharge au repos, en multiple de la recharge normale du jeu (1 = aucun bonus).");
            ReposDelai = S.F(cfg, "5i. Repos", "DelaiImmobile", 1f, 0f, 10f, "Secondes sans bouger avant que le bonus commence.");
            // Bound in "5e" even though it sits after the "5i. Repos" binds.
            PetitBots = S.Bo(cfg, "5e. Explorateur minuscule", "BotsAussi", true, "Les bots (partie seul en creature) retrecissent eux aussi de temps en temps, surtout caches ou en fuite.");
            // Glitter shown to everyone.
            PaillettesActives = S.Bo(cfg, "5e. Explorateur minuscule", "Paillettes", true, "Pluie de paillettes discrete quand un chasseur retrecit ou regrandit (visible par tous).");
            PetitSansOrbes = S.Bo(cfg, "5e. Explorateur minuscule", "OrbesTropGrosses", true, "Minuscule (souris), les orbes sont trop grosses : impossible d'en porter une (elle est lachee des qu'on retrecit ou qu'on l'attrape).");
            // When false, only OrbesTropGrosses applies.
            PetitMainsVides = S.Bo(cfg, "5e. Explorateur minuscule", "AucunObjet", true, "Minuscule (souris) : impossible d'attraper QUOI QUE CE SOIT (objets, portes, boules a rat) ; ce qu'on tient est lache des qu'on retrecit. Pousser une porte avec son corps reste possible (et s'entend). false = seule la regle OrbesTropGrosses s'applique.");
            // Silent running for tiny hunters.
            PetitCourseSilencieuse = S.Bo(cfg, "5e. Explorateur minuscule", "CourseSilencieuse", true, "Minuscule (souris) : courir ne s'entend pas (marcher non plus). Exceptions : dans une boule a rat (bruit de roulement) et quand la creature se concentre (elle entend tout ce qui bouge).");
            SkinSouris = S.Bo(cfg, "5e. Explorateur minuscule", "SkinSouris", true, "Un chasseur minuscule porte un skin de souris (grandes oreilles rondes + longue queue rose) qui pousse quand il retrecit et disparait quand il regrandit.");
            CriSouris = S.Bo(cfg, "5e. Explorateur minuscule", "CriSouris", true, "Quand un chasseur se transforme en souris minuscule, il pousse des petits cris 'squik squik' en 3D, entendus par les chasseurs autour ET par la creature.");
            // Cry range of 18 m.
            CriSourisPortee = S.F(cfg, "5e. Explorateur minuscule", "CriSourisPortee", 18f, 3f, 60f, "Distance (m) jusqu'a laquelle on entend les cris de souris (le son baisse avec la distance).");
            // Personal cry volume through Plage (0–1); the shared cry range is CriSourisPortee.
            SourisVolume = cfg.Bind("5e. Explorateur minuscule", "VolumeCriSouris", 0.8f, Plage("Reglage PERSONNEL : volume des cris de souris (0 = muet).", 0f, 1f));
            // When false, only the hunters see the glitter.
            PaillettesCreature = S.Bo(cfg, "5e. Explorateur minuscule", "PaillettesVuesParCreature", true, "La creature voit aussi les paillettes (false = seuls les chasseurs les voient).");
            // Personal HUD offset in pixels for a 1080p screen, clamped to ±1500.
            RepereDecalageX = cfg.Bind("5e. Explorateur minuscule", "RepereDecalageX", 0f, Plage("Reglage local : decale le petit bonhomme (a droite de l'energie) vers la droite (+) ou la gauche (-), en pixels (ecran 1080p).", -1500f, 1500f));
            // Personal vertical offset, clamped to ±1000.
            RepereDecalageY = cfg.Bind("5e. Explorateur minuscule", "RepereDecalageY", 0f, Plage("Reglage local : decale le petit bonhomme vers le bas (+) ou le haut (-), en pixels (ecran 1080p).", -1000f, 1000f));

            // --- trous et boules a rat ---
            TrousActifs = S.Bo(cfg, "5g. Trous de rat", "Actifs", true, "Trous de rat au pied des murs : un chasseur MINUSCULE et les mains vides s'y faufile, choisit sur une carte par quel trou ressortir.");
            // Stored under the key NombreMin; per its description this is also a floor on the hole
            // count.
            TrousNombre = S.F(cfg, "5g. Trous de rat", "NombreMin", 5f, 2f, 12f, "Nombre de trous sur une carte moyenne (davantage sur les grandes cartes, jamais moins que ce nombre).");
            // Stored under the key GravatsDuree; both the entry and exit holes stay blocked for
            // 120 s.
            TrousBouchage = S.F(cfg, "5g. Trous de rat", "GravatsDuree", 120f, 10f, 600f, "Un trou utilise (entree ET sortie) est bouche par des gravats pendant ce temps (s).");
            // 20 s to pick an exit before a random one is taken.
            TrousChoix = S.F(cfg, "5g. Trous de rat", "TempsPourChoisir", 20f, 5f, 60f, "Temps pour choisir la sortie sur la carte ; ensuite sortie au hasard (s).");
            // Rat balls group in section "5h".
            BoulesActives = S.Bo(cfg, "5h. Boules a rat", "Actives", true, "Boules a rat (bulles de verre, vrais objets physiques : on peut les attraper, porter, poser, lancer) un peu partout : un chasseur MINUSCULE entre dedans en s'approchant et va beaucoup plus vite. Elle se brise s'il regrandit, percute un mur, si on la lance trop fort ou sous les griffes ; elle reapparait ailleurs.");
            BoulesNombre = S.F(cfg, "5h. Boules a rat", "Nombre", 5f, 1f, 10f, "Nombre de boules sur une carte moyenne (un peu plus sur les grandes cartes, max 10).");
            // A multiplier: 2.4 times normal speed inside a ball.
            BoulesVitesse = S.F(cfg, "5h. Boules a rat", "Vitesse", 2.4f, 1f, 6f, "Vitesse dans la boule (x la vitesse normale).");
            // Wall-impact break speed of 2.6 m/s.
            BoulesVitesseChoc = S.F(cfg, "5h. Boules a rat", "VitesseChoc", 2.6f, 0.5f, 15f, "Percuter un mur / une porte au-dessus de cette vitesse (m/s) brise la boule.");
            // Thrown-ball break speed of 7 m/s.
            BoulesCasseLancer = S.F(cfg, "5h. Boules a rat", "CasseSiLancee", 7f, 2f, 30f, "Une boule lancee qui percute quelque chose au-dessus de cette vitesse (m/s) se brise.");
            // Ball respawn delay of 30 s.
            BoulesReapparition = S.F(cfg, "5h. Boules a rat", "Reapparition", 30f, 3f, 600f, "Une boule brisee ou perdue reapparait ailleurs (loin des joueurs) apres ce temps (s).");
            // Break noise radius of 18 m.
            BoulesBruit = S.F(cfg, "5h. Boules a rat", "RayonBruitBris", 18f, 0f, 80f, "La creature entend une boule se briser a moins de X m (toute la carte si elle se concentre).");
            // 0 makes rolling silent.
            BoulesRoulement = S.F(cfg, "5h. Boules a rat", "RayonRoulement", 10f, 0f, 60f, "Une boule a rat qui roule (passager en mouvement) fait du bruit : la creature l'entend a moins de X m (0 = roulement silencieux).");
            // Rolling noise interval of 1.5 s.
            BoulesRoulementIntervalle = S.F(cfg, "5h. Boules a rat", "IntervalleRoulement", 1.5f, 0.3f, 10f, "Un bruit de roulement toutes les X secondes de mouvement dans la boule.");
            // Bound in section "5f. Lampe" under the key ClicDroit.
            LampeClicDroit = S.Bo(cfg, "5f. Lampe", "ClicDroit", true, "Explorateurs : clic droit = eteindre / rallumer sa lampe torche (rappel en bas a droite de l'ecran).");

            // --- generateurs ---
            GenActifs = S.Bo(cfg, "8d. Generateurs", "Actifs", true, "Generateurs sur la carte : la creature en casse un (griffes) -> NOIR TOTAL chez les explorateurs jusqu'a ce qu'ils le reparent. Un seul casse a la fois.");
            // Generator count 4, range 1–8.
            GenNombre = S.F(cfg, "8d. Generateurs", "Nombre", 4f, 1f, 8f, "Nombre de generateurs (places dans des salles eloignees, jamais dans l'extraction).");
            // Break hits, 4 by default.
            GenCoups = S.F(cfg, "8d. Generateurs", "CoupsPourCasser", 4f, 1f, 10f, "Coups de griffes pour casser un generateur (chaque coup fait du bruit).");
            // Worked from its description: 10 s for one explorer, 5 s for two.
            GenReparation = S.F(cfg, "8d. Generateurs", "ReparationDuree", 10f, 1f, 120f, "Secondes de reparation pour UN explorateur (deux = deux fois plus vite).");
            // Repair radius of 2.2 m.
            GenRayon = S.F(cfg, "8d. Generateurs", "ReparationRayon", 2.2f, 0.5f, 6f, "Distance (m) au generateur pour le reparer.");
            GenOubli = S.F(cfg, "8d. Generateurs", "PerteParSeconde", 0.01f, 0f, 1f, "Quand personne ne repare, la reparation redescend de cette fraction par seconde (0.01 = 1 %/s ; 0 = jamais).");
            GenDelai = S.F(cfg, "8d. Generateurs", "DelaiAvantRecasser", 20f, 0f, 300f, "Secondes apres une reparation avant que la creature puisse casser un generateur.");
            // Darkness strength, 0–1.
            GenNoirceur = S.F(cfg, "8d. Generateurs", "Noirceur", 1f, 0f, 1f, "Force du noir chez les explorateurs (1 = noir quasi total, seules les lampes torches eclairent).");
            GenVisibilite = S.F(cfg, "8d. Generateurs", "VisibiliteFantomes", 1f, 0f, 3f, "Visibilite des silhouettes de generateurs chez la creature (1 = discret, 0 = invisibles).");
            // Personal engine volume through Plage (0–1).
            GenVolume = cfg.Bind("8d. Generateurs", "VolumeMoteur", 0.5f, Plage("Reglage PERSONNEL : volume du ronronnement des generateurs en marche (audible jusqu'a PorteeMoteur, se tait quand il est casse ; 0 = muet).", 0f, 1f));
            // Personal engine range of 5 m.
            GenPortee = cfg.Bind("8d. Generateurs", "PorteeMoteur", 5f, Plage("Reglage PERSONNEL : distance (m) jusqu'a laquelle on entend le ronronnement d'un generateur (avant : 13 m).", 1f, 30f));

            // --- seul et tests ---
            JouerSeul = cfg.Bind("9. Seul et tests", "JouerSeul", true, "Quand tu es SEUL, tu es la creature et des bots jouent les explorateurs.");
            // The description says the F11 test menu remembers the choice by writing this entry.
            SoloHumain = cfg.Bind("9. Seul et tests", "SeulEnHumain", false, "Seul : true = tu joues un explorateur humain normal contre la Robe pilotee par l'IA du jeu ; false = tu es la creature (contre des bots). Pour changer en jeu : menu de test (F11 maintenu 5 s), bouton Devenir HUMAIN / CREATURE (le choix est memorise).");
            // AI flags for the Robe.
            IaConcentration = cfg.Bind("9. Seul et tests", "IaConcentration", true, "Quand la Robe est pilotee par l'IA (seul en humain, ou joueur creature parti) : elle se concentre regulierement, comme le ferait un joueur.");
            IaSprint = cfg.Bind("9. Seul et tests", "IaSprint", true, "Quand la Robe est pilotee par l'IA : elle sprinte parfois.");
            // Bot doll grab flag.
            BotsAttrapentPoupee = cfg.Bind("9. Seul et tests", "BotsAttrapentPoupee", true, "Tests seul : quand tu possedes une poupee, un bot proche essaie parfois de t'attraper, t'emporte contre un mur et t'y cogne (3 coups = couteau perdu).");
            // The integer range 0–12 is enforced by its own AcceptableValueRange<int>.
            BotsNombre = cfg.Bind("9. Seul et tests", "BotsNombre", 4, new ConfigDescription("Nombre de bots (F11 = relancer une partie).", new AcceptableValueRange<int>(0, 12)));
            // Bot courage probability, clamped to 0–1 by Plage.
            BotsCourage = cfg.Bind("9. Seul et tests", "BotsCourage", 0.5f, Plage("Probabilite qu'un bot tente de t'eblouir au lieu de fuir.", 0f, 1f));
            // Test keys flag, default false.
            DebugSolo = cfg.Bind("9. Seul et tests", "TouchesDeTest", false, "Seul uniquement : F7 faux bruit, F8 infos, F9 recharger la config, F10 amener la creature devant soi.");

            // --- interface ---
            StyleArcade = cfg.Bind("0b. Interface", "StyleArcade", true, "Reglage PERSONNEL : HUD en pixels facon borne d'arcade (comme la video tutoriel). false = ancien style lisse.");
            // Hides the base game's instructions when true.
            MasquerConsignes = cfg.Bind("0b. Interface", "MasquerConsignes", true, "Reglage PERSONNEL : pendant les manches, plus de consignes du jeu de base en haut de l'ecran (\"FOCUS > ramene le butin\"...).");
            // Outline style flag.
            ContourCreature = cfg.Bind("0b. Interface", "ContourCreature", true, "Reglage PERSONNEL : la silhouette rouge de la creature vue a travers les murs est un simple trait de contour en pixels (style arcade). false = ancienne silhouette fantome pleine.");
            // Loading screen flag.
            EcranChargement = cfg.Bind("0b. Interface", "EcranChargement", true, "Reglage PERSONNEL : ecran de chargement arcade du mod a la place de celui du jeu, et plus d'animation 'Niveau N' (on entre dans la manche des que la carte est prete).");
            // Creature menu flag.
            MenuCreature = cfg.Bind("0b. Interface", "MenuCreature", true, "Reglage PERSONNEL : au menu principal du jeu, ecran arcade du mod 'CREER UNE PARTIE' (privee ou publique, la partie est lancee directement). 'MENU DU JEU' ramene le menu normal. false = menu normal du jeu.");
            // Creature lobby flag.
            SalonCreature = cfg.Bind("0b. Interface", "SalonCreature", true, "Reglage PERSONNEL : salon du jeu (avant de lancer la partie) en style arcade : robots des joueurs, bulles de chat, INVITER / LANCER. 'SALON DU JEU' ramene l'ecran d'origine. false = salon normal du jeu.");
            // Personal menu music volume through Plage (0–1).
            VolumeMusiqueMenu = cfg.Bind("0b. Interface", "VolumeMusiqueMenu", 0.3f, Plage("Reglage PERSONNEL : volume de la musique angoissante du menu et du salon du mod (0 = pas de musique, la musique du jeu revient). Le volume musique des reglages du jeu s'applique aussi.", 0f, 1f));
            PubTwitch = cfg.Bind("0b. Interface", "PubTwitch", true, "Reglage PERSONNEL : petit encart de la chaine Twitch de l'auteur du mod (twitch.tv/chaine_exemple), quelques secondes en salle d'attente (au plus toutes les 20 min). false = jamais.");
            // According to its description, this flag is turned off by the welcome window itself.
            FenetreTwitch = cfg.Bind("0b. Interface", "FenetreTwitch", true, "Reglage PERSONNEL : fenetre de bienvenue de l'auteur du mod au menu principal (une fois par lancement du jeu). Passe a false tout seul si on coche 'Ne plus afficher au demarrage'.");

            // --- tutoriel video ---
            TutoAuto = cfg.Bind("0. Tutoriel video", "Auto", true, "Reglage PERSONNEL : la video tutoriel de ton role (chasseur / creature) se lance toute seule a ta premiere manche dans ce role (une fois par lancement du jeu). ESPACE maintenu = passer, fleches = chapitres, F1 = revoir.");
            // One-time tutorial flag, default false.
            TutoUneSeuleFois = cfg.Bind("0. Tutoriel video", "UneSeuleFois", false, "Reglage PERSONNEL : true = chaque video ne se lance toute seule qu'UNE fois pour toujours (F1 reste possible).");
            // End cutscene flag.
            CinematiqueFin = cfg.Bind("0. Tutoriel video", "CinematiqueFin", true, "Reglage PERSONNEL : quand les chasseurs gagnent, cinematique de fin (pixel art) : les poupees capturees jetees au bucher. ESPACE maintenu = passer.");
            // Memo flag in the file for the hunter video.
            TutoVuChasseur = cfg.Bind("0. Tutoriel video", "DejaVuChasseur", false, "Memo (automatique) : video chasseur deja vue.");
            // Memo flag for the creature video.
            TutoVuCreature = cfg.Bind("0. Tutoriel video", "DejaVuCreature", false, "Memo (automatique) : video creature deja vue.");
            // Personal tutorial volume through Plage (0–1).
            TutoVolume = cfg.Bind("0. Tutoriel video", "Volume", 0.6f, Plage("Reglage PERSONNEL : volume de la musique et des bruitages du tutoriel (0 = muet).", 0f, 1f));
            // Unlike the rest of section "0", this and the next entry go through S.Bo and S.F, so
            // they are part of S.All.
            TutoAttente = S.Bo(cfg, "0. Tutoriel video", "CreatureAttend", true, "Au debut d'une manche, tant qu'un joueur regarde un tutoriel, la creature n'apparait pas (son compte a rebours est fige).");
            // Cap of 150 s per round, range 0–600; 0 is allowed.
            TutoAttenteMax = S.F(cfg, "0. Tutoriel video", "AttenteMax", 150f, 0f, 600f, "Temps maximum (s) pendant lequel la creature peut etre retenue par les tutoriels, par manche.");
        }

        // Relit le fichier et recharge les valeurs locales de chaque reglage.
        internal static void ReloadLocal()
        {
            // Throws if Init has not run, since File is only assigned there. Re-reading first
            // makes the later LoadLocal calls run on fresh file contents; the directly bound
            // ConfigEntry fields pick up the file values through Reload itself.
            File.Reload();
            // Walks every element of S.All, in list order.
            foreach (S reglage in S.All)
                reglage.LoadLocal();
        }

        // Toutes les valeurs partagees, dans l'ordre de S.All.
        internal static float[] Pack()
        {
            // Sized from S.All.Count, so the array always has exactly one slot per element.
            float[] valeurs = new float[S.All.Count];
            // Slot i always matches S.All[i]; this positional pairing is the only link between a
            // value and its setting.
            for (int i = 0; i < valeurs.Length; i++)
                valeurs[i] = S.All[i].V;
            return valeurs;
        }

        /// <summary>
        /// Inverse of Pack: values are written back by index into S.All, so the array must come
        /// from a list in the same order.
        /// </summary>
        internal static void Unpack(float[] valeurs)
        {
            // A null array changes nothing.
            if (valeurs == null)
                return;
            // Stops at the shorter length. An array of 3 values against 5 entries updates entries
            // 0–2 and leaves 3–4 unchanged; extra values beyond S.All.Count are ignored.
            for (int i = 0; i < valeurs.Length && i < S.All.Count; i++)
                S.All[i].V = valeurs[i];
        }
    }
}
