/*
 * Builds the preview of a "boomerang" reward skin inside a UI canvas and keeps its draw order
 * correct while menus open and close. MonterLeFrisbee loads the skin prefab for cle, creates a
 * disc object beside the character, and gives it a mesh and material from the skin, the player's
 * worn skin or fallback fields. It then clones the trail and spark pieces, and MonterLeKit clones
 * the event pieces; their particle systems, trails and renderers go into shared fields and lists.
 * TenirLaVitrine later rewrites the sorting of every renderer in rendus and raises the auDessus
 * rects. The static helpers Jouer, CouperLEmission and ArreterEtVider act on the arrays recorded
 * at build time.
 */
using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using DG.Tweening;
using static SOLVEDEX.UI2.UI2Clair;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2ApercuDeRecompense : MonoBehaviour
    {
        // -------------------------------------------------------------------
        // What the spinning disc looks like
        // -------------------------------------------------------------------

        private void MonterLeFrisbee(Character corps)
        {
            // A null prefab means it is not available yet: the method hands AttendreLePrefab to
            // Lancer and returns before creating anything, so none of the disc fields are assigned
            // on this pass.
            GameObject skin = ChargeurDeRecompenses.Prefab("boomerang", cle);
            if (skin == null)
            {
                ChargeurDeRecompenses.Lancer(AttendreLePrefab());
                return;
            }

            // The disc and the spark go under the character's parent rather than the character, so
            // they do not inherit the character's own transform.
            Transform dansLeCanvas = corps.transform.parent;

            couleurDuFrisbee = CouleurDuFrisbeeEnVitrine(cle);

            disque = new GameObject("DisqueDApercu");
            disque.hideFlags = HideFlags.DontSave;
            disque.layer = corps.gameObject.layer;
            // worldPositionStays false means the local values set below are what count under the
            // canvas.
            disque.transform.SetParent(dansLeCanvas, false);

            // The absolute value keeps a mirrored character from producing a negative scale; for
            // example, lossy x of -0.5 gives 0.5 here and a disc scale of 0.5 / 1.33 ≈ 0.376.
            float echelleDuCorps = Mathf.Abs(corps.transform.lossyScale.x);
            Quaternion vue = RotationCommeEnPartie(corps);
            // This removes RotationDebout from the view rotation; explosion pieces in MonterLeKit
            // are spawned with this rotation, and all other pieces use vue.
            Quaternion mondeDuJeu = vue * Quaternion.Inverse(MonteurDeVfx.RotationDebout);
            disque.transform.rotation = mondeDuJeu;
            MonteurDeVfx.PoserLEchelle(disque.transform, echelleDuCorps / 1.33f);

            Transform discSkin = skin.transform.Find("Disque");
            bool sansDisque = discSkin == null;
            // Without a disc of its own, the skin borrows the appearance of the player's disc.
            if (sansDisque)
            {
                string skinDuCorps = SkinDeDisqueDuJoueur();
                GameObject skinPorte = skinDuCorps != null ? ChargeurDeRecompenses.Prefab("boomerang", skinDuCorps) : null;
                // skinPorteAttendu ensures the wait for the worn skin is launched only once while
                // the flag stays set; until that prefab arrives, discSkin stays null and the
                // fallback mesh branch is used.
                if (skinDuCorps != null && skinPorte == null && !skinPorteAttendu)
                {
                    skinPorteAttendu = true;
                    ChargeurDeRecompenses.Lancer(AttendreLeSkinPorte(skinDuCorps));
                }

                discSkin = skinPorte != null ? skinPorte.transform.Find("Disque") : null;
                couleurDuFrisbee = CouleurDuFrisbeeEnVitrine(skinDuCorps);
            }

            MeshRenderer discRenderer = discSkin != null ? discSkin.GetComponent<MeshRenderer>() : null;
            MeshFilter discMesh = discSkin != null ? discSkin.GetComponent<MeshFilter>() : null;
            Material materiauDuSkin = discRenderer != null ? discRenderer.sharedMaterial : null;
            // When the skin's disc has no MeshFilter or mesh, the fallback maillageDuDisque is
            // used.
            Mesh meshDuDisque = discMesh != null && discMesh.sharedMesh != null ? discMesh.sharedMesh : maillageDuDisque;

            // The first branch needs a material from the skin's disc renderer, and the second
            // needs both fallback fields; if neither holds, the disc gets no mesh child, but the
            // trail, spark and kit are still built.
            if (materiauDuSkin != null && meshDuDisque != null)
            {
                GameObject maillage = new GameObject("Maillage", typeof(MeshFilter), typeof(MeshRenderer)) { layer = corps.gameObject.layer };
                maillage.transform.SetParent(disque.transform, false);
                maillage.transform.localPosition = CollectionRecompenses.ApercuDisqueMaillagePosition;
                maillage.transform.localRotation = Quaternion.Euler(CollectionRecompenses.ApercuDisqueMaillageAngles);
                maillage.transform.localScale = Vector3.one * 4f;
                maillage.GetComponent<MeshFilter>().sharedMesh = meshDuDisque;
                // The material is cloned so that the SetColor calls do not alter the shared
                // material of the prefab.
                materiauDuDisque = new Material(materiauDuSkin) { hideFlags = HideFlags.DontSave };
                materiauDuDisque.SetColor("_Color", couleurDuFrisbee);
                // The occluded colour keeps the frisbee's RGB values with the alpha fixed at 0.33.
                materiauDuDisque.SetColor("_OccludedColor", new Color(couleurDuFrisbee.r, couleurDuFrisbee.g, couleurDuFrisbee.b, 0.33f));
                maillage.GetComponent<MeshRenderer>().sharedMaterial = materiauDuDisque;
            }
            else if (maillageDuDisque != null && materiauSourceDuDisque != null)
            {
                GameObject maillage = new GameObject("Maillage", typeof(MeshFilter), typeof(MeshRenderer)) { layer = corps.gameObject.layer };
                maillage.transform.SetParent(disque.transform, false);
                maillage.transform.localPosition = CollectionRecompenses.ApercuDisqueMaillagePosition;
                maillage.transform.localRotation = Quaternion.Euler(CollectionRecompenses.ApercuDisqueMaillageAngles);
                maillage.transform.localScale = Vector3.one * 4f;
                maillage.GetComponent<MeshFilter>().sharedMesh = maillageDuDisque;
                materiauDuDisque = new Material(materiauSourceDuDisque) { hideFlags = HideFlags.DontSave };

                Color couleurDuDisque = EquipeDeDemonstration;
                // With sansDisque true, the || short-circuits, so CouleurDuDisqueEnVitrine is not
                // called and EquipeDeDemonstration is applied. Otherwise a colour is applied only
                // when that call returns true; if it returns false, the cloned material keeps its
                // source colours.
                if (sansDisque || CouleurDuDisqueEnVitrine(cle, out couleurDuDisque))
                {
                    // Each property is checked separately because the source shader may expose
                    // _Color, _BaseColor, both or neither.
                    if (materiauDuDisque.HasProperty("_Color"))
                    {
                        materiauDuDisque.SetColor("_Color", couleurDuDisque);
                    }

                    if (materiauDuDisque.HasProperty("_BaseColor"))
                    {
                        materiauDuDisque.SetColor("_BaseColor", couleurDuDisque);
                    }
                }

                maillage.GetComponent<MeshRenderer>().sharedMaterial = materiauDuDisque;
            }

            Transform trainee = skin.transform.Find("Trainee");
            if (trainee != null)
            {
                // The trail is parented under the disc so it follows the disc. The spark below is
                // parented to the canvas parent at the disc's position, so it does not move with
                // the disc.
                instance = MonterUnePieceDuSkin(trainee.gameObject, disque.transform, disque.transform.position, vue, PieceVfx.TraineeDuFrisbee, echelleDuCorps, corps);
            }

            Transform etincelleDuSkin = skin.transform.Find("Etincelle");
            if (etincelleDuSkin != null)
            {
                etincelle = MonterUnePieceDuSkin(etincelleDuSkin.gameObject, dansLeCanvas, disque.transform.position, vue, PieceVfx.EtincelleDuFrisbee, echelleDuCorps, corps);
                if (etincelle != null)
                {
                    // The spark goes through Arreter with vider: true right after
                    // MonterUnePieceDuSkin called Jouer on it; the trail is left as
                    // MonterUnePieceDuSkin left it.
                    MonteurDeVfx.Arreter(etincelle, vider: true);
                }
            }

            if (instance != null)
            {
                // This must run before the loop below: it multiplies rateOverDistanceMultiplier by
                // densite, so the values recorded in distancesDuFrisbee already include that
                // density.
                RalentirCommeEnPartie(instance, corps);

                // Relever fills systemesDeLInstance, which the two arrays below are sized from, so
                // this call must come first.
                Relever(instance);
                distancesDuFrisbee = new float[systemesDeLInstance.Length];
                rubansDuFrisbee = new float[systemesDeLInstance.Length];
                for (int i = 0; i < systemesDeLInstance.Length; i++)
                {
                    ParticleSystem ps = systemesDeLInstance[i];
                    distancesDuFrisbee[i] = ps.emission.rateOverDistanceMultiplier;

                    ParticleSystem.TrailModule ruban = ps.trails;
                    // Only enabled trails in Tile texture mode record their textureScale.x; every
                    // other system stores 0.
                    rubansDuFrisbee[i] = ruban.enabled && ruban.textureMode == ParticleSystemTrailTextureMode.Tile
                        ? ruban.textureScale.x
                        : 0f;
                }

                corpsDuSillage = corps.transform;
                echelleMondeDuSillageAuMontage = echelleDuCorps;
                rapportMondeDuSillage = 1f;
            }
            if (etincelle != null)
            {
                Relever(etincelle);
            }

            // MonterLeKit uses disque for telekinesis pieces, so both calls must come after the
            // disc exists. The scales below are captured after both calls have run.
            MonterLeKit(skin, corps, dansLeCanvas, vue, mondeDuJeu, echelleDuCorps);
            PreparerLaSceneDuDisque(skin, corps, dansLeCanvas, vue, mondeDuJeu, echelleDuCorps);

            echelleDuDisqueAuMontage = disque.transform.localScale;
            echelleDeLEtincelleAuMontage = etincelle != null ? etincelle.transform.localScale : Vector3.one;
        }

        private void MonterLeKit(GameObject skin, Character corps, Transform parent, Quaternion vue, Quaternion mondeDuJeu, float echelleDuCorps)
        {
            // In pose mode no kit is built, and the kit fields are left as they were.
            if (EstPose)
            {
                return;
            }

            List<GameObject> piecesMontees = new List<GameObject>();
            List<EvenementVfx> evenementsMontes = new List<EvenementVfx>();

            CatalogueDeRecompenses catalogue = CatalogueDeRecompenses.Actuel;
            // Without a current catalogue, the defaults supply the scale and fixed-colour
            // settings.
            ParametresVfx vfx = catalogue != null ? catalogue.Vfx("boomerang", cle) : CatalogueDeRecompenses.Defauts;

            float echelleInverseeDuCorps = echelleDuCorps / 1.33f;
            float sommet = SommetRenduEnVitrine(corps);

            // Pieces are kept in the order of OrdreDuKitEnVitrine, but skipped entries mean
            // piecesDuKit and evenementsDuKit share indexes with each other, not with
            // OrdreDuKitEnVitrine.
            for (int i = 0; i < OrdreDuKitEnVitrine.Length; i++)
            {
                EvenementVfx evenement = OrdreDuKitEnVitrine[i];
                Transform piece = skin.transform.Find(KitDEvenements.NomDeLEnfant(evenement));
                if (piece == null)
                {
                    continue;
                }

                PlafondVfx plafond = PlafondDesMenus(KitDEvenements.Piece(evenement));
                if (!plafond.actif)
                {
                    continue;
                }

                bool explosion = KitDEvenements.EstUneExplosion(evenement);
                bool telekinesie = evenement == EvenementVfx.Telekinesie;
                bool bulle = KitDEvenements.EstNormaliseeALaBulle(evenement);

                // Telekinesis pieces spawn at the disc and are parented to it; all other pieces
                // spawn at the character under the canvas parent.
                Transform sousLaVitrine = telekinesie ? disque.transform : parent;
                GameObject morceau = Instantiate(piece.gameObject, telekinesie ? disque.transform.position : corps.transform.position, explosion ? mondeDuJeu : vue);
                morceau.hideFlags = HideFlags.DontSave;
                morceau.transform.SetParent(sousLaVitrine, true);
                MonteurDeVfx.Arreter(morceau, vider: true);
                // The explosion case is tested first, so an event that is both an explosion and
                // bubble-normalised takes the explosion scale. For example, with echelleDuCorps at
                // 1.33 an explosion gets exactly RayonDExplosionEnVitrine; ordinary pieces get
                // echelleDuCorps times the capped catalogue scale.
                MonteurDeVfx.PoserLEchelle(morceau.transform, explosion ? echelleInverseeDuCorps * RayonDExplosionEnVitrine : bulle ? RayonDeLaBulleEnVitrine(corps, sommet) : echelleDuCorps * PlafondsVfx.Echelle(vfx.echelle, plafond));
                MonteurDeVfx.Appliquer(morceau, piece.gameObject, plafond);

                // Explosions are never tinted; other pieces are tinted only when the catalogue
                // does not fix their colours.
                if (!explosion && !vfx.couleursFixes)
                {
                    MonteurDeVfx.TeinterLEquipe(morceau, piece.gameObject, couleurDuFrisbee, plafond.alpha);
                }

                VfxCosmetiques.TaireLesEclairs(morceau, VfxCosmetiques.MouvementReduit);
                MonteurDeVfx.PoserLeLayer(morceau, corps.gameObject.layer);
                TrierAuDessusDuCanvas(morceau, corps.transform);

                // Arreter is called again here, after the layer and sorting changes made above.
                MonteurDeVfx.Arreter(morceau, vider: true);
                // Renderers join the shared rendus list without duplicates, so TenirLaVitrine
                // re-sorts them along with the disc's renderers.
                foreach (Renderer rendu in morceau.GetComponentsInChildren<Renderer>(true))
                {
                    if (!rendus.Contains(rendu))
                    {
                        rendus.Add(rendu);
                    }
                }

                piecesMontees.Add(morceau);
                evenementsMontes.Add(evenement);
            }

            // If no piece was built, every kit field keeps its previous value.
            if (piecesMontees.Count == 0)
            {
                return;
            }

            piecesDuKit = piecesMontees.ToArray();
            evenementsDuKit = evenementsMontes.ToArray();
            sommetDuKitAuMontage = sommet;
            // Each jagged array shares its outer index with piecesDuKit.
            systemesDuKit = new ParticleSystem[piecesDuKit.Length][];
            traineesDuKit = new TrailRenderer[piecesDuKit.Length][];
            echellesDuKitAuMontage = new Vector3[piecesDuKit.Length];
            maillagesDuKit = new Renderer[piecesDuKit.Length][];
            maillagesAllumesDuKit = new bool[piecesDuKit.Length][];

            // What the kit draws with its own renderers stays off until its effect plays;
            // particle systems and trails are left out of this list.
            List<Renderer> maillages = new List<Renderer>();
            for (int i = 0; i < piecesDuKit.Length; i++)
            {
                systemesDuKit[i] = piecesDuKit[i].GetComponentsInChildren<ParticleSystem>(true);
                traineesDuKit[i] = piecesDuKit[i].GetComponentsInChildren<TrailRenderer>(true);
                echellesDuKitAuMontage[i] = piecesDuKit[i].transform.localScale;

                maillages.Clear();
                foreach (Renderer rendu in piecesDuKit[i].GetComponentsInChildren<Renderer>(true))
                {
                    if (rendu is ParticleSystemRenderer || rendu is TrailRenderer)
                    {
                        continue;
                    }

                    maillages.Add(rendu);
                }

                maillagesDuKit[i] = maillages.ToArray();
                // Each renderer's enabled state is saved before it is switched off, so that
                // MontrerLesMaillages can restore it.
                maillagesAllumesDuKit[i] = new bool[maillagesDuKit[i].Length];
                for (int j = 0; j < maillagesDuKit[i].Length; j++)
                {
                    maillagesAllumesDuKit[i][j] = maillagesDuKit[i][j].enabled;
                    maillagesDuKit[i][j].enabled = false;
                }
            }
        }

        /// <summary>
        /// With montres true, only renderers that were enabled at build time come back on; with
        /// false, all of them are turned off. Destroyed renderers are skipped, and i must be a
        /// valid index into the kit arrays.
        /// </summary>
        private void MontrerLesMaillages(int i, bool montres)
        {
            Renderer[] maillages = maillagesDuKit[i];
            bool[] allumes = maillagesAllumesDuKit[i];
            for (int j = 0; j < maillages.Length; j++)
            {
                if (maillages[j] != null)
                {
                    maillages[j].enabled = montres && allumes[j];
                }
            }
        }

        /// <summary>
        /// Without a character or a parent Canvas, this returns the constant SommetDuCrane.
        /// </summary>
        public static float SommetRenduEnVitrine(Character corps)
        {
            Canvas canevas = corps != null ? corps.GetComponentInParent<Canvas>() : null;
            if (canevas == null)
            {
                return UI2CreatureSommet.SommetDuCrane;
            }

            Transform plan = canevas.transform;
            // The scale is the character's x scale relative to the canvas y scale, with the
            // divisor floored at 1e-6 to avoid dividing by zero; for example, 0.5 / 0.01 gives 50.
            float echelle = Mathf.Abs(corps.transform.lossyScale.x) / Mathf.Max(1e-06f, Mathf.Abs(plan.lossyScale.y));
            return UI2CreatureSommet.HauteurAuSommet(corps, plan, echelle, plan.InverseTransformPoint(corps.transform.position).y);
        }

        /// <summary>
        /// The radius is 0.55 × sommet × |scale x|; for example, sommet 2 and scale 0.5 give 0.55.
        /// A null character gives 0.
        /// </summary>
        public static float RayonDeLaBulleEnVitrine(Character corps, float sommet)
        {
            if (corps == null)
            {
                return 0f;
            }

            return 0.55f * sommet * Mathf.Abs(corps.transform.lossyScale.x);
        }

        /// <summary>
        /// The centre is lifted along the canvas up axis, or world up without a canvas, by the
        /// larger of half the height and |rayon|. For example, sommet 2 and scale 0.5 give a half
        /// height of 0.5; with rayon 0.55 the lift is 0.55.
        /// </summary>
        public static Vector3 CentreDeLaBulleEnVitrine(Character corps, float sommet, float rayon)
        {
            if (corps == null)
            {
                return Vector3.zero;
            }

            Canvas canevas = corps.GetComponentInParent<Canvas>();
            Vector3 haut = canevas != null ? canevas.transform.up : Vector3.up;
            float demiSommet = 0.5f * sommet * Mathf.Abs(corps.transform.lossyScale.x);
            return corps.transform.position + haut * Mathf.Max(demiSommet, Mathf.Abs(rayon));
        }

        /// <summary>
        /// This is the number of kit pieces built by the last MonterLeKit that got past its early
        /// returns.
        /// </summary>
        public int PiecesDuKitMontees => piecesDuKit.Length;

        private void RalentirCommeEnPartie(GameObject fx, Character corps)
        {
            // With the speed fixed at 15, ralenti is 1 and densite is about 3.333; both values are
            // stored as the build-time state.
            float vitesse = 15f;
            RalentiEtDensiteDuFrisbee(vitesse, out float ralenti, out float densite);
            vitesseDuFrisbeeAuMontage = vitesse;
            densiteDuFrisbeeAuMontage = densite;

            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule principal = ps.main;
                principal.simulationSpeed = ralenti;

                ParticleSystem.EmissionModule emission = ps.emission;
                // Only systems that already emit over distance are scaled; a rate of zero stays
                // zero.
                if (emission.rateOverDistanceMultiplier > 0f)
                {
                    emission.rateOverDistanceMultiplier *= densite;
                }
            }
        }

        /// <summary>
        /// ralenti is clamp(vitesse / 15, 0.05, 1) and densite is 3.3333333 / ralenti. For example,
        /// vitesse 3 gives 0.2 and 16.67, and vitesse 0 gives 0.05 and 66.67, so the clamp keeps
        /// densite finite.
        /// </summary>
        private static void RalentiEtDensiteDuFrisbee(float vitesse, out float ralenti, out float densite)
        {
            ralenti = Mathf.Clamp(vitesse / 15f, 0.05f, 1f);
            densite = 3.3333333f / ralenti;
        }

        private GameObject MonterUnePieceDuSkin(GameObject piece, Transform parent, Vector3 position, Quaternion rotation, PieceVfx quoi, float echelleDuCorps, Character corps)
        {
            // A piece whose cap is inactive is not built and null is returned; callers check for
            // that.
            PlafondVfx plafond = PlafondDesMenus(quoi);
            if (!plafond.actif)
            {
                return null;
            }

            CatalogueDeRecompenses catalogue = CatalogueDeRecompenses.Actuel;
            ParametresVfx vfx = catalogue != null ? catalogue.Vfx("boomerang", cle) : CatalogueDeRecompenses.Defauts;

            GameObject morceau = Instantiate(piece, position, rotation);
            morceau.hideFlags = HideFlags.DontSave;
            morceau.transform.SetParent(parent, true);
            MonteurDeVfx.Arreter(morceau, vider: true);
            MonteurDeVfx.PoserLEchelle(morceau.transform, echelleDuCorps * PlafondsVfx.Echelle(vfx.echelle, plafond));
            MonteurDeVfx.Appliquer(morceau, piece, plafond);
            // Both distance arguments get the same reduced body scale, echelleDuCorps / 1.33.
            MettreLaDistanceALEchelle(morceau, echelleDuCorps / 1.33f, echelleDuCorps / 1.33f);

            if (!vfx.couleursFixes)
            {
                MonteurDeVfx.Teinter(morceau, piece, couleurDuFrisbee, plafond.alpha);
            }

            // The Matiere child is looked up in both the clone and the source, because Appliquer
            // and Teinter take the source as reference; its active state follows its own cap.
            Transform matiere = morceau.transform.Find("Matiere");
            Transform matiereSource = piece.transform.Find("Matiere");
            if (matiere != null && matiereSource != null)
            {
                PlafondVfx plafondDeLaMatiere = PlafondDesMenus(PieceVfx.MatiereDuFrisbee);
                matiere.gameObject.SetActive(plafondDeLaMatiere.actif);
                if (plafondDeLaMatiere.actif)
                {
                    MonteurDeVfx.Appliquer(matiere.gameObject, matiereSource.gameObject, plafondDeLaMatiere);
                    if (!vfx.couleursFixes)
                    {
                        MonteurDeVfx.Teinter(matiere.gameObject, matiereSource.gameObject, couleurDuFrisbee, plafondDeLaMatiere.alpha);
                    }
                }
            }

            MonteurDeVfx.PoserLeLayer(morceau, corps.gameObject.layer);
            TrierAuDessusDuCanvas(morceau, corps.transform);
            // Jouer runs last, after the layer and sorting are set.
            MonteurDeVfx.Jouer(morceau);
            return morceau;
        }

        /// <summary>
        /// Every cap built here comes from the current level, with tempsNonScale forced to true.
        /// </summary>
        private static PlafondVfx PlafondDesMenus(PieceVfx piece)
        {
            PlafondVfx plafond = PlafondsVfx.Calculer(piece, PlafondsVfx.NiveauCourant(), true, false);
            plafond.tempsNonScale = true;
            return plafond;
        }

        /// <summary>
        /// All renderers of fx, inactive ones included, move to the root canvas's sorting layer at
        /// one above the higher of the two canvas orders; for example, orders 5 and 10 give 11. A
        /// null fx or a missing canvas changes nothing.
        /// </summary>
        public static void TrierAuDessusDuCanvas(GameObject fx, Transform dansLeCanvas)
        {
            Canvas canevas = dansLeCanvas != null ? dansLeCanvas.GetComponentInParent<Canvas>() : null;
            if (fx == null || canevas == null)
            {
                return;
            }

            Canvas racine = canevas.rootCanvas != null ? canevas.rootCanvas : canevas;
            foreach (Renderer rendu in fx.GetComponentsInChildren<Renderer>(true))
            {
                rendu.sortingLayerID = racine.sortingLayerID;
                rendu.sortingOrder = Mathf.Max(canevas.sortingOrder, racine.sortingOrder) + 1;
            }
        }

        /// <summary>
        /// Adds the systems and renderers of fx to the shared lists without duplicates; the
        /// instance and the spark also cache their own arrays, and the instance returns before the
        /// spark check.
        /// </summary>
        private void Relever(GameObject fx)
        {
            ParticleSystem[] sesSystemes = fx.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps in sesSystemes)
            {
                if (!systemes.Contains(ps))
                {
                    systemes.Add(ps);
                }
            }

            foreach (Renderer rendu in fx.GetComponentsInChildren<Renderer>(true))
            {
                if (!rendus.Contains(rendu))
                {
                    rendus.Add(rendu);
                }
            }

            if (fx == instance)
            {
                systemesDeLInstance = sesSystemes;
                traineesDeLInstance = fx.GetComponentsInChildren<TrailRenderer>(true);
                return;
            }

            if (fx == etincelle)
            {
                systemesDeLEtincelle = sesSystemes;
                traineesDeLEtincelle = fx.GetComponentsInChildren<TrailRenderer>(true);
            }
        }

        /// <summary>
        /// Play(false) starts each listed system without its children, since the arrays already
        /// hold the child systems; trails resume emitting.
        /// </summary>
        private static void Jouer(ParticleSystem[] sesSystemes, TrailRenderer[] sesTrainees)
        {
            for (int i = 0; i < sesSystemes.Length; i++)
            {
                if (sesSystemes[i] != null)
                {
                    sesSystemes[i].Play(false);
                }
            }

            for (int i = 0; i < sesTrainees.Length; i++)
            {
                if (sesTrainees[i] != null)
                {
                    sesTrainees[i].emitting = true;
                }
            }
        }

        /// <summary>
        /// StopEmitting lets live particles finish while trails stop adding points.
        /// </summary>
        private static void CouperLEmission(ParticleSystem[] sesSystemes, TrailRenderer[] sesTrainees)
        {
            for (int i = 0; i < sesSystemes.Length; i++)
            {
                if (sesSystemes[i] != null)
                {
                    sesSystemes[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }

            for (int i = 0; i < sesTrainees.Length; i++)
            {
                if (sesTrainees[i] != null)
                {
                    sesTrainees[i].emitting = false;
                }
            }
        }

        /// <summary>
        /// Particles are both stopped with StopEmittingAndClear and cleared, and trail points are
        /// cleared, so nothing stays visible.
        /// </summary>
        private static void ArreterEtVider(ParticleSystem[] sesSystemes, TrailRenderer[] sesTrainees)
        {
            for (int i = 0; i < sesSystemes.Length; i++)
            {
                if (sesSystemes[i] != null)
                {
                    sesSystemes[i].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    sesSystemes[i].Clear(false);
                }
            }

            for (int i = 0; i < sesTrainees.Length; i++)
            {
                if (sesTrainees[i] != null)
                {
                    sesTrainees[i].Clear();
                }
            }
        }

        private void TenirLaVitrine(bool forcer)
        {
            Transform racineDuStage = stage != null ? stage.transform.root : null;
            // The canvas is looked up again when the cache is empty or the stage's root changes.
            // Resetting ordreApplique to int.MinValue, which no real sorting order equals, makes
            // the renderers re-sort below.
            if (stage != null && (canvasDeLaVitrine == null || racineDuStage != racineVue))
            {
                racineVue = racineDuStage;
                canvasDeLaVitrine = stage.GetComponentInParent<Canvas>();
                ordreApplique = int.MinValue;
            }

            if (canvasDeLaVitrine != null)
            {
                Canvas racine = canvasDeLaVitrine.rootCanvas != null ? canvasDeLaVitrine.rootCanvas : canvasDeLaVitrine;
                int ordreApplique = Mathf.Max(canvasDeLaVitrine.sortingOrder, racine.sortingOrder);
                bool ecranDevant = UnEcranEstDevantSonHote(racine);
                // When a base-game overlay or another screen is in front, renderers yield: they
                // take the canvas order itself instead of order + 1.
                bool cedeApplique = UnOverlayDuJeuDeBaseEstDevant(racine) || ecranDevant;
                TenirLOmbreDeLaCreature(ecranDevant);

                // The renderers are rewritten only when forced or when the order or the yield
                // state has changed.
                if (forcer || ordreApplique != this.ordreApplique || cedeApplique != this.cedeApplique)
                {
                    this.ordreApplique = ordreApplique;
                    this.cedeApplique = cedeApplique;

                    for (int i = 0; i < rendus.Count; i++)
                    {
                        if (rendus[i] == null)
                        {
                            continue;
                        }

                        rendus[i].sortingLayerID = racine.sortingLayerID;
                        rendus[i].sortingOrder = cedeApplique ? ordreApplique : ordreApplique + 1;
                    }
                }

                // The auDessus rects are raised to order + 2, above the renderers at + 1, only
                // while not yielding and only when there is at least one renderer.
                bool soulevee = !cedeApplique && rendus.Count > 0;
                for (int i = 0; i < auDessus.Length; i++)
                {
                    TenirLaPiece(i, racine, ordreApplique + 2, soulevee);
                }
            }

            Decouper(forcer);
        }
        /// <summary>
        /// The canvas for each piece is created once through CanevasSouleve and cached. Inactive
        /// canvases are skipped, and the canvas is written to only when its override state, order
        /// or layer differs.
        /// </summary>
        private void TenirLaPiece(int i, Canvas racine, int ordre, bool soulevee)
        {
            RectTransform rect = auDessus[i];
            if (rect == null)
            {
                return;
            }

            Canvas canevas = canevasDesPieces[i];
            if (canevas == null)
            {
                canevas = CanevasSouleve(rect, racine);
                canevasDesPieces[i] = canevas;
            }

            if (!canevas.isActiveAndEnabled)
            {
                return;
            }

            if (canevas.overrideSorting != soulevee || (soulevee && (canevas.sortingOrder != ordre || canevas.sortingLayerID != racine.sortingLayerID)))
            {
                canevas.overrideSorting = soulevee;
                canevas.sortingLayerID = racine.sortingLayerID;
                canevas.sortingOrder = ordre;
            }
        }

        // Only an open overlay menu of the base game's stack, on the same root canvas.
        private static bool UnOverlayDuJeuDeBaseEstDevant(Canvas racine)
        {
            if (!Singleton<UIManager>.InstanceExists)
            {
                return false;
            }

            UIManager gestionnaire = Singleton<UIManager>.Instance;
            UIMenuBase menu = gestionnaire.GetCurrentMenu();
            // UI2 screens are excluded here because UnEcranEstDevantSonHote handles them; only an
            // active overlay menu counts.
            if (menu == null || menu is UI2MenuBase || !menu.isActiveAndEnabled || !gestionnaire.IsOverlayMenu(menu))
            {
                return false;
            }

            Canvas canevasDuMenu = menu.GetComponentInParent<Canvas>();
            // The menu counts only when its root canvas is the preview's root canvas.
            return canevasDuMenu != null && (canevasDuMenu.rootCanvas != null ? canevasDuMenu.rootCanvas : canevasDuMenu) == racine;
        }

        // A screen on top of this preview's own host; the host is its UI2 page, or else the
        // screen the modal layer was raised from.
        private bool UnEcranEstDevantSonHote(Canvas racine)
        {
            // SommetPourLesBancs takes precedence over the open UI2 top screen.
            UI2MenuBase sommet = SommetPourLesBancs != null ? SommetPourLesBancs : UI2Menus.SommetOuvert();
            if (sommet == null)
            {
                return false;
            }

            // The host is cached and looked up again only when this object's root changes; the
            // modal layer's origin screen is the fallback.
            if (hoteDeLaVitrine == null || racineDeLHote != transform.root)
            {
                racineDeLHote = transform.root;
                hoteDeLaVitrine = GetComponentInParent<UI2MenuBase>(true);
                if (hoteDeLaVitrine == null)
                {
                    hoteDeLaVitrine = UI2CoucheModale.EcranDOrigineDe(transform);
                }
            }

            // The top screen's root canvas is cached and refreshed only when the top screen
            // changes.
            if (sommet != sommetVu)
            {
                sommetVu = sommet;
                Canvas canevasDuSommet = sommet.GetComponentInParent<Canvas>();
                racineDuSommetVu = canevasDuSommet != null ? canevasDuSommet.rootCanvas : null;
            }

            return EcranDevantSonHote(hoteDeLaVitrine, sommet, racineDuSommetVu, racine);
        }

        /// <summary>
        /// True only when the host and the top both exist, differ from each other, and the top's
        /// root canvas is the preview's root canvas.
        /// </summary>
        public static bool EcranDevantSonHote(UI2MenuBase hote, UI2MenuBase sommet, Canvas racineDuSommet, Canvas racineDeLaVitrine)
        {
            return hote != null && sommet != null && sommet != hote && racineDuSommet != null && racineDuSommet == racineDeLaVitrine;
        }
        // Holds the creature's shadow quad up under the overlay.
        private void TenirLOmbreDeLaCreature(bool tenir)
        {
            // Modele is queried only when tenir is true; asking again for the model already held
            // does nothing, and any change first releases the shadows held so far.
            Character modele = tenir ? Modele() : null;
            if (modele == modeleDeLOmbre)
            {
                return;
            }

            LacherLOmbreDeLaCreature();
            if (modele == null)
            {
                return;
            }

            modeleDeLOmbre = modele;
            foreach (Renderer ombre in UI2OmbreUI.DuModele(modele))
            {
                if (ombre != null)
                {
                    UI2OmbreUI.Tenir(ombre, this);
                    ombresTenues.Add(ombre);
                }
            }
        }

        /// <summary>
        /// Every held shadow is released with this object as holder, then the list and the held
        /// model are reset.
        /// </summary>
        private void LacherLOmbreDeLaCreature()
        {
            for (int i = 0; i < ombresTenues.Count; i++)
            {
                if (ombresTenues[i] != null)
                {
                    UI2OmbreUI.Lacher(ombresTenues[i], this);
                }
            }

            ombresTenues.Clear();
            modeleDeLOmbre = null;
        }
    }
}
