/*
 * Builds and runs the looping sequence of disc scenes for a reward preview, and sets up and tears
 * down what those scenes need. PreparerLaSceneDuDisque borrows the character's rightDisc, mounts a
 * copy of the skin's Eclat child when EstPose is false, and builds the step program from the kit
 * pieces. It then creates CibleFactice, DoubleDuLeurre, the zone and the adverse disc only for the
 * scene kinds that the program contains. ConstruireLeProgramme lays the steps end to end so each
 * has a start time, and the public queries read that array. DefaireLaSceneDuDisque puts back the
 * borrowed disc's mesh, material, active state and animator values, destroys the created objects
 * and clears the fields.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using SOLVEDEX.Replays;
using UnityEngine;
using UnityEngine.Rendering;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed partial class UI2ApercuDeRecompense : MonoBehaviour
    {
        /// <summary>
        /// Piece index for the Ko step that plays the Eclat copy instead of a kit piece. It is -2
        /// so it stays apart from -1, which means "no piece". It never matches a kit index, so
        /// EtapeAuTemps falls back to pieceB (-1) and reports Mort for that step.
        /// </summary>
        const int PieceEclat = -2;

        /// <summary>
        /// Flags, one per bit from 0 to 14, that are OR-ed into faitsDeLEtape. That field is reset
        /// to 0 whenever the program is prepared or undone.
        /// </summary>
        const int FaitLance = 1 << 0;
        const int FaitLache = 1 << 1;
        const int FaitMur = 1 << 2;
        const int FaitRattrape = 1 << 3;
        const int FaitImpact = 1 << 4;
        const int FaitDepart = 1 << 5;
        const int FaitArrivee = 1 << 6;
        const int FaitRetourLance = 1 << 7;
        const int FaitRetourLache = 1 << 8;
        const int FaitDepart2 = 1 << 9;
        const int FaitArrivee2 = 1 << 10;
        const int FaitNaissance = 1 << 11;
        const int FaitFin = 1 << 12;
        const int FaitCasse = 1 << 13;
        const int FaitTenue = 1 << 14;

        int faitsDeLEtape;

        GameObject disqueTenu;
        Renderer renduDuDisqueTenu;
        MeshFilter filtreDuDisqueTenu;
        /// <summary>
        /// These hold the held disc's mesh, material and active state as they were before
        /// PreparerLeDisqueTenu changed them, so that DefaireLaSceneDuDisque can put them back.
        /// </summary>
        Mesh maillageTenuAvant;
        Material materiauTenuAvant;
        bool disqueTenuActifAvant;
        /// <summary>
        /// Tracks the state last applied by PoserLeDisqueEnMain, so repeat calls with the same
        /// value do nothing.
        /// </summary>
        bool disqueEnMain;
        /// <summary>
        /// Each flag is true only when the scene animator has a parameter whose hash and type both
        /// match. Every write to the animator checks its flag first, so a controller without that
        /// parameter is never touched.
        /// </summary>
        bool animateurADisques, animateurALancer, animateurARappel, animateurAVitesse, animateurATeleport;
        /// <summary>
        /// Holds the IdVitesseDAttaque value read before it was forced to 1. It is written back on
        /// undo only if vitesseDAttaquePosee is set.
        /// </summary>
        float vitesseDAttaqueAvant;
        bool vitesseDAttaquePosee;
        bool rappelPose;
        Renderer renduDuDisqueEnVol;
        Transform mailleDuDisqueEnVol;
        /// <summary>
        /// Cached renderer state for the flying disc, so PoserLaVisibiliteDuDisque touches the
        /// renderer only when the value changes.
        /// </summary>
        bool disqueVisible;
        /// <summary>
        /// Cached emission state of the instance's particle systems and trails, read by
        /// PoserLEmissionDuVol.
        /// </summary>
        bool emissionDuVol;
        Vector3 departDuVol;
        GameObject cibleFactice;
        GameObject doubleDuLeurre;
        GameObject zoneFactice;
        MeshRenderer renduDeLaZone;
        Material materiauDeLaZone;
        Mesh maillageDeLaZone;
        GameObject disqueAdverse;
        Renderer renduDuDisqueAdverse;
        Material materiauAdverse;
        Material materiauDouxDeBase;
        float instantDeLImpact;
        bool corpsCacheParLaScene;
        Animator animateurDeLaScene;
        bool animateurAApparition, animateurADash, animateurAHeros;
        float margeDeLaTete;
        bool apparitionPosee, dashPose;
        UI2SoclePeint socleTenu;
        float longueurDuDash;
        bool courseCadree;
        [NonSerialized] UI2DioramaDeVitrine dioramaDuSol;
        [NonSerialized] bool dioramaCherche;

        public const string Tag = "UI2_APERCU_RECOMPENSE";

        UI2CreatureStage stage;
        Character modeleMonte;
        string kind, cle, palette, forme;

        GameObject instance;
        GameObject eclatDuSkin;
        GameObject etincelle;
        GameObject disque;
        Transform racineDePartie;
        Transform traineeDuJeu;
        ParametresVfx parametresDuDash;
        float echelleDuDash;
        bool dashRetour, dashEmet;
        Material materiauDuDisque;
        Mesh maillageDuDisque;
        Material materiauSourceDuDisque;

        float debut;
        bool modeleDeplace, retenu;
        Vector3 reposDuModele, positionEcrite;

        UI2BulleDEmote bulle;
        RectTransform couche, fenetre;
        Canvas canvasDeLaVitrine;
        Transform racineVue;
        bool cedeApplique;
        UI2MenuBase hoteDeLaVitrine;
        Transform racineDeLHote;
        UI2MenuBase sommetVu;
        Canvas racineDuSommetVu;

        Character modeleDeLOmbre;

        [NonSerialized] public UI2MenuBase SommetPourLesBancs;

        MaterialPropertyBlock blocDecoupe;
        Matrix4x4 matriceAppliquee;
        Vector4 bornesAppliquees;
        UI2Clair.CollectionRecompenses.ReculsDesEffets reculs;
        bool reculsPoses;

        UI2SoclePeint socle;
        bool socleCherche;

        float echelleLocaleAuMontage;
        Vector3 echelleDuDisqueAuMontage;
        Vector3 echelleDeLEtincelleAuMontage;

        float echelleDuDashAuMontage;

        Transform corpsDuSillage;

        float echelleMondeDuSillageAuMontage;

        float vitesseDuFrisbeeAuMontage;

        /// <summary>
        /// These start as NaN so that they equal no real position or scale; the first comparison
        /// against them therefore counts as a change.
        /// </summary>
        Vector3 dernierePlaceVue = new Vector3(float.NaN, float.NaN, float.NaN);
        Vector3 derniereEchelleVue = new Vector3(float.NaN, float.NaN, float.NaN);

        public const float RayonDExplosionEnVitrine = 2.6f;

        UI2Motion.Regime regimeMonte;
        Vector3 positionDeLaPose, echelleDeLaPose;
        Vector3 positionMondeDeLaPose, echelleMondeDeLaPose;
        Vector3 dernierePlaceMondeVue = new Vector3(float.NaN, float.NaN, float.NaN);
        Vector3 derniereEchelleMondeVue = new Vector3(float.NaN, float.NaN, float.NaN);

        float vieDuSillage;

        /// <summary>
        /// The extra vertex channels a Canvas must hand to its shaders, combined with a bitwise OR.
        /// </summary>
        const AdditionalCanvasShaderChannels CanauxDeLUI2 =
            AdditionalCanvasShaderChannels.TexCoord1 |
            AdditionalCanvasShaderChannels.TexCoord2 |
            AdditionalCanvasShaderChannels.TexCoord3 |
            AdditionalCanvasShaderChannels.Normal |
            AdditionalCanvasShaderChannels.Tangent;

        RectTransform plafondDeLaBulle;
        bool skinPorteAttendu;

        [NonSerialized] bool entreeProgressive;

        /// <summary>
        /// The number of steps in the current program; it is 0 after DefaireLaSceneDuDisque.
        /// </summary>
        public int EtapesDuDisque => programmeDuDisque.Length;
        public float CycleDuDisque => cycleDuDisque;

        /// <summary>
        /// The uint cast folds the negative case into one bound check: -1 becomes 4294967295, which
        /// fails the test. Any index out of range gives an empty string.
        /// </summary>
        public string SceneDeLEtape(int etape) =>
            (uint)etape < (uint)programmeDuDisque.Length
                ? NomsDesScenes[(int)programmeDuDisque[etape].scene]
                : string.Empty;

        /// <summary>Le debut, dans le cycle du disque, de la rang-ieme etape qui
        /// joue cette scene, et sa duree ; -1 si elle n'y est pas.</summary>
        public float DebutDeLaScene(string nom, int rang, out float duree)
        {
            duree = 0f;
            for (int i = 0; i < programmeDuDisque.Length; i++)
            {
                if (NomsDesScenes[(int)programmeDuDisque[i].scene] != nom)
                {
                    continue;
                }

                // The post-decrement compares before subtracting. So rang 0 returns the first step
                // with that scene name, and rang 1 returns the second.
                if (rang-- == 0)
                {
                    duree = programmeDuDisque[i].duree;
                    return programmeDuDisque[i].debut;
                }
            }

            // Reached when fewer than rang+1 steps play the scene; duree then stays 0.
            return -1f;
        }

        /// <summary>L'etape que montre le cycle a l'instant t (Repeat par la
        /// duree totale) et l'evenement qu'elle joue.</summary>
        public bool EtapeAuTemps(float t, out int etape, out EvenementVfx evenement,
            out float debut, out float duree)
        {
            etape = -1;
            evenement = EvenementVfx.Mort;
            debut = duree = 0f;
            // With an empty program the outputs keep their defaults: etape -1, Mort, and 0 for
            // debut and duree.
            if (programmeDuDisque.Length == 0)
            {
                return false;
            }

            // Wraps t into [0, cycleDuDisque). For example, with a 6.6 s cycle, t = 7.0 gives 0.4,
            // which falls in the first step. The cycle is at least 0.5, so Repeat never divides by
            // zero.
            float local = Mathf.Repeat(t, cycleDuDisque);
            for (int i = 0; i < programmeDuDisque.Length; i++)
            {
                EtapeDuDisque e = programmeDuDisque[i];
                // Intervals are half-open, so a time exactly on a boundary belongs to the step
                // that starts there.
                if (local < e.debut || local >= e.debut + e.duree)
                {
                    continue;
                }

                etape = i;
                debut = e.debut;
                duree = e.duree;
                // Prefers piece A and falls back to B. A Bouclier step built only from
                // BouclierPerdu (-1, piece) reports B's event. The Lancer step (-1, -1) and the
                // Eclat Ko step (-2, -1) get no valid index and report Mort. The event comes from
                // evenementsDuKit by index, not from the step's famille.
                int monstre = e.pieceA >= 0 ? e.pieceA : e.pieceB;
                evenement = monstre >= 0 && monstre < evenementsDuKit.Length
                    ? evenementsDuKit[monstre]
                    : EvenementVfx.Mort;
                return true;
            }

            return false;
        }

        /// <summary>Vrai si l'etape joue cette piece (A ou B, ou la piece du
        /// rattrapage quand sa scene en comporte un).</summary>
        public bool EtapeMontreLaPiece(int etape, int piece)
        {
            // Same unsigned bound check as in SceneDeLEtape; a negative or too-large step returns
            // false.
            if ((uint)etape >= (uint)programmeDuDisque.Length)
            {
                return false;
            }

            EtapeDuDisque e = programmeDuDisque[etape];
            // The catch piece counts as shown in every Lancer, Ko, Mort and Telekinesie step, even
            // though no step stores it in pieceA or pieceB.
            return piece == e.pieceA || piece == e.pieceB
                || (piece == pieceDuRattrapage && AvecRattrapage(e.scene));
        }

        static bool AvecRattrapage(SceneDuDisque s) => s == SceneDuDisque.Lancer ||
                                                       s == SceneDuDisque.Ko ||
                                                       s == SceneDuDisque.Mort ||
                                                       s == SceneDuDisque.Telekinesie;

        void PreparerLaSceneDuDisque(GameObject skin, Character corps, Transform parent,
            Quaternion vue, Quaternion mondeDuJeu, float echelleDuCorps)
        {
            mondeDuJeuDeLaVitrine = mondeDuJeu;
            vueDeLaVitrine = vue;
            // Searches the flight disc's children, inactive ones included. Its MeshFilter is read
            // by PreparerLeDisqueTenu just below, so this must come first.
            renduDuDisqueEnVol = disque != null
                ? disque.GetComponentInChildren<MeshRenderer>(true)
                : null;
            mailleDuDisqueEnVol = renduDuDisqueEnVol != null ? renduDuDisqueEnVol.transform : null;
            // Forcing the cached value to true makes the next call really disable the renderer,
            // whatever state it had before.
            disqueVisible = true;
            PoserLaVisibiliteDuDisque(false);
            if (instance != null)
            {
                CouperLEmission(systemesDeLInstance, traineesDeLInstance);
                emissionDuVol = false;
            }

            // Needs renduDuDisqueEnVol, set above, to copy the flight mesh onto the held disc.
            PreparerLeDisqueTenu(corps);
            if (!EstPose)
            {
                // Must run before ConstruireLeProgramme, which adds the Ko step only when
                // eclatDuSkin is not null.
                MonterLEclat(skin, corps, parent, echelleDuCorps);
            }

            ConstruireLeProgramme();
            // Scans the finished program so each extra object is created only if at least one
            // step's scene uses it.
            bool ouCible = false, ouDouble = false, ouZone = false, ouAdverse = false;
            for (int e = 0; e < programmeDuDisque.Length; e++)
            {
                SceneDuDisque s = programmeDuDisque[e].scene;
                ouCible |= s == SceneDuDisque.Ko || s == SceneDuDisque.Mort;
                ouDouble |= s == SceneDuDisque.Leurre;
                ouZone |= s == SceneDuDisque.Explosion;
                ouAdverse |= s == SceneDuDisque.Bouclier;
            }

            if (ouCible)
            {
                // Both Ko and Mort steps use the CibleFactice copy; its half-width is measured
                // once here.
                cibleFactice = CopieFigeeDuCorps(corps, "CibleFactice", true, out rendusDeLaCible);
                demiLargeurDeLaCible = DemiLargeurEnHauteurs(cibleFactice, rendusDeLaCible);
            }

            if (ouDouble)
            {
                doubleDuLeurre = CopieFigeeDuCorps(corps, "DoubleDuLeurre", false,
                    out rendusDuDouble);
                demiLargeurDuDouble = DemiLargeurEnHauteurs(doubleDuLeurre, rendusDuDouble);
            }

            if (ouZone)
            {
                MonterLaZoneFactice(corps, parent);
            }

            if (ouAdverse)
            {
                MonterLeDisqueAdverse(corps, parent);
            }

            // Clears the playback cursors to -1, the same "no step" value that EtapeAuTemps
            // reports, and clears the step flags.
            etapeDuDisque = passageDuDisque = -1;
            faitsDeLEtape = 0;
        }

        void ConstruireLeProgramme()
        {
            // The kit index of the Rattrapage piece, or -1. EtapeMontreLaPiece reads it.
            pieceDuRattrapage = IndiceDuKit(EvenementVfx.Rattrapage);
            List<EtapeDuDisque> etapes = new List<EtapeDuDisque>(12);

            // Lancer is always the first step and has no pieces of its own, so every program has
            // at least 2.1 s.
            Ajouter(etapes, SceneDuDisque.Lancer, 2.1f, -1, -1, EvenementVfx.Rattrapage);

            // When EstPose is true, the program holds only the Lancer step.
            if (!EstPose)
            {
                if (eclatDuSkin != null)
                {
                    Ajouter(etapes, SceneDuDisque.Ko, 2.3f, PieceEclat, -1, EvenementVfx.Mort);
                }

                // Steps follow the order of OrdreDuKitEnVitrine. Events with no kit index, or
                // whose piece is null, are skipped.
                foreach (EvenementVfx monstre in OrdreDuKitEnVitrine)
                {
                    int piece = IndiceDuKit(monstre);
                    if (piece < 0)
                    {
                        continue;
                    }

                    switch (monstre)
                    {
                        case EvenementVfx.ExplosionNormale:
                        case EvenementVfx.ExplosionFeu:
                        case EvenementVfx.ExplosionGlace:
                            Ajouter(etapes, SceneDuDisque.Explosion, 2.2f, piece, -1, monstre);
                            break;

                        case EvenementVfx.Mort:
                            Ajouter(etapes, SceneDuDisque.Mort, 2.3f, piece, -1, monstre);
                            break;

                        case EvenementVfx.TeleportArrivee:
                            // Teleport, Leurre and Bouclier events come in pairs that share one
                            // step. The first event takes A and its partner takes B, or -1 if the
                            // partner is absent. The partner adds its own step only when the first
                            // is missing, so a kit with both gives one step, not two.
                            Ajouter(etapes, SceneDuDisque.Teleport, 3.0f,
                                IndiceDuKit(EvenementVfx.TeleportDepart), piece, monstre);
                            break;

                        case EvenementVfx.TeleportDepart:
                            if (IndiceDuKit(EvenementVfx.TeleportArrivee) < 0)
                            {
                                Ajouter(etapes, SceneDuDisque.Teleport, 3.0f, piece, -1, monstre);
                            }

                            break;

                        case EvenementVfx.LeurreNaissance:
                            Ajouter(etapes, SceneDuDisque.Leurre, 2.3f, piece,
                                IndiceDuKit(EvenementVfx.LeurreMort), monstre);
                            break;

                        case EvenementVfx.LeurreMort:
                            if (IndiceDuKit(EvenementVfx.LeurreNaissance) < 0)
                            {
                                Ajouter(etapes, SceneDuDisque.Leurre, 2.3f, -1, piece, monstre);
                            }

                            break;

                        case EvenementVfx.Telekinesie:
                            Ajouter(etapes, SceneDuDisque.Telekinesie, 2.8f, piece, -1, monstre);
                            break;

                        case EvenementVfx.Bouclier:
                            Ajouter(etapes, SceneDuDisque.Bouclier, 2.5f, piece,
                                IndiceDuKit(EvenementVfx.BouclierPerdu), monstre);
                            break;

                        case EvenementVfx.BouclierPerdu:
                            if (IndiceDuKit(EvenementVfx.Bouclier) < 0)
                            {
                                Ajouter(etapes, SceneDuDisque.Bouclier, 2.5f, -1, piece, monstre);
                            }

                            break;
                    }
                }
            }

            // Start times are running sums. For example, Lancer 2.1, Ko 2.3 and Explosion 2.2
            // start at 0, 2.1 and 4.4, for a 6.6 s cycle. The 0.5 floor guards the Repeat in
            // EtapeAuTemps.
            programmeDuDisque = etapes.ToArray();
            float total = 0f;
            for (int e = 0; e < programmeDuDisque.Length; e++)
            {
                programmeDuDisque[e].debut = total;
                total += programmeDuDisque[e].duree;
            }
            cycleDuDisque = Mathf.Max(0.5f, total);
        }

        static void Ajouter(List<EtapeDuDisque> etapes, SceneDuDisque scene, float duree,
            int a, int b, EvenementVfx famille)
        {
            etapes.Add(new EtapeDuDisque
            {
                scene = scene,
                duree = duree,
                pieceA = a,
                pieceB = b,
                famille = famille,
            });
        }

        /// <summary>
        /// Returns the first matching index whose piece is not null, so with duplicate events the
        /// earliest one wins. Returns -1 when there is none.
        /// </summary>
        int IndiceDuKit(EvenementVfx e)
        {
            for (int i = 0; i < evenementsDuKit.Length; i++)
            {
                if (evenementsDuKit[i] == e && piecesDuKit[i] != null)
                {
                    return i;
                }
            }

            return -1;
        }

        void PreparerLeDisqueTenu(Character corps)
        {
            disqueTenu = corps != null ? corps.rightDisc : null;
            renduDuDisqueTenu = disqueTenu != null ? disqueTenu.GetComponent<Renderer>() : null;
            filtreDuDisqueTenu = disqueTenu != null ? disqueTenu.GetComponent<MeshFilter>() : null;
            // Without a Renderer on rightDisc or a disc material, nothing is borrowed. Every later
            // held-disc method then returns early on disqueTenu being null.
            if (renduDuDisqueTenu == null || materiauDuDisque == null)
            {
                disqueTenu = null;
                renduDuDisqueTenu = null;
                filtreDuDisqueTenu = null;
                return;
            }

            // Saved before any change, so that DefaireLaSceneDuDisque can put the disc back
            // exactly.
            disqueTenuActifAvant = disqueTenu.activeSelf;
            materiauTenuAvant = renduDuDisqueTenu.sharedMaterial;
            maillageTenuAvant = filtreDuDisqueTenu != null ? filtreDuDisqueTenu.sharedMesh : null;
            MeshFilter filtreDuVol = renduDuDisqueEnVol != null
                ? renduDuDisqueEnVol.GetComponent<MeshFilter>()
                : null;
            // Gives the held disc the flight disc's mesh when both filters exist, so the disc in
            // hand and the disc in flight match.
            if (filtreDuDisqueTenu != null && filtreDuVol != null && filtreDuVol.sharedMesh != null)
            {
                filtreDuDisqueTenu.sharedMesh = filtreDuVol.sharedMesh;
            }

            renduDuDisqueTenu.sharedMaterial = materiauDuDisque;
            // Added only once, so repeated preparations do not list the renderer twice.
            if (!rendus.Contains(renduDuDisqueTenu))
            {
                rendus.Add(renduDuDisqueTenu);
            }

            animateurADisques = animateurALancer = animateurARappel = animateurAVitesse = animateurATeleport = false;
            // Parameters are read only when a controller is assigned; otherwise every animator
            // flag stays false.
            if (animateurDeLaScene != null && animateurDeLaScene.runtimeAnimatorController != null)
            {
                foreach (AnimatorControllerParameter p in animateurDeLaScene.parameters)
                {
                    animateurADisques |= p.nameHash == IdNombreDeDisques &&
                                         p.type == AnimatorControllerParameterType.Int;
                    animateurALancer |= p.nameHash == IdLancer &&
                                        p.type == AnimatorControllerParameterType.Trigger;
                    animateurARappel |= p.nameHash == IdRappel &&
                                        p.type == AnimatorControllerParameterType.Bool;
                    animateurAVitesse |= p.nameHash == IdVitesseDAttaque &&
                                         p.type == AnimatorControllerParameterType.Float;
                    animateurATeleport |= p.nameHash == IdTeleport &&
                                          p.type == AnimatorControllerParameterType.Trigger;
                }
            }

            // Keeps the existing value for the undo and plays the scene at speed 1.
            if (animateurAVitesse)
            {
                vitesseDAttaqueAvant = animateurDeLaScene.GetFloat(IdVitesseDAttaque);
                animateurDeLaScene.SetFloat(IdVitesseDAttaque, 1f);
                vitesseDAttaquePosee = true;
            }

            // Resetting the flag first keeps PoserLeDisqueEnMain(true) from being skipped by its
            // equal-value guard.
            disqueEnMain = false;
            PoserLeDisqueEnMain(true);
        }

        void DefaireLaSceneDuDisque()
        {
            // Restores only when a disc was borrowed. Deactivating through PoserLeDisqueEnMain
            // comes first, and the original active state is set last.
            if (renduDuDisqueTenu != null)
            {
                PoserLeDisqueEnMain(false);
                renduDuDisqueTenu.sharedMaterial = materiauTenuAvant;
                // Passing null clears any per-renderer property overrides applied while the disc
                // was in use.
                renduDuDisqueTenu.SetPropertyBlock(null);
                if (filtreDuDisqueTenu != null)
                {
                    filtreDuDisqueTenu.sharedMesh = maillageTenuAvant;
                }

                if (disqueTenu != null && disqueTenu.activeSelf != disqueTenuActifAvant)
                {
                    disqueTenu.SetActive(disqueTenuActifAvant);
                }
            }

            // Undoes only the animator values this code set, each still guarded by its parameter
            // flag.
            if (animateurDeLaScene != null)
            {
                if (vitesseDAttaquePosee && animateurAVitesse)
                {
                    animateurDeLaScene.SetFloat(IdVitesseDAttaque, vitesseDAttaqueAvant);
                }

                if (rappelPose && animateurARappel)
                {
                    animateurDeLaScene.SetBool(IdRappel, false);
                }

                if (animateurALancer)
                {
                    animateurDeLaScene.ResetTrigger(IdLancer);
                }

                if (animateurATeleport)
                {
                    animateurDeLaScene.ResetTrigger(IdTeleport);
                }
            }

            vitesseDAttaquePosee = rappelPose = false;
            disqueTenu = null;
            renduDuDisqueTenu = null;
            filtreDuDisqueTenu = null;
            disqueEnMain = false;
            renduDuDisqueEnVol = null;
            mailleDuDisqueEnVol = null;
            Detruire(ref eclatDuSkin);
            systemesDeLEclat = AucunSysteme;
            traineesDeLEclat = AucuneTrainee;
            // Destroys every object registered in objetsDeLaScene, then forgets the references to
            // them.
            for (int i = 0; i < objetsDeLaScene.Count; i++)
            {
                DetruireObjet(objetsDeLaScene[i]);
            }

            objetsDeLaScene.Clear();
            cibleFactice = doubleDuLeurre = zoneFactice = disqueAdverse = null;
            // 0.5 is the half-width used when no copy exists.
            demiLargeurDeLaCible = demiLargeurDuDouble = 0.5f;
            renduDuDisqueAdverse = null;
            rendusDeLaCible = rendusDuDouble = AucunRendu;
            renduDeLaZone = null;
            materiauDeLaZone = materiauAdverse = materiauDouxDeBase = null;
            maillageDeLaZone = null;
            programmeDuDisque = AucuneEtape;
            etapeDuDisque = passageDuDisque = -1;
            faitsDeLEtape = 0;
            pieceDuRattrapage = -1;
        }

        void TenirLAnimateurDuDisque()
        {
            // Does nothing when no disc is borrowed or the animator is inactive.
            if (disqueTenu == null || animateurDeLaScene == null || !animateurDeLaScene.isActiveAndEnabled)
            {
                return;
            }

            // Sets IdVitesseDAttaque back to 1 whenever it no longer reads 1. It also keeps the
            // disc count at 1 or 0 to match disqueEnMain, writing only on a difference.
            if (vitesseDAttaquePosee && animateurAVitesse &&
                animateurDeLaScene.GetFloat(IdVitesseDAttaque) != 1f)
            {
                animateurDeLaScene.SetFloat(IdVitesseDAttaque, 1f);
            }

            int nombre = disqueEnMain ? 1 : 0;
            if (animateurADisques && animateurDeLaScene.GetInteger(IdNombreDeDisques) != nombre)
            {
                animateurDeLaScene.SetInteger(IdNombreDeDisques, nombre);
            }
        }

        void PoserLeDisqueEnMain(bool enMain)
        {
            // Does nothing without a borrowed disc or when the state is already enMain.
            if (disqueTenu == null || enMain == disqueEnMain)
            {
                return;
            }

            disqueEnMain = enMain;
            if (disqueTenu.activeSelf != enMain)
            {
                disqueTenu.SetActive(enMain);
            }

            if (animateurDeLaScene != null && animateurADisques)
            {
                animateurDeLaScene.SetInteger(IdNombreDeDisques, enMain ? 1 : 0);
            }
        }

        void PoserLaVisibiliteDuDisque(bool visible)
        {
            if (visible == disqueVisible)
            {
                return;
            }

            disqueVisible = visible;
            if (renduDuDisqueEnVol != null)
            {
                renduDuDisqueEnVol.enabled = visible;
            }
        }

        void ViderLaTraineeDuVol()
        {
            // Unlike PoserLEmissionDuVol(false), this also clears the particles and trails already
            // emitted.
            if (instance != null)
            {
                ArreterEtVider(systemesDeLInstance, traineesDeLInstance);
            }

            emissionDuVol = false;
        }

        void PoserLEmissionDuVol(bool emet)
        {
            // Does nothing when the state is unchanged or there is no instance. Turning emission
            // on plays the systems; turning it off only cuts new emission.
            if (emet == emissionDuVol || instance == null)
            {
                return;
            }

            emissionDuVol = emet;
            if (emet)
            {
                Jouer(systemesDeLInstance, traineesDeLInstance);
                return;
            }

            CouperLEmission(systemesDeLInstance, traineesDeLInstance);
        }

        void PoserLeRappel(bool rappel)
        {
            // Skipped when the value is unchanged, there is no animator, or the controller lacks a
            // Bool IdRappel. rappelPose later tells the undo whether to clear it.
            if (rappel == rappelPose || animateurDeLaScene == null || !animateurARappel)
            {
                return;
            }

            rappelPose = rappel;
            animateurDeLaScene.SetBool(IdRappel, rappel);
        }

        /// <summary>
        /// porte is the matching parameter flag, such as animateurALancer. Resetting before setting
        /// clears any pending trigger first, so it fires once.
        /// </summary>
        void LancerLeVerbe(int id, bool porte)
        {
            if (animateurDeLaScene != null && porte)
            {
                animateurDeLaScene.ResetTrigger(id);
                animateurDeLaScene.SetTrigger(id);
            }
        }

        /// <summary>
        /// Needs an Eclat child under the skin and an active cap for EclatDuFrisbee. Otherwise
        /// eclatDuSkin stays null and no Ko step is built.
        /// </summary>
        void MonterLEclat(GameObject skin, Character corps, Transform parent, float echelleDuCorps)
        {
            Transform modele = skin != null ? skin.transform.Find("Eclat") : null;
            if (modele == null)
            {
                return;
            }

            PlafondVfx plafond = PlafondDesMenus(PieceVfx.EclatDuFrisbee);
            if (!plafond.actif)
            {
                return;
            }

            CatalogueDeRecompenses catalogue = CatalogueDeRecompenses.Actuel;
            // Takes parameters for the "boomerang" kind under cle, or the catalogue defaults when
            // there is no current catalogue.
            ParametresVfx parametres = catalogue != null
                ? catalogue.Vfx("boomerang", cle)
                : CatalogueDeRecompenses.Defauts;
            // Created at the body's position with the showcase rotation and flagged DontSave. It
            // is then parented with its world pose kept, and scaled by the body scale times the
            // capped catalogue scale.
            GameObject eclat = Instantiate(modele.gameObject, corps.transform.position, vueDeLaVitrine);
            eclat.hideFlags = HideFlags.DontSave;
            eclat.transform.SetParent(parent, true);
            MonteurDeVfx.Arreter(eclat, true);
            MonteurDeVfx.PoserLEchelle(eclat.transform,
                echelleDuCorps * PlafondsVfx.Echelle(parametres.echelle, plafond));
            MonteurDeVfx.Appliquer(eclat, modele.gameObject, plafond);
            // Colour tinting is skipped when the parameters fix the colours.
            if (!parametres.couleursFixes)
            {
                MonteurDeVfx.Teinter(eclat, modele.gameObject, couleurDuFrisbee, plafond.alpha);
                MonteurDeVfx.TeinterLEquipe(eclat, modele.gameObject,
                    UI2Clair.CollectionRecompenses.ApercuCibleCouleur, plafond.alpha);
            }

            VfxCosmetiques.TaireLesEclairs(eclat, VfxCosmetiques.MouvementReduit);
            MonteurDeVfx.PoserLeLayer(eclat, corps.gameObject.layer);
            TrierAuDessusDuCanvas(eclat, corps.transform);
            MonteurDeVfx.Arreter(eclat, true);
            // Adds each renderer of the copy, inactive ones included, to rendus without
            // duplicates.
            foreach (Renderer r in eclat.GetComponentsInChildren<Renderer>(true))
            {
                if (!rendus.Contains(r))
                {
                    rendus.Add(r);
                }
            }

            eclatDuSkin = eclat;
            // Holds the scale after mounting; the particle systems and trails are cached for later
            // control.
            echelleDeLEclatAuMontage = eclat.transform.localScale;
            systemesDeLEclat = eclat.GetComponentsInChildren<ParticleSystem>(true);
            traineesDeLEclat = eclat.GetComponentsInChildren<TrailRenderer>(true);
        }

        /// <summary>
        /// CosmeticAnchors is looked up on the root first, then in its children. The hat and face
        /// joints are always added, and null anchors are removed.
        /// </summary>
        static List<Transform> AncresDesPieces(Character corps)
        {
            List<Transform> ancres = new List<Transform>(12);
            CosmeticAnchors points = corps.GetComponent<CosmeticAnchors>();
            if (points == null)
            {
                points = corps.GetComponentInChildren<CosmeticAnchors>(true);
            }

            if (points != null)
            {
                ancres.Add(points.hatTop);
                ancres.Add(points.faceFront);
                ancres.Add(points.feetLeft);
                ancres.Add(points.feetRight);
                ancres.Add(points.neckBase);
                ancres.Add(points.backCenter);
                ancres.Add(points.tailTip);
                ancres.Add(points.handLeft);
                ancres.Add(points.handRight);
                ancres.Add(points.groundBase);
            }

            ancres.Add(corps.hatJoint);
            ancres.Add(corps.faceJoint);
            ancres.RemoveAll(t => t == null);
            return ancres;
        }

        /// <summary>
        /// Walks strict ancestors of t up to racine, which is not itself checked. For example, a
        /// child of handLeft gives true, while handLeft itself, with the root as parent, gives
        /// false.
        /// </summary>
        static bool SousUnePiece(Transform t, Transform racine, List<Transform> ancres)
        {
            for (Transform p = t != null ? t.parent : null; p != null && p != racine; p = p.parent)
            {
                if (ancres.Contains(p))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
